using System.Windows.Controls;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for Request.xaml; its view model is RequestViewModel.
    /// </summary>
    public partial class Request : UserControl
    {
        public Request()
        {
            InitializeComponent();
        }
    }
}
