using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;

namespace QcMain.Theme
{
    /// <summary>
    /// Figma art (icons, login images) read from the Assets folder beside the program, cached by name.
    /// A name whose art is not there gives null, so callers fall back to their own drawing.
    /// </summary>
    public static class FigmaAssets
    {
        const string TrimSuffix = "#trim";
        static readonly Dictionary<string, Image> Cache = new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        public static Image Get(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Cache)
            {
                Image image;
                if (!Cache.TryGetValue(name, out image))
                    Cache[name] = image = Load(name);
                return image;
            }
        }

        /// <summary>The asset cropped to its non-transparent pixels (cached as name + "#trim").</summary>
        public static Image GetTrimmed(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Cache)
            {
                Image image;
                if (!Cache.TryGetValue(name + TrimSuffix, out image))
                    Cache[name + TrimSuffix] = image = Trim(Get(name));
                return image;
            }
        }

        public static void Invalidate(string key)
        {
            lock (Cache) Cache.Remove(key ?? "");
        }

        /// <summary>Draws the image scaled into r, keeping its proportions, centred.</summary>
        public static void DrawFitted(Graphics g, Image image, Rectangle r)
        {
            if (image == null || image.Width == 0 || image.Height == 0 || r.Width <= 0 || r.Height <= 0) return;
            float scale = Math.Min((float)r.Width / image.Width, (float)r.Height / image.Height);
            float w = image.Width * scale, h = image.Height * scale;
            var old = g.InterpolationMode;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(image, r.X + (r.Width - w) / 2f, r.Y + (r.Height - h) / 2f, w, h);
            g.InterpolationMode = old;
        }

        static Image Load(string name)
        {
            try
            {
                string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
                foreach (string ext in new[] { "", ".png", ".jpg" })
                {
                    string path = Path.Combine(dir, name + ext);
                    if (File.Exists(path))
                        using (var src = Image.FromFile(path))
                            return new Bitmap(src);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        static Image Trim(Image image)
        {
            var bmp = image as Bitmap;
            if (bmp == null) return null;
            int left = bmp.Width, top = bmp.Height, right = -1, bottom = -1;
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++)
                    if (bmp.GetPixel(x, y).A > 0)
                    {
                        left = Math.Min(left, x); right = Math.Max(right, x);
                        top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                    }
            if (right < 0) return null;
            return bmp.Clone(Rectangle.FromLTRB(left, top, right + 1, bottom + 1), bmp.PixelFormat);
        }
    }
}
