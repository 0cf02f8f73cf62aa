using System.Windows;
using System.Windows.Controls;
using API_Inspector.ViewModels;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for QueryParams.xaml; its view model is QueryParamsViewModel.
    /// </summary>
    public partial class QueryParams : UserControl
    {
        public QueryParams()
        {
            InitializeComponent();
        }

        // The row's button removes its parameter through the view model.
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: QueryParamsViewModel.QueryParamItem item } &&
                DataContext is QueryParamsViewModel vm)
            {
                vm.RemoveParam(item);
            }
        }
    }
}
