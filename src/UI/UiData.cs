/*
 * Reads typed values out of loosely typed dictionaries and lists and formats them for display. It
 * handles numbers, flags, nested maps and lists, Unix or text dates, Russian plural forms,
 * relative times and cleaned server names. Missing keys, nulls and values of the wrong shape give
 * null, zero, false or an empty list instead of throwing. Str is the base that Long, Int, Date and
 * Time build on, so its trimming and its whitespace-as-missing rule apply to them as well.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TordaNia.Core.Nodes;

namespace TordaNia.UI
{
    /// <summary>
    /// Robust, lossless extraction from the backend's loosely structured payloads
    /// (Dictionary&lt;string,object&gt;, object[], numbers as double/long/string).
    /// Every accessor returns null / 0 / false when a field is missing or mistyped.
    /// </summary>
    internal static class UiData
    {
        public static string Str(Dictionary<string, object> map, string key)
        {
            if (map == null) return null;
            object v;
            if (!map.TryGetValue(key, out v) || v == null) return null;
            // The invariant culture keeps numbers in dot form, e.g. the double 1.5 becomes "1.5",
            // so Long can parse it back.
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            // Blank strings count as missing; others are trimmed.
            return string.IsNullOrWhiteSpace(s) ? null : s.Trim();
        }

        public static long Long(Dictionary<string, object> map, string key, long fallback = 0)
        {
            string s = Str(map, key);
            if (s == null) return fallback;
            long l;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
            double d;
            // Decimal text is accepted and truncated toward zero: "42.9" gives 42 and "-1.5" gives
            // -1; text that is neither kind of number gives the fallback.
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (long)d;
            return fallback;
        }

        public static int Int(Dictionary<string, object> map, string key, int fallback = 0)
        {
            return (int)Long(map, key, fallback);
        }

        public static bool Bool(Dictionary<string, object> map, string key)
        {
            if (map == null) return false;
            object v;
            if (!map.TryGetValue(key, out v) || v == null) return false;
            // A real bool is used as is; otherwise only "1" or "true" in any case read as true, so
            // 0, "yes" and "false" read as false.
            if (v is bool) return (bool)v;
            string s = Convert.ToString(v, CultureInfo.InvariantCulture);
            return s == "1" || string.Equals(s, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static Dictionary<string, object> Map(Dictionary<string, object> map, string key)
        {
            if (map == null) return null;
            object v;
            if (!map.TryGetValue(key, out v)) return null;
            // A value of another type, such as a list or a string, gives null.
            return v as Dictionary<string, object>;
        }

        public static List<Dictionary<string, object>> List(Dictionary<string, object> map, string key)
        {
            var result = new List<Dictionary<string, object>>();
            if (map == null) return result;
            object v;
            if (!map.TryGetValue(key, out v) || v == null) return result;
            object[] arr = v as object[];
            if (arr == null)
            {
                System.Collections.IEnumerable en = v as System.Collections.IEnumerable;
                // A string is enumerable as characters, so it is excluded before the loop.
                if (en == null || v is string) return result;
                foreach (object item in en)
                {
                    Dictionary<string, object> d = item as Dictionary<string, object>;
                    // Entries that are not maps are dropped without error, so the list may be
                    // shorter than the source.
                    if (d != null) result.Add(d);
                }
                return result;
            }
            foreach (object item in arr)
            {
                Dictionary<string, object> d = item as Dictionary<string, object>;
                if (d != null) result.Add(d);
            }
            return result;
        }

        public static List<string> Strings(Dictionary<string, object> map, string key)
        {
            var result = new List<string>();
            if (map == null) return result;
            object v;
            if (!map.TryGetValue(key, out v) || v == null) return result;
            object[] arr = v as object[];
            if (arr == null)
            {
                System.Collections.ArrayList al = v as System.Collections.ArrayList;
                // ArrayList values are copied to an array and handled by the array loop below.
                if (al != null) arr = al.ToArray();
            }
            if (arr == null)
            {
                System.Collections.IEnumerable en = v as System.Collections.IEnumerable;
                if (en == null || v is string) return result;
                foreach (object item in en)
                {
                    string s = Convert.ToString(item, CultureInfo.InvariantCulture);
                    if (!string.IsNullOrWhiteSpace(s)) result.Add(s.Trim());
                }
                return result;
            }
            foreach (object item in arr)
            {
                string s = Convert.ToString(item, CultureInfo.InvariantCulture);
                // Items are converted with the invariant culture and trimmed; blank and null items
                // are dropped.
                if (!string.IsNullOrWhiteSpace(s)) result.Add(s.Trim());
            }
            return result;
        }

        /// <summary>"12.05.2026" for a string date or a Unix timestamp (seconds or ms).</summary>
        public static string Date(Dictionary<string, object> map, string key)
        {
            string s = Str(map, key);
            if (s == null) return null;
            long n;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0)
            {
                // Values above 100,000,000,000 are taken as milliseconds: 1,700,000,000,000
                // becomes 1,700,000,000 seconds.
                if (n > 100000000000L) n = n / 1000; // ms → s
                DateTime d = DateTimeOffset.FromUnixTimeSeconds(n).ToLocalTime().DateTime;
                return d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            }
            DateTime parsed;
            // Non-numeric text, and zero or negative numbers, are parsed as a date string, which
            // is read as UTC when it carries no zone.
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
                return parsed.ToLocalTime().ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
            return null;
        }

        public static string Plural(long n, string one, string few, string many)
        {
            // Russian noun forms: 1, 21 and 101 take one; 2 to 4 and 22 to 24 take few; 0, 5 to
            // 20, 25 and 111 take many; negative numbers always take many.
            long lastTwo = n % 100, last = n % 10;
            if (last == 1 && lastTwo != 11) return one;
            if (last >= 2 && last <= 4 && (lastTwo < 12 || lastTwo > 14)) return few;
            return many;
        }

        /// <summary>
        /// The provider writes titles like "🔥 Великобритания 1 🇬🇧, BEST PING".
        /// Strips emoji (surrogate pairs), joiners, variation selectors and
        /// dingbat symbols, then collapses whitespace.
        /// </summary>
        public static string Clean(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;

            var sb = new System.Text.StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];

                // Surrogate pairs (emoji, flags) are dropped.
                if (char.IsHighSurrogate(c) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    i++;
                    continue;
                }

                if (c == '\uFE0F' || c == '\u200D') continue; // ZWJ / VS16 leftovers.
                // Single-unit symbols in U+2600 to U+27BF are dropped too.
                if (c >= '\u2600' && c <= '\u27BF') continue; // Misc symbols + dingbats.
                sb.Append(c);
            }

            string result = sb.ToString();
            while (result.Contains("  ")) result = result.Replace("  ", " ");
            result = result.Trim();
            // Example: "🔥 Великобритания 1 🇬🇧, BEST PING" loses the fire, both flag halves and the
            // outer spaces, giving "Великобритания 1 , BEST PING"; text made only of symbols gives
            // null.
            return result.Length == 0 ? null : result;
        }

        /// <summary>Date + time for a string date or a Unix timestamp (seconds or ms).</summary>
        public static DateTime? Time(Dictionary<string, object> map, string key)
        {
            string s = Str(map, key);
            if (s == null) return null;
            long n;
            if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0)
            {
                if (n > 100000000000L) n = n / 1000;
                // Uses the same millisecond rule and UTC reading as Date, but returns the local
                // date and time rather than text.
                return DateTimeOffset.FromUnixTimeSeconds(n).ToLocalTime().DateTime;
            }
            DateTime parsed;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
                return parsed.ToLocalTime();
            return null;
        }

        /// <summary>"2 ч назад" relative phrase for a timestamp.</summary>
        public static string When(DateTime dt)
        {
            TimeSpan span = DateTime.Now - dt;
            // Times less than a minute ago, and any time in the future, give "только что".
            if (span.TotalMinutes < 1) return "только что";
            // Counts are whole units rounded down: 90 minutes ago gives "1 ч назад", and 30 hours
            // ago gives "1 дн назад".
            if (span.TotalMinutes < 60) return ((int)span.TotalMinutes) + " мин назад";
            if (span.TotalHours < 24) return ((int)span.TotalHours) + " ч назад";
            if (span.TotalDays < 7) return ((int)span.TotalDays) + " дн назад";
            // From seven days on, the absolute date is shown instead.
            return dt.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Country for a server title; the name is cleaned of decorative symbols
        /// and falls back to the code or "Сервер".
        /// </summary>
        public static void Country(string title, out string code, out string name)
        {
            CountryLabel.Parse(ServerNodes.FriendlyTitle(title ?? ""), out code, out name);
            // The parsed name is cleaned of emoji; if nothing is left, the code is used, or
            // "Сервер" when there is no code.
            name = Clean(name);
            if (string.IsNullOrEmpty(name)) name = code ?? "Сервер";
        }

        public static string CountryName(string title)
        {
            string code, name;
            Country(title, out code, out name);
            return name;
        }
    }
}
