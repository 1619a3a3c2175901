/*
 * Turns a prefab name into a readable label in fixed steps. It drops a trailing "_bal" in any
 * case, turns underscores into spaces, and inserts spaces at case and letter–digit boundaries. It
 * then collapses and trims whitespace, and capitalises the first letter of each word while
 * lowercasing the rest. For example, "BlueRose02_bal" becomes "BlueRose02", then "Blue Rose 02",
 * and stays so through the last two steps.
 */
using System.Text;

namespace FlowerPainter.Utils
{
    /// <summary>
    /// Small prefab-name cleanup helper for FlowerPainter UI/status text.
    /// It only produces display names.
    /// </summary>
    public static class DisplayNameUtils
    {
        /// <summary>
        /// Null or empty input gives "Unknown". A name that empties out during cleanup, such as
        /// "_bal" alone, returns an empty string instead.
        /// </summary>
        public static string FromPrefabName(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return "Unknown";
            string value = prefabName;
            value = RemoveSuffix(value, "_bal");
            value = value.Replace("_", " ");
            value = SplitCamelCaseAndDigits(value);
            value = NormalizeSpaces(value);
            value = ToTitleLike(value);
            return value;
        }

        private static string RemoveSuffix(string value, string suffix)
        {
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(suffix)) return value;
            // The match is case-insensitive and removes one occurrence at the very end only.
            // "Rose_BAL" gives "Rose", while "Rose_bal_bal" keeps one "_bal", which later becomes
            // "Rose Bal".
            if (value.EndsWith(suffix, System.StringComparison.OrdinalIgnoreCase))
                return value.Substring(0, value.Length - suffix.Length);
            return value;
        }

        private static string SplitCamelCaseAndDigits(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                char prev = i > 0 ? value[i - 1] : '\0';
                char next = i < value.Length - 1 ? value[i + 1] : '\0';
                // Splits before a lower-to-upper change, a letter-to-digit or digit-to-letter
                // change, and before the last capital of an uppercase run when a lowercase letter
                // follows. So "HTMLParser" becomes "HTML Parser" and "Tree2B" becomes "Tree 2 B".
                bool split = i > 0 &&
                    ((char.IsLower(prev) && char.IsUpper(c)) ||
                     (char.IsLetter(prev) && char.IsDigit(c)) ||
                     (char.IsDigit(prev) && char.IsLetter(c)) ||
                     (char.IsUpper(prev) && char.IsUpper(c) && char.IsLower(next)));
                if (split) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Collapses each run of whitespace to one space and trims both ends, so ToTitleLike only
        /// ever meets single ' ' separators.
        /// </summary>
        private static string NormalizeSpaces(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            bool last = false;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                bool space = char.IsWhiteSpace(c);
                if (space)
                {
                    if (!last) { sb.Append(' '); last = true; }
                }
                else
                {
                    sb.Append(c);
                    last = false;
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Uses invariant culture and treats only ' ' as a word break, so acronyms are flattened:
        /// "HTML Parser" becomes "Html Parser".
        /// </summary>
        private static string ToTitleLike(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            StringBuilder sb = new StringBuilder(value.Length);
            bool startWord = true;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == ' ') { sb.Append(c); startWord = true; continue; }
                if (startWord) { sb.Append(char.ToUpperInvariant(c)); startWord = false; }
                else sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }
    }
}
