/*
 * Keeps string settings in an in-memory dictionary loaded once from a JSON file, and rewrites the
 * whole file on every change. Get, Set and the bool helpers share one lock, so a write and its
 * persist happen as one step relative to other callers. A failed read starts empty, and a failed
 * write keeps the change in memory only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

namespace TordaNia.Core
{
    /// <summary>
    /// Minimal SharedPreferences stand-in: string settings persisted to one JSON file.
    /// All access is serialized through one lock.
    /// </summary>
    internal sealed class KvStore
    {
        private readonly string _path;
        private Dictionary<string, string> _map;
        private readonly object _gate = new object();

        public KvStore(string path)
        {
            _path = path;
            _map = Load();
        }

        public string Get(string key, string defaultValue = null)
        {
            lock (_gate) { string v; return _map.TryGetValue(key, out v) ? v : defaultValue; }
        }

        public void Set(string key, string value)
        {
            lock (_gate)
            {
                // Setting null deletes the key, so a later Get returns the caller's default.
                if (value == null) _map.Remove(key);
                else _map[key] = value;
                Persist();
            }
        }

        public bool GetBool(string key, bool defaultValue = false)
        {
            string v = Get(key, null);
            if (v == null) return defaultValue;
            // Only "1" or "true" in any case read as true; "yes" or "0" read as false.
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        public void SetBool(string key, bool value)
        {
            Set(key, value ? "1" : "0");
        }

        private Dictionary<string, string> Load()
        {
            try
            {
                if (!File.Exists(_path)) return new Dictionary<string, string>();
                string json = File.ReadAllText(_path);
                var parsed = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
                var result = new Dictionary<string, string>(StringComparer.Ordinal);
                if (parsed == null) return result;
                foreach (var kv in parsed)
                    result[kv.Key] = kv.Value == null ? null : Convert.ToString(kv.Value);
                return result;
            }
            catch { return new Dictionary<string, string>(); }
        }

        private void Persist()
        {
            try
            {
                string dir = Path.GetDirectoryName(_path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var ser = new JavaScriptSerializer();
                File.WriteAllText(_path, ser.Serialize(_map));
            }
            catch { }
        }
    }
}
