/*
 * Maps an instrument's name, type and code to an image key using an ordered substring rule table,
 * then loads the matching picture file from an Assets/Devices folder and keeps it in memory.
 * TryGet and TryGetBlurred go through ResolveKey and then TryGetByKey, which locates the file with
 * FindPath. The blurred variant is built by CreateBlurred and cached separately. Both caches are
 * shared static state guarded by one lock. Of the flags, only ExperimentEnabled and ShowOnCard are
 * read here, by DeviceCardRowHeight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using QcMain.Models;

namespace QcMain.Services
{
    /// <summary>
    /// تصویر مدل تجهیز: از پوشه‌ی Assets/Devices بر اساس نام/نوع تجهیز.
    /// </summary>
    public static class QcDeviceImageStore
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Holds decoded bitmaps per rule key. Callers receive the cached instance itself, so
        /// disposing it would break later lookups of the same key.
        /// </summary>
        private static readonly Dictionary<string, Image> Cache =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Image> BlurCache =
            new Dictionary<string, Image>(StringComparer.OrdinalIgnoreCase);

        // Feature flags: پیش‌فرض خاموش
        public static bool ShowOnCard = false;
        public static bool ShowOnControlsPage = false;
        public static bool ShowBlurBackground = false;
        public static bool ExperimentEnabled = false;

        /// <summary>
        /// Prefers Assets/Devices under the app base directory. Otherwise it walks up at most six
        /// folders from the assembly location. If none of them has the folder, it returns the first
        /// path even though it does not exist, and FindPath then rejects it.
        /// </summary>
        public static string AssetsFolder
        {
            get
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                string p1 = Path.Combine(baseDir, "Assets", "Devices");
                if (Directory.Exists(p1)) return p1;

                // بالا رفتن از پوشه خروجی تا ریشه solution
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? baseDir;
                for (int i = 0; i < 6 && !string.IsNullOrEmpty(dir); i++)
                {
                    string p = Path.Combine(dir, "Assets", "Devices");
                    if (Directory.Exists(p)) return p;
                    dir = Path.GetDirectoryName(dir);
                }
                return p1;
            }
        }

        public static string ResolveKey(QcDeviceSummary device)
        {
            return device == null
                ? null
                : ResolveKey(device.InstrumentName, device.InstrumentType, device.InstrumentCode);
        }

        public static string ResolveKey(string name, string type, string code)
        {
            // The three parts are joined with spaces and lowercased. All-null input gives two
            // spaces, which the whitespace check turns into null.
            string hay = ((name ?? "") + " " + (type ?? "") + " " + (code ?? "")).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(hay)) return null;

            // Rules are tried in array order and the first needle found wins. A text containing
            // "bc-780" never reaches the later 760 rule, and one containing "7180" matches the
            // sixth rule before the seventh is tried.
            for (int i = 0; i < Rules.Length; i++)
            {
                string[] needles = Rules[i].Value;
                for (int j = 0; j < needles.Length; j++)
                    if (hay.IndexOf(needles[j], StringComparison.OrdinalIgnoreCase) >= 0)
                        return Rules[i].Key;
            }
            return null;
        }

        public static Image TryGet(QcDeviceSummary device)
        {
            string key = ResolveKey(device);
            return key == null ? null : TryGetByKey(key);
        }

        public static Image TryGetBlurred(QcDeviceSummary device)
        {
            string key = ResolveKey(device);
            if (key == null) return null;

            // The blur is built while holding the lock, and TryGetByKey takes the same lock again.
            // This works because Monitor locks are reentrant for the same thread.
            lock (Gate)
            {
                Image cached;
                if (BlurCache.TryGetValue(key, out cached) && cached != null) return cached;

                Image src = TryGetByKey(key);
                if (src == null) return null;

                // The cached source bitmap is passed directly, and CreateBlurred only reads from
                // it.
                Image blurred = CreateBlurred(src);
                BlurCache[key] = blurred;
                return blurred;
            }
        }

        public static Image TryGetByKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            lock (Gate)
            {
                Image cached;
                if (Cache.TryGetValue(key, out cached) && cached != null) return cached;

                string path = FindPath(key);
                if (path == null) { Cache[key] = null; return null; }

                try
                {
                    // The file is opened with FileShare.ReadWrite and copied into a new Bitmap.
                    // This lets the stream and the decoded image be disposed, so the file is not
                    // held open after loading.
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (Image src = Image.FromStream(fs))
                    {
                        var bmp = new Bitmap(src);
                        Cache[key] = bmp;
                        return bmp;
                    }
                }
                catch { Cache[key] = null; return null; }
            }
        }

        private static string FindPath(string key)
        {
            string folder = AssetsFolder;
            if (!Directory.Exists(folder)) return null;

            // Extensions are tried in this order, so key.png wins over key.jpg when both exist.
            var exts = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };
            for (int i = 0; i < exts.Length; i++)
            {
                string p = Path.Combine(folder, key + exts[i]);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        public static Image CreateBlurred(Image source, int downscale = 16)
        {
            if (source == null) return null;
            // The divisor is at least 6. With the default 16, a 960x640 image shrinks to 60x40.
            // Max(1, ...) keeps very small images at least one pixel wide and high.
            int smallW = Math.Max(1, source.Width / Math.Max(6, downscale));
            int smallH = Math.Max(1, source.Height / Math.Max(6, downscale));

            using (var small = new Bitmap(smallW, smallH))
            {
                using (var g1 = Graphics.FromImage(small))
                {
                    // A low-quality shrink followed by a bilinear enlargement of the tiny copy
                    // produces the blur.
                    g1.InterpolationMode = InterpolationMode.Low;
                    g1.PixelOffsetMode = PixelOffsetMode.HighSpeed;
                    g1.DrawImage(source, 0, 0, smallW, smallH);
                }

                // The output is at least 480x320, so smaller sources come back enlarged, while a
                // 960x640 source stays 960x640.
                var blurred = new Bitmap(Math.Max(480, source.Width), Math.Max(320, source.Height));
                using (var g2 = Graphics.FromImage(blurred))
                {
                    g2.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    g2.DrawImage(small, 0, 0, blurred.Width, blurred.Height);
                }
                return blurred;
            }
        }

        /// <summary>ارتفاع ردیف کارت: با تصویر پس‌زمینه ماتی بزرگ‌تر.</summary>
        public static int DeviceCardRowHeight
        {
            get
            {
                // Rows are 292 high only when both ExperimentEnabled and ShowOnCard are set. Every
                // other combination gives 220.
                if (!ExperimentEnabled) return 220;
                return ShowOnCard ? 292 : 220;
            }
        }

        /// <summary>
        /// Each entry pairs an image file base name with the lowercase substrings that select it.
        /// Array order sets the priority between entries.
        /// </summary>
        private static readonly KeyValuePair<string, string[]>[] Rules =
        {
            new KeyValuePair<string, string[]>("mindray-bc6200", new[] { "bc-6200", "bc6200", "bc 6200" }),
            new KeyValuePair<string, string[]>("mindray-bc780r", new[] { "bc-780", "bc780", "bc 780" }),
            new KeyValuePair<string, string[]>("mindray-bc760b", new[] { "bc-760", "bc760", "bc 760", "bc-700", "bc700" }),
            new KeyValuePair<string, string[]>("mindray-bs300", new[] { "bs-300", "bs300", "bs 300" }),
            new KeyValuePair<string, string[]>("mindray-bs200", new[] { "bs-200", "bs200", "bs 200" }),
            new KeyValuePair<string, string[]>("hitachi-7180", new[] { "7180" }),
            new KeyValuePair<string, string[]>("hitachi-911", new[] { "911", "912", "907" }),
            new KeyValuePair<string, string[]>("hitachi-902", new[] { "902" }),
        };
    }
}
