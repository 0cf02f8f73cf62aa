/*
 * Shows an available update from NetSparkle and reports the user's choice back through the
 * IUpdateAvailable contract. Each of the three buttons sets Result, raises UserResponded with that
 * result and the current item, then closes the window.
 */
using NetSparkleUpdater;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace API_Inspector
{
    /// <summary>
    /// Interaction logic for UpdateAvailableWindow.xaml
    /// </summary>
    public partial class UpdateAvailableWindow : Window, IUpdateAvailable
    {
        public UpdateAvailableWindow(List<AppCastItem> updates)
        {
            InitializeComponent();
            // Only the first entry of the list is kept and reported, and an empty list makes First
            // throw InvalidOperationException.
            this.CurrentItem = updates.First();
            this.Owner = Application.Current.MainWindow;
            this.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            // An anonymous object gives the XAML bindings a fixed title and an empty size text
            // that cannot change later.
            this.DataContext = new { Title = "New version is available", SizeOfUpdate = string.Empty };
        }

        private void InstallClicked(object sender, RoutedEventArgs e)
        {
            Result = UpdateAvailableResult.InstallUpdate;
            // The event is raised before Close, so handlers see Result already set while the
            // window is still open.
            UserResponded?.Invoke(this, new UpdateResponseEventArgs(Result, CurrentItem));
            Close();
        }

        private void SkipClicked(object sender, RoutedEventArgs e)
        {
            Result = UpdateAvailableResult.SkipUpdate;
            UserResponded?.Invoke(this, new UpdateResponseEventArgs(Result, CurrentItem));
            Close();
        }

        private void CloseClicked(object sender, RoutedEventArgs e)
        {
            // Closing through this button counts as remind-me-later rather than skip.
            Result = UpdateAvailableResult.RemindMeLater;
            UserResponded?.Invoke(this, new UpdateResponseEventArgs(Result, CurrentItem));
            Close();
        }

        public event UserRespondedToUpdate? UserResponded;
        public AppCastItem CurrentItem { get; set; }
        public UpdateAvailableResult Result { get; private set; }

        /// <summary>
        /// Explicit interface members route the updater's Show and Close calls to the Window's own
        /// methods.
        /// </summary>
        void IUpdateAvailable.Show() => Show();
        void IUpdateAvailable.Close() => Close();

        public void BringToFront()
        {
            Activate();
            // Setting Topmost on and then off lifts the window above others without leaving it
            // pinned on top.
            Topmost = true;
            Topmost = false;
        }

        public void HideReleaseNotes()
        {

        }

        public void HideRemindMeLaterButton()
        {

        }

        public void HideSkipButton()
        {

        }
    }
}
