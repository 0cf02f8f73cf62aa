using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for AuthBasic.xaml
    /// </summary>
    public partial class AuthBasic : UserControl
    {
        public AuthBasic()
        {
            InitializeComponent();
        }

        // Push the password box value to the data context
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be bound, so it is copied here. The dynamic call throws
            // at runtime if the DataContext has no settable Password.
            if (this.DataContext != null)
            {
                ((dynamic)this.DataContext).Password = ((PasswordBox)sender).Password;
            }
        }
    }
}
