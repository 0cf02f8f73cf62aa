/*
 * A modal prompt that either takes an email address or records that the user declined. Each path
 * sets and saves the settings flag that App.OnInitialized checks before showing the dialog again.
 */
using System.Windows;
using API_Inspector.Properties;

namespace API_Inspector
{
    public partial class EmailCaptureDialog : Window
    {
        public EmailCaptureDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A blank entry closes the dialog without setting a flag, so it appears again at the next
        /// launch. Otherwise the dialog closes once the send finishes or fails.
        /// </summary>
        private async void Continue_Click(object sender, RoutedEventArgs e)
        {
            string email = EmailBox.Text.Trim();

            if (!string.IsNullOrEmpty(email))
            {
                Settings.Default.EmailProvided = true;
                Settings.Default.Save();

                await SendEmail.SendEmailAsync(email);

                Settings.Default.EmailProvided = true;
                Settings.Default.Save();
            }

            Close();
        }
        
        private void Dismiss_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.EmailDialogDismissed = true;
            Settings.Default.Save();

            Close();
        }

    }
}
