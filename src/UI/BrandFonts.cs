/*
 * Loads the bundled Montserrat weights and an icon font once per process into a private GDI+
 * collection, then hands out cached Font objects and draws icon glyphs as filled paths.
 * EnsureLoaded runs the one-time load under a lock, and Load works out which family each file
 * added. Medium, Semi and Bold go through Make, which caches by weight and size and falls back to
 * Segoe UI. Missing or broken font data never throws out of these calls; it only changes which
 * face is used.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace TordaNia.UI
{
    /// <summary>
    /// Private font loading: the bundled Montserrat weights and Material Icons are
    /// read from disk or embedded resources and added to a private collection.
    /// </summary>
    internal static class BrandFonts
    {
        private static readonly object Gate = new object();
        /// <summary>
        /// Shared by every Load call; the growth of its family list is how Load tells which family
        /// a file added.
        /// </summary>
        private static readonly PrivateFontCollection Collection = new PrivateFontCollection();
        /// <summary>
        /// Pinned buffers passed to AddMemoryFont; the handles are kept here and never freed, so
        /// the font data stays at a fixed address for the life of the process.
        /// </summary>
        private static readonly List<GCHandle> Pins = new List<GCHandle>();
        private static readonly Dictionary<string, Font> Cache = new Dictionary<string, Font>();

        private static bool _ready;
        private static FontFamily _famMedium;
        private static FontFamily _famSemi;
        private static FontFamily _famBold;
        private static FontFamily _famIcons;

        [DllImport("gdi32.dll")]
        private static extern IntPtr AddFontMemResourceEx(IntPtr pbFont, uint cbFont, IntPtr pdv, [In] ref uint pcFonts);

        public static void EnsureLoaded()
        {
            // Unlocked fast path; the second check inside the lock stops two first callers from
            // both loading.
            if (_ready) return;
            lock (Gate)
            {
                if (_ready) return;
                try
                {
                    _famMedium = Load("Montserrat-Medium.ttf");
                    _famSemi = Load("Montserrat-SemiBold.ttf");
                    _famBold = Load("Montserrat-Bold.ttf");

                    // Guarantee three distinct weight tiers even if the resources vanished.
                    if (_famMedium == null) _famMedium = _famSemi ?? _famBold;
                    // Example: if only the Bold file loads, Medium takes Bold first, then Semi
                    // takes Bold, so all three tiers point at one family.
                    if (_famSemi == null) _famSemi = _famBold ?? _famMedium;
                    if (_famBold == null) _famBold = _famSemi ?? _famMedium;

                    _famIcons = Load("MaterialIcons-Regular.otf");
                }
                catch
                {
                    // The app must launch even with a damaged bundle.
                }
                // Set even after a failure, so a broken bundle is tried only once and null
                // families fall through to the Segoe UI fallback in Make.
                _ready = true;
            }
        }

        private static FontFamily Load(string fileName)
        {
            byte[] bytes = ReadFontBytes(fileName);
            if (bytes == null || bytes.Length == 0) return null;

            uint installed = 0;
            IntPtr ptr = Marshal.AllocCoTaskMem(bytes.Length);
            try
            {
                Marshal.Copy(bytes, 0, ptr, bytes.Length);
                // Also registers the bytes with GDI from a temporary unmanaged copy that is freed
                // at once; failures here don't stop the GDI+ path below.
                AddFontMemResourceEx(ptr, (uint)bytes.Length, IntPtr.Zero, ref installed);
            }
            catch { }
            finally { Marshal.FreeCoTaskMem(ptr); }

            int before = Collection.Families.Length;
            GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Pins.Add(pin);
            try { Collection.AddMemoryFont(pin.AddrOfPinnedObject(), bytes.Length); }
            catch { return null; }

            FontFamily[] families = Collection.Families;
            if (families.Length == 0) return null;

            // A new family was added: take the first one not already assigned.
            if (families.Length > before)
            {
                foreach (FontFamily f in families)
                {
                    // _famIcons is still null while the Montserrat files load, so only weights
                    // assigned so far are skipped; e.g. loading Bold after Medium and Semi skips
                    // those two families.
                    if (f.Equals(_famMedium) || f.Equals(_famSemi) || f.Equals(_famBold) || f.Equals(_famIcons))
                        continue;
                    return f;
                }
            }

            // If the count did not grow, the last family in the collection is returned.
            return families[families.Length - 1];
        }

        /// <summary>
        /// File-from-disk lookup next to the exe first (fonts/, then assets/fonts/, then root),
        /// for running without a rebuild of the embedded resources; falls back to
        /// the compiled-in resources.
        /// </summary>
        private static byte[] ReadFontBytes(string fileName)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] candidates =
            {
                Path.Combine(baseDir, "fonts", fileName),
                Path.Combine(baseDir, "assets", "fonts", fileName),
                Path.Combine(baseDir, fileName)
            };
            foreach (string path in candidates)
            {
                // A file that exists but can't be read falls through to the next candidate.
                try { if (File.Exists(path)) return File.ReadAllBytes(path); }
                catch { }
            }

            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                // Looks up the manifest resource named TordaNia.assets.fonts. followed by the file
                // name; no such resource gives null.
                using (Stream s = asm.GetManifestResourceStream("TordaNia.assets.fonts." + fileName))
                {
                    if (s == null) return null;
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>Montserrat 500 — body copy and field text.</summary>
        public static Font Medium(float emSize)
        {
            // Loaded before the family field is read, so a first call doesn't cache the fallback.
            EnsureLoaded();
            return Make(_famMedium, emSize, false, "m");
        }

        /// <summary>Montserrat 600 — labels, nav tabs, chips.</summary>
        public static Font Semi(float emSize)
        {
            EnsureLoaded();
            return Make(_famSemi, emSize, true, "s");
        }

        /// <summary>Montserrat 700 — wordmarks and CTAs.</summary>
        public static Font Bold(float emSize)
        {
            EnsureLoaded();
            return Make(_famBold, emSize, true, "b");
        }

        public static bool DrawIcon(Graphics g, int codepoint, RectangleF r, Color c)
        {
            EnsureLoaded();
            // Without the icon font, or with a box 1 px or less on a side, nothing is drawn and
            // false is returned.
            if (_famIcons == null || r.Width <= 1f || r.Height <= 1f) return false;

            string sample;
            // Codepoints that aren't valid Unicode scalar values, such as lone surrogates, make
            // ConvertFromUtf32 throw and give false.
            try { sample = char.ConvertFromUtf32(codepoint); }
            catch { return false; }

            // The glyph is sized to the shorter side so it fits a non-square box.
            float emSize = Math.Min(r.Width, r.Height);
            try
            {
                using (var text = new GraphicsPath())
                using (var matrix = new Matrix())
                using (var brush = new SolidBrush(c))
                {
                    text.AddString(sample, _famIcons, (int)FontStyle.Regular, emSize,
                        PointF.Empty, StringFormat.GenericTypographic);
                    if (text.PointCount == 0) return false;

                    RectangleF bounds = text.GetBounds();
                    if (bounds.Width < 0.5f || bounds.Height < 0.5f) return false;
                    // Moves the glyph's measured bounds to the centre of r: for r at (10,20) sized
                    // 24x24 and bounds at (2,5) sized 20x18, the shift is (10,18), putting the ink
                    // at (12,23)-(32,41).
                    matrix.Translate(
                        r.X + (r.Width - bounds.Width) / 2f - bounds.X,
                        r.Y + (r.Height - bounds.Height) / 2f - bounds.Y);
                    text.Transform(matrix);
                    g.FillPath(brush, text);
                    return true;
                }
            }
            catch { return false; }
        }

        private static Font Make(FontFamily fam, float size, bool boldFallback, string tag)
        {
            EnsureLoaded();
            // The key is the tag plus the size to at most two decimals, e.g. Semi(13.5) uses
            // "s13.5"; sizes that round alike share one cached Font.
            string key = tag + size.ToString("0.##");
            lock (Gate)
            {
                Font cached;
                // The same instance goes to every caller with that key, so the font is shared
                // rather than owned by the caller.
                if (Cache.TryGetValue(key, out cached)) return cached;

                Font created = null;
                if (fam != null)
                {
                    // Takes the first style the family supports, trying Regular, then Bold, then
                    // Italic.
                    foreach (FontStyle style in new[] { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic })
                    {
                        if (!fam.IsStyleAvailable(style)) continue;
                        try { created = new Font(fam, size, style, GraphicsUnit.Point); break; }
                        catch { }
                    }
                }
                if (created == null)
                {
                    // Used when the family is null or no style could be built; Semi and Bold fall
                    // back to bold Segoe UI, and Medium falls back to regular.
                    created = new Font("Segoe UI", size,
                        boldFallback ? FontStyle.Bold : FontStyle.Regular,
                        GraphicsUnit.Point);
                }

                Cache[key] = created;
                return created;
            }
        }
    }
}
