using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Engine;
using API_Inspector.ViewModels;

namespace API_Inspector.Views
{
    /// <summary>
    /// Interaction logic for Assertions.xaml
    /// </summary>
    public partial class Assertions : UserControl
    {
        public Assertions()
        {
            InitializeComponent();

            // Restore saved column layout when the page is first shown.
            Loaded += (s, e) => DataGridColumnLayout.RestoreGridLayout(AssertionGrid);
        }

        /// <summary>
        /// The layout is persisted only on this explicit click, never automatically.
        /// </summary>
        private void SaveLayout_Click(object sender, RoutedEventArgs e)
        {
            DataGridColumnLayout.SaveGridLayout(AssertionGrid);
        }

        // Handles the trash-icon button in each row.  The button is declared inside the
        // DataGrid (in .xaml) so it inherits the parent's DataContext chain; no extra
        // DataContext plumbing is needed here.
        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            // This is a no-op unless both the row item and the view's DataContext have the
            // expected types.
            if (sender is FrameworkElement fe &&
                fe.DataContext is AssertionsViewModel.TestItem item &&
                DataContext is AssertionsViewModel vm)
            {
                vm.Tests.Remove(item);
            }
        }
    }
}
