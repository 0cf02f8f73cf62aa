using System.Windows.Controls;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for MockApiServer.xaml; its view model is MockApiServerViewModel.
    /// </summary>
    public partial class MockApiServer : UserControl
    {
        public MockApiServer()
        {
            InitializeComponent();
        }
    }
}
