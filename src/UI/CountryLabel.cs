using System.Text;

namespace TordaNia.UI
{
    /// <summary>Splits a server title like "🇩🇪 Германия" into the flag's country code and the name.</summary>
    internal static class CountryLabel
    {
        /// <summary>
        /// A flag emoji is two regional indicator symbols (U+1F1E6 = A … U+1F1FF = Z), each a
        /// surrogate pair; the first pair of them spells the ISO code. code is null without a
        /// flag; name is the rest of the title, trimmed.
        /// </summary>
        public static void Parse(string title, out string code, out string name)
        {
            code = null;
            string s = title ?? "";
            var letters = new StringBuilder();
            var rest = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    int cp = char.ConvertToUtf32(s[i], s[i + 1]);
                    if (cp >= 0x1F1E6 && cp <= 0x1F1FF)
                    {
                        letters.Append((char)('A' + cp - 0x1F1E6));
                        if (code == null && letters.Length == 2) code = letters.ToString();
                        i++;
                        continue;
                    }
                }
                rest.Append(s[i]);
            }
            name = rest.ToString().Trim();
        }
    }
}
