/*
 * Code-behind for the bearer-token authorization view, which only loads its XAML and adds no
 * logic.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for AuthBearer.xaml
    /// </summary>
    public partial class AuthBearer : System.Windows.Controls.UserControl
    {
        public AuthBearer()
        {
            InitializeComponent();
        }
    }
}
