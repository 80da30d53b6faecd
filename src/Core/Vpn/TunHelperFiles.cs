/*
 * Holds the shared pieces of a file-based exchange between processes: the command-line flag, the
 * command and status file paths inside one directory, an atomic writer, a retrying JSON reader and
 * a millisecond clock. A writer publishes a whole file with WriteAtomic, and the other side polls
 * it with Read, which tolerates the file being missing or briefly locked.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace TordaNia.Core.Vpn
{
    internal static class TunHelperFiles
    {
        public const string Arg = "--tun-helper";

        public static string Cmd(string dir) => Path.Combine(dir, "tun-cmd.json");
        public static string Status(string dir) => Path.Combine(dir, "tun-status.json");

        /// <summary>Write-then-move so the reader never sees a half-written file.</summary>
        public static void WriteAtomic(string path, string text)
        {
            // The random suffix keeps two concurrent writers of the same path from sharing one
            // temporary file.
            string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tmp, text);
            // Retried: the other process may be mid-read on the destination,
            // momentarily holding it without FileShare.Delete.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                    return;
                }
                catch (IOException) { System.Threading.Thread.Sleep(30); }
                catch (UnauthorizedAccessException) { System.Threading.Thread.Sleep(30); }
            }
            // If all ten attempts fail, the temporary file is removed and the method returns
            // without raising, so the caller is not told the write did not land.
            try { File.Delete(tmp); } catch { }
        }

        /// <summary>
        /// Returns null when the file is missing, when all three reads throw (20 ms apart), or when
        /// the JSON's top level is not an object, because the "as" cast yields null for arrays and
        /// scalars.
        /// </summary>
        public static Dictionary<string, object> Read(string path)
        {
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (!File.Exists(path)) return null;
                    string t = File.ReadAllText(path);
                    return new JavaScriptSerializer().DeserializeObject(t) as Dictionary<string, object>;
                }
                catch { System.Threading.Thread.Sleep(20); }
            }
            return null;
        }

        /// <summary>
        /// Milliseconds since the Unix epoch in UTC, so both processes compare the same clock
        /// regardless of local time zone.
        /// </summary>
        public static long NowMs() =>
            (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }
}
