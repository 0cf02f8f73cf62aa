// Stand-in for Prism (not served here): commands, BindableBase, a small container, regions with
// view navigation, and PrismApplication, with only the members the app calls.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Prism.Ioc;
using Prism.Navigation.Regions;

[assembly: System.Windows.Markup.XmlnsDefinition("http://prismlibrary.com/", "Prism.Unity")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://prismlibrary.com/", "Prism.Navigation.Regions")]

namespace Prism.Mvvm
{
    /// <summary>
    /// Mimics the parts of Prism the app uses. PrismApplication fills a small reflection-based
    /// container and creates the shell. RegionManager makes each ContentControl given a RegionName
    /// into a region that navigates among views registered by name. No Unity container stands
    /// behind it.
    /// </summary>
    public abstract class BindableBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
                return false;
            storage = value;
            RaisePropertyChanged(propertyName);
            return true;
        }

        protected virtual bool SetProperty<T>(ref T storage, T value, Action onChanged, [CallerMemberName] string? propertyName = null)
        {
            if (!SetProperty(ref storage, value, propertyName))
                return false;
            onChanged?.Invoke();
            return true;
        }

        protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) =>
            OnPropertyChanged(new PropertyChangedEventArgs(propertyName));

        protected virtual void OnPropertyChanged(PropertyChangedEventArgs args) => PropertyChanged?.Invoke(this, args);
    }
}

namespace Prism.Commands
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public DelegateCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute ?? (() => true);
        }

        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => _canExecute();
        public void Execute(object? parameter) => _execute();
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        /// <summary>
        /// Accepts any T, while Prism's DelegateCommand&lt;T&gt; throws in its constructor when T
        /// is a value type that is not Nullable.
        /// </summary>
        public DelegateCommand(Action<T> execute, Func<T, bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute ?? (_ => true);
        }

        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => _canExecute((T)parameter!);
        public void Execute(object? parameter) => _execute((T)parameter!);
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        IContainerRegistry RegisterSingleton<T>(Func<IContainerProvider, T> factory);
        IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom;
        IContainerRegistry RegisterForNavigation<TView>(string name) where TView : FrameworkElement;
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
    }

    /// <summary>
    /// Registered factories (singletons keep their first instance); any other class is built
    /// through its widest public constructor. A view gets its view model by name:
    /// Views.Request gets ViewModels.RequestViewModel, Shell gets ViewModels.ShellViewModel.
    /// </summary>
    public sealed class PrismContainer : IContainerProvider, IContainerRegistry
    {
        private readonly Dictionary<Type, Func<object>> _factories = new();
        internal Dictionary<string, Type> Views { get; } = new();

        internal void RegisterInstance(Type type, object instance) => _factories[type] = () => instance;

        public IContainerRegistry RegisterSingleton<T>(Func<IContainerProvider, T> factory)
        {
            var instance = new Lazy<object>(() => factory(this)!);
            _factories[typeof(T)] = () => instance.Value;
            return this;
        }

        public IContainerRegistry RegisterSingleton<TFrom, TTo>() where TTo : TFrom
        {
            var instance = new Lazy<object>(() => Build(typeof(TTo)));
            _factories[typeof(TFrom)] = () => instance.Value;
            return this;
        }

        public IContainerRegistry RegisterForNavigation<TView>(string name) where TView : FrameworkElement
        {
            Views[name] = typeof(TView);
            return this;
        }

        public object Resolve(Type type) => _factories.TryGetValue(type, out var factory) ? factory() : Build(type);

        private object Build(Type type)
        {
            if (type.IsInterface || type.IsAbstract)
                throw new InvalidOperationException($"No registration for {type.FullName}.");

            var constructor = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                .OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters()
                .Select(p => p.HasDefaultValue && !_factories.ContainsKey(p.ParameterType) ? p.DefaultValue : Resolve(p.ParameterType))
                .ToArray();
            var instance = constructor.Invoke(arguments);

            if (instance is FrameworkElement { DataContext: null } view)
            {
                var ns = type.Namespace!.EndsWith(".Views") ? type.Namespace[..^".Views".Length] : type.Namespace;
                var viewModelType = type.Assembly.GetType($"{ns}.ViewModels.{type.Name}ViewModel");
                if (viewModelType != null)
                    view.DataContext = Resolve(viewModelType);
            }

            return instance;
        }
    }
}

namespace Prism.Navigation.Regions
{
    public class RegionNavigationEventArgs : EventArgs
    {
        public RegionNavigationEventArgs(Uri uri) => Uri = uri;
        public Uri Uri { get; }
    }

    public class RegionNavigationJournalEntry
    {
        public Uri Uri { get; init; } = new(string.Empty, UriKind.Relative);
    }

    public interface IRegionNavigationJournal
    {
        RegionNavigationJournalEntry? CurrentEntry { get; }
    }

    public interface IRegionNavigationService
    {
        event EventHandler<RegionNavigationEventArgs>? Navigated;
        IRegionNavigationJournal Journal { get; }
        void RequestNavigate(string viewName);
    }

    public interface IRegion
    {
        string Name { get; }
        IEnumerable<object> Views { get; }
        IRegionNavigationService NavigationService { get; }
        void Add(object view);
        void Remove(object view);
    }

