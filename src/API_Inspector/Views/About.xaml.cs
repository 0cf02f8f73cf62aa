/*
 * Fills the About dialog with the executing assembly's version and opens clicked hyperlinks in the
 * default browser.
 */
using System;
using System.Diagnostics;
using Microsoft.Win32;
using System.Reflection;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for About.xaml
    /// </summary>
    public partial class About
    {
        public About()
        {
            InitializeComponent();
            // A version that cannot be read shows as unknown.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "unknown";
            AppNameText.Text = $"API Inspector {version}";
            Info.Focus();
        }

        // Handle hyperlink navigation to open in the default browser
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // UseShellExecute makes the shell open the URI with its registered handler instead of
            // running it as a program, and Handled stops further navigation.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}
