/*
 * Wraps a culture for a language picker. The invariant culture shows as English with the name
 * en-US; any other culture shows its native name with the first letter upper-cased.
 */
using System.Globalization;

namespace API_Inspector
{
    public class LanguageOption
    {
        public string DisplayName { get; }
        public string CultureName { get; }
        public CultureInfo Culture { get; }

        public LanguageOption(CultureInfo culture)
        {
            Culture = culture;
            CultureName = culture.Equals(CultureInfo.InvariantCulture) ? "en-US" : culture.Name;
            DisplayName = culture.Equals(CultureInfo.InvariantCulture)
                ? "English"
                : culture.NativeName.Substring(0, 1).ToUpper() + culture.NativeName.Substring(1);
        }

        public override string ToString() => DisplayName;
    }
}
