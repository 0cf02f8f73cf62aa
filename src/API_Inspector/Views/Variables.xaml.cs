using System.Windows;
using System.Windows.Controls;
using API_Inspector.ViewModels;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for Variables.xaml; its view model is VariablesViewModel.
    /// </summary>
    public partial class Variables : UserControl
    {
        public Variables()
        {
            InitializeComponent();
        }

        // The row's button removes its variable, from the grid and from its store scope.
        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement { DataContext: VariablesViewModel.VariableItem item } &&
                DataContext is VariablesViewModel vm)
            {
                vm.RemoveVariable(item);
            }
        }
    }
}