    public interface IRegionCollection : IEnumerable<IRegion>, INotifyCollectionChanged
    {
        IRegion this[string regionName] { get; }
        bool ContainsRegionWithName(string regionName);
    }

    public interface IRegionManager
    {
        IRegionCollection Regions { get; }
        void RequestNavigate(string regionName, string viewName);
    }

    /// <summary>
    /// A ContentControl that shows the view navigated to; views navigated to before are kept in
    /// Views and reused.
    /// </summary>
    internal sealed class Region : IRegion, IRegionNavigationService, IRegionNavigationJournal
    {
        private readonly ContentControl _host;
        private readonly PrismContainer _container;
        private readonly List<object> _views = new();

        public Region(string name, ContentControl host, PrismContainer container)
        {
            Name = name;
            _host = host;
            _container = container;
        }

        public string Name { get; }
        public IEnumerable<object> Views => _views;
        public IRegionNavigationService NavigationService => this;
        public IRegionNavigationJournal Journal => this;
        /// <summary>
        /// Holds only the current entry, with none of the back and forward history that Prism's
        /// journal keeps.
        /// </summary>
        public RegionNavigationJournalEntry? CurrentEntry { get; private set; }
        public event EventHandler<RegionNavigationEventArgs>? Navigated;

        public void Add(object view)
        {
            if (!_views.Contains(view))
                _views.Add(view);
        }

        public void Remove(object view)
        {
            _views.Remove(view);
            if (ReferenceEquals(_host.Content, view))
                _host.Content = null;
        }

        public void RequestNavigate(string viewName)
        {
            // As in Prism, a name with no registered view fails the navigation without throwing.
            if (!_container.Views.TryGetValue(viewName, out var viewType))
                return;

            var view = _views.FirstOrDefault(v => v.GetType() == viewType) ?? _container.Resolve(viewType);
            Add(view);
            _host.Content = view;
            var uri = new Uri(viewName, UriKind.Relative);
            CurrentEntry = new RegionNavigationJournalEntry { Uri = uri };
            Navigated?.Invoke(this, new RegionNavigationEventArgs(uri));
        }
    }

    internal sealed class RegionCollection : IRegionCollection
    {
        private readonly List<IRegion> _regions = new();
        public event NotifyCollectionChangedEventHandler? CollectionChanged;

        public IRegion this[string regionName] =>
            _regions.FirstOrDefault(r => r.Name == regionName)
            ?? throw new KeyNotFoundException($"The region '{regionName}' does not exist.");

        public bool ContainsRegionWithName(string regionName) => _regions.Any(r => r.Name == regionName);

        public void Add(IRegion region)
        {
            // A second region with the same name replaces the first; Prism's region collection
            // throws on a duplicate name instead.
            _regions.RemoveAll(r => r.Name == region.Name);
            _regions.Add(region);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, region));
        }

        public IEnumerator<IRegion> GetEnumerator() => _regions.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// One region manager for the application. Setting RegionName on a ContentControl makes it a
    /// region of that name.
    /// </summary>
    public sealed class RegionManager : IRegionManager
    {
        private readonly RegionCollection _regions = new();
        private readonly PrismContainer _container;

        internal RegionManager(PrismContainer container) => _container = container;

        internal static RegionManager? Current { get; set; }

        public IRegionCollection Regions => _regions;

        public void RequestNavigate(string regionName, string viewName) =>
            Regions[regionName].NavigationService.RequestNavigate(viewName);

        /// <summary>
        /// Ignores target and returns the one current manager; Prism reads the manager attached to
        /// the given object.
        /// </summary>
        public static IRegionManager? GetRegionManager(DependencyObject target) => Current;

        public static readonly DependencyProperty RegionNameProperty = DependencyProperty.RegisterAttached(
            "RegionName", typeof(string), typeof(RegionManager), new PropertyMetadata(null, OnRegionNameChanged));

        public static string GetRegionName(DependencyObject target) => (string)target.GetValue(RegionNameProperty);
        public static void SetRegionName(DependencyObject target, string value) => target.SetValue(RegionNameProperty, value);

        private static void OnRegionNameChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            // Only a ContentControl becomes a region here, and only after Current is set; Prism
            // also adapts ItemsControl and Selector hosts.
            if (Current != null && target is ContentControl host && e.NewValue is string name)
                Current._regions.Add(new Region(name, host, Current._container));
        }
    }
}

namespace Prism.Unity
{
    /// <summary>
    /// Builds the container (it registers itself and the region manager), lets the app register
    /// its types, creates the shell as the main window and shows it in OnInitialized.
    /// </summary>
    public abstract class PrismApplication : Application
    {
        private readonly PrismContainer _container = new();

        public IContainerProvider Container => _container;

        protected abstract Window CreateShell();
        protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            _container.RegisterInstance(typeof(IContainerProvider), _container);
            _container.RegisterInstance(typeof(IContainerRegistry), _container);
            RegionManager.Current = new RegionManager(_container);
            _container.RegisterInstance(typeof(IRegionManager), RegionManager.Current);
            RegisterTypes(_container);
            MainWindow = CreateShell();
            OnInitialized();
        }

        protected virtual void OnInitialized() => MainWindow?.Show();
    }
}
