using System.Windows.Controls;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for TestExplorer.xaml; its view model is TestExplorerViewModel.
    /// </summary>
    public partial class TestExplorer : UserControl
    {
        public TestExplorer()
        {
            InitializeComponent();
        }
    }
}
