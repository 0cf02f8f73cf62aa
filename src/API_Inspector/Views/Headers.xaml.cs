using System.Windows;
using System.Windows.Controls;
using API_Inspector.ViewModels;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for Headers.xaml; its view model is HeadersViewModel.
    /// </summary>
    public partial class Headers : UserControl
    {
        public Headers()
        {
            InitializeComponent();
        }

        // The row's button removes its header from the request.
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: HeadersViewModel.HeaderItem item } &&
                DataContext is HeadersViewModel vm)
            {
                vm.RemoveHeader(item);
            }
        }
    }
}
