using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace TordaNia.UI
{
    /// <summary>
    /// App icon and brand image, loaded from beside the exe or from embedded resources.
    /// </summary>
    internal static class BrandIcons
    {
        private static Icon _app;

        public static Icon AppIcon
        {
            get
            {
                // Only a found icon is cached; the system fallback is never stored, so the lookup
                // runs again on every read.
                if (_app != null) return _app;
                try
                {
                    string diskPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                    if (File.Exists(diskPath))
                    {
                        _app = new Icon(diskPath);
                        return _app;
                    }
                }
                catch { }
                try
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    using (Stream s = asm.GetManifestResourceStream("TordaNia.assets.app.ico"))
                    {
                        // The Icon is built before the stream is disposed.
                        if (s != null) { _app = new Icon(s); return _app; }
                    }
                }
                catch { }
                return SystemIcons.Application;
            }
        }

        /// <summary>Duck figure for the brand chip — duck.jpg beside the exe,
        /// else the embedded resource.</summary>
        public static Image DuckImage
        {
            // Every read builds a new Image that the caller owns and must dispose. Image.FromFile
            // keeps the file locked while the image lives.
            get
            {
                try
                {
                    string diskPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "duck.jpg");
                    if (File.Exists(diskPath)) return Image.FromFile(diskPath);
                }
                catch { }
                try
                {
                    Assembly asm = Assembly.GetExecutingAssembly();
                    using (Stream s = asm.GetManifestResourceStream("TordaNia.assets.duck.jpg"))
                    {
                        // The stream is disposed on return, yet GDI+ needs the stream of an image
                        // made by FromStream for as long as the image exists, so a Bitmap copy is
                        // returned.
                        if (s != null) using (Image img = Image.FromStream(s)) return new Bitmap(img);
                    }
                }
                catch { }
                return null;
            }
        }
    }
}
