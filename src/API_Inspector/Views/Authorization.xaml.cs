/*
 * Hosts the authorization view and, on its first load, navigates the nested AuthOptions region to
 * the AuthNone view so that an option is already shown.
 */
using System.Windows;
using System.Windows.Controls;
using Prism.Navigation.Regions;

namespace API_Inspector.Views
{
    public partial class Authorization : UserControl
    {
        public Authorization()
        {
            InitializeComponent();
            Loaded += Authorization_Loaded;
        }

        private void Authorization_Loaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing first means the initial navigation runs once, even if the control is
            // loaded again.
            Loaded -= Authorization_Loaded;
            // Initial nested navigation to "None" view
            var rm = RegionManager.GetRegionManager(this);
            if (rm != null && rm.Regions.ContainsRegionWithName("AuthOptions"))
            {
                rm.RequestNavigate("AuthOptions", "AuthNone");
            }
            else
            {
                // If the region is not registered yet, navigation is retried later at Loaded
                // priority without checking for the region a second time.
                Dispatcher.BeginInvoke(new System.Action(() =>
                {
                    var rm2 = RegionManager.GetRegionManager(this);
                    if (rm2 == null) return;
                    rm2.RequestNavigate("AuthOptions", "AuthNone");
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }
    }
}
