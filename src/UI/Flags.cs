/*
 * Resolves a two-letter code to a flag image read from an embedded PNG resource and memoizes every
 * lookup, failures included as null, in one lock-guarded dictionary, so each upper-cased code
 * reads the assembly at most once.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TordaNia.UI
{
    //Country flags loaded from embedded PNG resources, cached by country code.
    internal static class Flags
    {
        private static readonly Dictionary<string, Image> Cache =
            new Dictionary<string, Image>(System.StringComparer.OrdinalIgnoreCase);

        public static Image Get(string code)
        {
            // Anything other than exactly two characters returns null without touching the cache.
            if (string.IsNullOrEmpty(code) || code.Length != 2) return null;
            var c = code.ToUpperInvariant() == "UK" ? "GB" : code.ToUpperInvariant();
            lock (Cache)
            {
                Image img;
                if (Cache.TryGetValue(c, out img)) return img;
                try
                {
                    using (var s = Assembly.GetExecutingAssembly()
                        .GetManifestResourceStream("TordaNia.assets.flags." + c + ".png"))
                    {
                        if (s != null)
                        {
                            using (var ms = new MemoryStream())
                            {
                                s.CopyTo(ms);
                                ms.Position = 0;
                                // Image.FromStream needs its stream alive for the image's
                                // lifetime, so the pixels are copied into an independent Bitmap
                                // before the memory stream is disposed.
                                using (var decoded = Image.FromStream(ms)) img = new Bitmap(decoded);
                            }
                        }
                    }
                }
                catch { img = null; }
                Cache[c] = img;   //cache misses too
                return img;
            }
        }
    }
}
