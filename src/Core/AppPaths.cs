using System;
using System.IO;

namespace TordaNia.Core
{
    /// <summary>Папки и файлы приложения.</summary>
    internal static class AppPaths
    {
        /// <summary>Папка данных пользователя (настройки, hwid, конфиги ядер); создаётся при обращении.</summary>
        public static string WorkDir
        {
            get
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TordaNia");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public static string HwidFile
        {
            get { return Path.Combine(WorkDir, "hwid"); }
        }

        public static string XrayExe
        {
            get
            {
                // xray.exe рядом с приложением важнее, чем из assets (как SingBoxProcess.ExePath).
                string root = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "xray.exe");
                if (File.Exists(root)) return root;
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "xray.exe");
            }
        }

        public static string WintunDll
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "wintun.dll"); }
        }
    }
}
