using System.Windows.Controls;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for ImportCurl.xaml; its view model is ImportCurlViewModel.
    /// </summary>
    public partial class ImportCurl : UserControl
    {
        public ImportCurl()
        {
            InitializeComponent();
        }
    }
}
