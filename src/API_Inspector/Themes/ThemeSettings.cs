using Microsoft.Win32;

namespace API_Inspector.Themes
{
    /// <summary>
    /// Keeps Settings.IsSystemDarkTheme in step with the system's app theme, which the syntax
    /// highlighting reads.
    /// </summary>
    public static class ThemeSettings
    {
        private const string PersonalizeKey = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";

        /// <summary>
        /// AppsUseLightTheme = 0 means dark; a missing value or key counts as light.
        /// </summary>
        public static void RefreshFromSystem()
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey);
            Properties.Settings.Default.IsSystemDarkTheme = key?.GetValue("AppsUseLightTheme") is int light && light == 0;
        }
    }
}
