/*
 * Stores user avatar pictures as files in an Avatars folder under the app base directory, named
 * after the sanitized meli value, and renders them as round images. SaveFromBase64 decodes
 * incoming data, removes any earlier file with the same base name, writes the new one and records
 * its name in the Person table. TryLoadForUser finds the file by name, or by the stored
 * Person_Image value, and returns an independent copy. BuildCircularAvatar center-crops the image
 * through DrawCover and clips it to an ellipse. Database calls go through DLSQLC with quotes
 * doubled in the literals, and their errors are swallowed.
 */
using System;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.RegularExpressions;
using DLSQLC;

namespace QcMain.Services
{
    public static class QcLocalAvatarStore
    {
        public static string Folder
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Avatars"); }
        }

        // بریدن تصویر برای ساخت عکس گرد
        public static Image BuildCircularAvatar(Image source, int size)
        {
            // Returns null for a null source, a non-positive size or any drawing failure.
            // Otherwise the caller owns the returned bitmap.
            if (source == null || size <= 0)
                return null;

            try
            {
                // The source is first drawn, cover-fitted, into a size-by-size premultiplied-alpha
                // bitmap. That bitmap then serves as the texture that fills the circle.
                using (Bitmap squareSrc = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb))
                {
                    using (Graphics gSrc = Graphics.FromImage(squareSrc))
                    {
                        gSrc.Clear(Color.Transparent);
                        gSrc.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        gSrc.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        gSrc.CompositingQuality = CompositingQuality.HighQuality;

                        // بریدن به اندازه‌ی مربع؛ بدون چرخش
                        DrawCover(gSrc, source, new Rectangle(0, 0, size, size));
                    }

                    Bitmap output = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    using (Graphics gOut = Graphics.FromImage(output))
                    {
                        gOut.Clear(Color.Transparent);
                        gOut.SmoothingMode = SmoothingMode.AntiAlias;
                        gOut.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        gOut.PixelOffsetMode = PixelOffsetMode.HighQuality;
                        gOut.CompositingQuality = CompositingQuality.HighQuality;

                        using (GraphicsPath path = new GraphicsPath())
                        {
                            // The ellipse is inset by half a pixel so its antialiased edge stays
                            // inside the bitmap. For size 64 it spans 0.5 to 63.
                            path.AddEllipse(0.5f, 0.5f, size - 1.5f, size - 1.5f);
                            // Clamp stops the texture from tiling at the edges. Because the brush
                            // origin matches the square, pixel (x,y) of the crop lands at (x,y) in
                            // the output.
                            using (TextureBrush brush = new TextureBrush(squareSrc, System.Drawing.Drawing2D.WrapMode.Clamp))
                            {
                                gOut.FillPath(brush, path);
                            }
                        }
                    }

                    return output;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Scales by the larger of the two ratios so the image fills dest and the overflow is
        /// cropped evenly on both sides. A 200x100 source into 64x64 gives scale 0.64, so it is
        /// drawn at 128x64 starting from x = -32.
        /// </summary>
        private static void DrawCover(Graphics g, Image src, Rectangle dest)
        {
            float scaleX = (float)dest.Width / src.Width;
            float scaleY = (float)dest.Height / src.Height;
            float scale = Math.Max(scaleX, scaleY);

            float newW = src.Width * scale;
            float newH = src.Height * scale;

            float drawX = dest.X + (dest.Width - newW) / 2f;
            float drawY = dest.Y + (dest.Height - newH) / 2f;

            g.DrawImage(src, drawX, drawY, newW, newH);
        }

        /// <summary>
        /// Returns the stored file name. It returns null when meli or the data is blank, when meli
        /// sanitizes to nothing, or when the data is not valid base64 or decodes to nothing. Errors
        /// from the final file write are not caught and reach the caller.
        /// </summary>
        public static string SaveFromBase64(string meli, string base64, string mimeType, string preferredFileName = null)
        {
            if (string.IsNullOrWhiteSpace(meli) || string.IsNullOrWhiteSpace(base64))
                return null;

            string safeName = SanitizeFileName(meli);
            if (string.IsNullOrWhiteSpace(safeName))
                return null;

            // The folder is created before decoding, so it exists even when the data later turns
            // out to be invalid.
            Directory.CreateDirectory(Folder);

            string ext = ExtFromMime(mimeType, preferredFileName);
            string fileName = safeName + ext;

            byte[] bytes;
            try
            {
                bytes = Convert.FromBase64String(StripDataUrl(base64));
            }
            catch
            {
                return null;
            }

            if (bytes == null || bytes.Length == 0)
                return null;

            try
            {
                // Every file with the same base name is deleted first. Otherwise a new .png could
                // leave an older .jpg behind, and ResolveExistingPath checks .jpg first.
                foreach (string f in Directory.GetFiles(Folder, safeName + ".*"))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }

            File.WriteAllBytes(Path.Combine(Folder, fileName), bytes);
            // The database update runs only after the file is written, and a failed update does
            // not change the return value.
            TryUpdatePersonImage(meli, fileName);

            return fileName;
        }

        public static Image TryLoadForUser(string meli, string personImageName = null)
        {
            try
            {
                string found = ResolveExistingPath(meli, personImageName);
                if (found == null) return null;

                // Clone gives an image that does not depend on the stream, which is closed on
                // return, so the file is not kept open.
                using (var fs = new FileStream(found, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (Image raw = Image.FromStream(fs))
                    return (Image)raw.Clone();
            }
            catch
            {
                return null;
            }
        }

        public static string TryGetPersonImageName(string meli)
        {
            try
            {
                // Single quotes are doubled so the value fits inside the N'...' literal.
                string safeMeli = (meli ?? "").Replace("'", "''");
                DataSet ds = DLSQLC.DLSQLC.sqlselect("SELECT TOP 1 Person_Image FROM Person WHERE Person_MeliCode=N'" + safeMeli + "'");
                // Only the first row's Person_Image is read, and a database null converts to an
                // empty string.
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                    return Convert.ToString(ds.Tables[0].Rows[0]["Person_Image"]);
            }
            catch { }
            return null;
        }

        private static string ResolveExistingPath(string meli, string personImageName)
        {
            if (!Directory.Exists(Folder)) return null;

            // Lookup order is the fixed extension list, then any file named with the sanitized
            // name plus a dot, and last the Person_Image name, which is used only if it begins
            // with the sanitized name.
            string safeName = SanitizeFileName(meli);
            if (!string.IsNullOrWhiteSpace(safeName))
            {
                string[] exts = { ".jpg", ".jpeg", ".png", ".webp", ".gif" };
                foreach (string e in exts)
                {
                    string p = Path.Combine(Folder, safeName + e);
                    if (File.Exists(p)) return p;
                }

                var anyByPrefix = Directory.GetFiles(Folder, safeName + ".*");
                if (anyByPrefix != null && anyByPrefix.Length > 0) return anyByPrefix[0];
            }

            if (!string.IsNullOrWhiteSpace(personImageName) && !string.IsNullOrWhiteSpace(safeName))
            {
                // Path.GetFileName drops any directory part, so the stored name is looked up only
                // inside Folder.
                string fileOnly = Path.GetFileName(personImageName.Trim());
                if (fileOnly.StartsWith(safeName, StringComparison.OrdinalIgnoreCase))
                {
                    string p = Path.Combine(Folder, fileOnly);
                    if (File.Exists(p)) return p;
                }
            }

            return null;
        }

        private static void TryUpdatePersonImage(string meli, string fileName)
        {
            try
            {
                string safeMeli = (meli ?? "").Replace("'", "''");
                string safeName = (fileName ?? "").Replace("'", "''");
                DLSQLC.DLSQLC.ExecuteSql("UPDATE Person SET Person_Image=N'" + safeName + "' WHERE Person_MeliCode=N'" + safeMeli + "'");
            }
            catch { }
        }

        /// <summary>
        /// MIME substrings are checked before the file-name extension. For "image/jpeg" none match,
        /// so a preferred name "a.JPEG" gives ".jpeg", and with no preferred name the result is
        /// ".jpg".
        /// </summary>
        private static string ExtFromMime(string mime, string preferredFileName)
        {
            string m = (mime ?? "").ToLowerInvariant();
            if (m.Contains("png")) return ".png";
            if (m.Contains("webp")) return ".webp";
            if (m.Contains("gif")) return ".gif";
            if (!string.IsNullOrWhiteSpace(preferredFileName))
            {
                string ext = Path.GetExtension(preferredFileName);
                if (!string.IsNullOrWhiteSpace(ext)) return ext.ToLowerInvariant();
            }
            return ".jpg";
        }

        /// <summary>
        /// Keeps word characters and hyphens and replaces every other character with an underscore,
        /// so "ab c.d" becomes "ab_c_d".
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "";
            name = Path.GetFileName(name.Trim());
            return Regex.Replace(name, @"[^\w\-]", "_");
        }

        /// <summary>
        /// Drops a data-URL prefix such as "data:image/png;base64," up to the first comma. Plain
        /// base64 passes through unchanged apart from trimming.
        /// </summary>
        private static string StripDataUrl(string raw)
        {
            raw = (raw ?? "").Trim();
            int idx = raw.IndexOf(',');
            if (raw.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && idx > 0)
                return raw.Substring(idx + 1).Trim();
            return raw;
        }
    }
}
