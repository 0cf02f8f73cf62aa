using System.Windows.Controls;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for LogView.xaml; its view model is LogViewViewModel.
    /// </summary>
    public partial class LogView : UserControl
    {
        public LogView()
        {
            InitializeComponent();
        }
    }
}
