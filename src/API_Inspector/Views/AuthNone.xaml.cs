using System.Windows;
using System.Windows.Controls;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for AuthNone.xaml
    /// </summary>
    public partial class AuthNone : UserControl
    {
        /// <summary>
        /// No code-behind logic; the view lives entirely in XAML.
        /// </summary>
        public AuthNone()
        {
            InitializeComponent();
        }
    }
}
