/*
 * Mirrors the suite's header list as editable rows and keeps the two sides equal in both
 * directions. A change of the suite's Headers rebuilds every row. Adding, removing or editing a
 * row writes all rows with a non-blank name back through SetHeaders. Each direction raises the
 * event that starts the other, so the _isSyncing flag stops the echo. Idempotency keys bypass the
 * rows and go through RequestViewModel.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Engine;
using Prism.Commands;
using Prism.Mvvm;

namespace API_Inspector.ViewModels
{
    /// <summary>
    /// The suite's request headers as editable rows. Every edit writes the named rows back through
    /// ITestSuite.SetHeaders; a change of the suite's headers rebuilds the rows.
    /// </summary>
    internal class HeadersViewModel : BindableBase
    {
        public class HeaderItem : BindableBase
        {
            private string _name = string.Empty;
            private string _value = string.Empty;

            public string Name
            {
                get => _name;
                set => SetProperty(ref _name, value ?? string.Empty);
            }

            public string Value
            {
                get => _value;
                set => SetProperty(ref _value, value ?? string.Empty);
            }
        }

        private readonly ITestSuite _testSuite;
        private readonly RequestViewModel _requestViewModel;
        /// <summary>
        /// True while either direction is copying. Both sync paths check it, so a write-back does
        /// not trigger a rebuild and a rebuild does not trigger a write-back.
        /// </summary>
        private bool _isSyncing;

        public HeadersViewModel(ITestSuite testSuite, RequestViewModel requestViewModel)
        {
            _testSuite = testSuite ?? throw new ArgumentNullException(nameof(testSuite));
            _requestViewModel = requestViewModel ?? throw new ArgumentNullException(nameof(requestViewModel));
            GenerateIdempotencyKeyCommand = new DelegateCommand(GenerateIdempotencyKey);
            HeaderItems.CollectionChanged += OnHeaderItemsChanged;
            if (_testSuite is INotifyPropertyChanged notify)
            {
                notify.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ITestSuite.Headers) && !_isSyncing)
                        SyncItemsFromSuite();
                };
            }

            // Runs after the handlers are attached. The Clear and Add calls inside it reach
            // OnHeaderItemsChanged, but SyncSuiteFromItems returns at once because _isSyncing is
            // set.
            SyncItemsFromSuite();
        }

        public ObservableCollection<HeaderItem> HeaderItems { get; } = new();

        public DelegateCommand GenerateIdempotencyKeyCommand { get; }

        public void RemoveHeader(HeaderItem item) => HeaderItems.Remove(item);

        /// <summary>
        /// Sets a new GUID as the Idempotency-Key header, added when the request has none.
        /// </summary>
        private void GenerateIdempotencyKey() => _requestViewModel.UpsertIdempotencyKeyHeader(Guid.NewGuid().ToString());

        private void SyncItemsFromSuite()
        {
            _isSyncing = true;
            try
            {
                HeaderItems.Clear();
                foreach (var (name, value) in _testSuite.Headers)
                    HeaderItems.Add(new HeaderItem { Name = name, Value = value });
            }
            finally
            {
                _isSyncing = false;
            }
        }

        private void OnHeaderItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Each added row gets its own handler, so a later edit of its Name or Value writes all
            // rows back. The Reset raised by Clear has no NewItems, and the empty array covers
            // that case.
            foreach (HeaderItem item in e.NewItems ?? Array.Empty<HeaderItem>())
                item.PropertyChanged += (_, _) => SyncSuiteFromItems();
            SyncSuiteFromItems();
        }

        private void SyncSuiteFromItems()
        {
            if (_isSyncing)
                return;

            _isSyncing = true;
            try
            {
                // Rows whose name is blank or only spaces are skipped and names are trimmed, so a
                // half-typed row never reaches the suite. Values are sent exactly as typed.
                _testSuite.SetHeaders(HeaderItems
                    .Where(h => !string.IsNullOrWhiteSpace(h.Name))
                    .Select(h => (h.Name.Trim(), h.Value)));
            }
            finally
            {
                _isSyncing = false;
            }
        }
    }
}
