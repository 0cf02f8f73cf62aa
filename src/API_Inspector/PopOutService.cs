/*
 * Moves a Prism region view into its own window and back, keyed by the view model that is its
 * DataContext. PopOut stores the region name and view in _poppedViews, and the window in
 * _openWindows. PopIn removes both entries and adds the view back to its region. Closing the
 * window in any way calls PopIn. Because PopIn removes its entries before closing, the call that
 * closing triggers finds nothing and returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Prism.Navigation.Regions;

namespace API_Inspector
{
    public class PopOutService : IPopOutService
    {
        private readonly IRegionManager _regionManager;
        private readonly Dictionary<object, Window> _openWindows = new();
        private readonly Dictionary<object, PoppedViewInfo> _poppedViews = new();

        public PopOutService(IRegionManager regionManager)
        {
            _regionManager = regionManager;
        }

        public bool IsPoppedOut(object viewModel) => _openWindows.ContainsKey(viewModel);

        public void EnsurePoppedIn(object viewModel)
        {
            if (IsPoppedOut(viewModel))
                PopIn(viewModel);
        }

        public void PopOut(object viewModel)
        {
            // Popping out a view model that already has a window only brings that window to the
            // front.
            if (_openWindows.TryGetValue(viewModel, out var existing))
            {
                existing.Activate();
                return;
            }

            // Searches every region for the first view whose DataContext equals the given view
            // model; if no region has one, PopOut throws.
            var region = _regionManager.Regions
                .FirstOrDefault(r => r.Views.OfType<FrameworkElement>()
                    .Any(v => object.Equals(v.DataContext, viewModel)));

            if (region == null)
                throw new InvalidOperationException("View not found in any region for the given ViewModel.");

            var regionName = region.Name;
            var view = region.Views
                .OfType<FrameworkElement>()
                .First(v => object.Equals(v.DataContext, viewModel));

            // Switch back to Request and remove the viewmodel from the main window
            region.Remove(view);

            // This runs before the window is created, so the main region shows the Request view
            // while the popped view sits in its own window.
            _regionManager.RequestNavigate("MainRegion", "Request");
            _poppedViews[viewModel] = new PoppedViewInfo(regionName, view);

            // A SettingsViewModel would give the title Settings. The window is 80 percent of the
            // main window's current size, owned by it and centred on it.
            var window = new Window
            {
                Title = viewModel.GetType().Name.Replace("ViewModel", ""),
                Content = view,
                Width = Application.Current.MainWindow.ActualWidth * 0.8,
                Height = Application.Current.MainWindow.ActualHeight * 0.8,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = Application.Current.MainWindow
            };

            // Closing the window by hand goes through PopIn too, so the view always returns to its
            // region.
            window.Closed += (_, __) => PopIn(viewModel);

            _openWindows[viewModel] = window;
            window.Show();
        }

        public void PopIn(object viewModel)
        {
            // No saved entry means the view model is not popped out, or PopIn has already run for
            // it.
            if (!_poppedViews.TryGetValue(viewModel, out var info)) return;

            _poppedViews.Remove(viewModel);

            if (_openWindows.TryGetValue(viewModel, out var window))
            {
                _openWindows.Remove(viewModel);

                // When PopIn runs from the Closed handler the window is no longer visible, so
                // Close is not called a second time.
                if (window.IsVisible)
                    window.Close();
                // The view leaves the window, so the region can take it as its child again.
                window.Content = null;
            }

            // The region is looked up by the name saved at pop-out time, and the same view
            // instance is added back.
            _regionManager.Regions[info.RegionName].Add(info.View);
        }
    }

    public record PoppedViewInfo(string RegionName, FrameworkElement View);
}
