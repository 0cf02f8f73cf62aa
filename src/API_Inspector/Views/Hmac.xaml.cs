using System.Windows.Controls;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for Hmac.xaml; its view model is HmacViewModel.
    /// </summary>
    public partial class Hmac : UserControl
    {
        public Hmac()
        {
            InitializeComponent();
        }
    }
}
