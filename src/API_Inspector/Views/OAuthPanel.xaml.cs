using System.Windows.Controls;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for OAuthPanel.xaml; its view model is OAuthPanelViewModel.
    /// </summary>
    public partial class OAuthPanel : UserControl
    {
        public OAuthPanel()
        {
            InitializeComponent();
        }
    }
}
