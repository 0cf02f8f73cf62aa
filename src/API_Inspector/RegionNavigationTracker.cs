/*
 * Remembers the last view shown in MainRegion. Each completed navigation there saves its Uri to
 * the LastView setting, which App.OnInitialized navigates to at the next start. It hooks the
 * region if it exists at construction and also if it is added to the manager later.
 */
using Prism.Navigation.Regions;
using System;

namespace API_Inspector
{
    public class RegionNavigationTracker
    {
        private const string MainRegionName = "MainRegion";
        private readonly IRegionManager _regionManager;

        public RegionNavigationTracker(IRegionManager regionManager)
        {
            _regionManager = regionManager;

            // Attach to any regions that already exist now
            foreach (var region in _regionManager.Regions)
            {
                if (region.Name == MainRegionName)
                {
                    region.NavigationService.Navigated += NavigationService_Navigated;
                }
            }

            // Attach to any regions created later (some Prism versions build them lazily/late)
            _regionManager.Regions.CollectionChanged += Regions_CollectionChanged;
        }

        private void Regions_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Removals and resets bring no new regions, so there is nothing to hook.
            if (e.NewItems == null) return;

            foreach (IRegion region in e.NewItems)
            {
                if (region.Name == MainRegionName)
                {
                    region.NavigationService.Navigated += NavigationService_Navigated;
                }
            }
        }

        private void NavigationService_Navigated(object? sender, RegionNavigationEventArgs e)
        {
            // Saved on each navigation, so the setting follows the most recent view even if the
            // application ends abruptly.
            API_Inspector.Properties.Settings.Default.LastView = e.Uri.ToString();
            API_Inspector.Properties.Settings.Default.Save();
        }
    }
}
