using System;
using System.Linq;

namespace TordaNia
{
    /// <summary>Версия приложения и адреса API.</summary>
    internal static class AppConfig
    {
        public const string AppVersion = "1.0.0";
        public const int AppVersionCode = 100;

        /// <summary>Встроенный адрес API.</summary>
        private const string DefaultApiBaseUrl = "https://go.example";

        /// <summary>Переменная окружения с одним или несколькими адресами через запятую.</summary>
        private const string ApiUrlVariable = "TORDANIA_API_URL";

        public static string ClientUserAgent
        {
            get { return "TordaNia/" + AppVersion + " (Windows)"; }
        }

        /// <summary>Адреса API по порядку; следующий берётся, когда предыдущий недоступен.</summary>
        public static string[] ApiBaseUrls()
        {
            string configured = Environment.GetEnvironmentVariable(ApiUrlVariable);
            string[] urls = (configured ?? "").Split(',')
                .Select(u => u.Trim().TrimEnd('/'))
                .Where(u => u.Length > 0)
                .ToArray();
            return urls.Length > 0 ? urls : new[] { DefaultApiBaseUrl };
        }
    }
}
