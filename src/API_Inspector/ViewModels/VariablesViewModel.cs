/*
 * Mirrors the variable store as editable rows and writes each edit straight back. The constructor
 * copies collection variables, then runtime variables, into VariableItems and adds one blank
 * runtime row. It then subscribes to each row's PropertyChanged and to the collection, so rows
 * added later are subscribed too. Each row change is persisted first, then the trailing blank row
 * is adjusted. RemoveVariable deletes a row from both the grid and the store. Rows are read from
 * the store only once, when the view model is built.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

using Prism.Mvvm;

using Engine;

using NetSparkleUpdater.UI.WPF.Helpers;

using WpfICommand = System.Windows.Input.ICommand;

namespace API_Inspector.ViewModels;

/// <summary>
/// ViewModel for the Variables pane. Binds to VariableStore runtime and collection variables.
/// Displays {{varName}} references and allows users to add, edit, and remove variables.
/// </summary>
internal class VariablesViewModel : BindableBase
{
    /// <summary>
    /// Scope labels offered in ScopeOptions. Scope checks compare only against CollectionScope,
    /// ignoring case, so any other scope text is treated as runtime.
    /// </summary>
    private const string RuntimeScope = "Runtime";
    private const string CollectionScope = "Collection";
    private readonly IVariableStore _variableStore;

    public class VariableItem : BindableBase
    {
        private string _name = string.Empty;
        private string _value = string.Empty;
        private string _scopeText = string.Empty;

        public string Name
        {
            get => _name;
            set
            {
                if (SetProperty(ref _name, value))
                {
                    // Variable is derived from Name, so its change is raised too and bindings
                    // refresh.
                    RaisePropertyChanged(nameof(Variable));
                }
            }
        }

        public string Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        public string ScopeText
        {
            get => _scopeText;
            set => SetProperty(ref _scopeText, value);
        }

        public string Variable
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name))
                {
                    // In an interpolated string "{{" yields one brace, so the Name "token" becomes
                    // "{{token}}".
                    return $"{{{{{Name}}}}}";
                }

                return string.Empty;
            }
        }
    }

    public ObservableCollection<VariableItem> VariableItems { get; } = [];
    public IReadOnlyList<string> ScopeOptions { get; } = [RuntimeScope, CollectionScope];
    public WpfICommand PopOutCommand { get; }

    public VariablesViewModel(IVariableStore variableStore, IPopOutService popOutService)
    {
        _variableStore = variableStore ?? throw new ArgumentNullException(nameof(variableStore));
        PopOutCommand = new RelayCommand(() => popOutService.PopOut(this));
        
        // Load variables from the store
        var allVariables = new List<VariableItem>();

        // Add collection variables
        foreach (var kvp in _variableStore.CollectionVariables)
        {
            // Collection rows come before runtime rows. A name present in both scopes gets two
            // rows, one per scope.
            allVariables.Add(new VariableItem
            {
                Name = kvp.Key,
                Value = kvp.Value,
                ScopeText = CollectionScope
            });
        }

        // Add runtime variables
        foreach (var kvp in _variableStore.RuntimeVariables)
        {
            allVariables.Add(new VariableItem
            {
                Name = kvp.Key,
                Value = kvp.Value,
                ScopeText = RuntimeScope
            });
        }

        // Populate the collection
        foreach (var item in allVariables)
        {
            VariableItems.Add(item);
        }

        // Ensure one trailing empty row for new entries
        VariableItems.Add(new VariableItem
        {
            ScopeText = RuntimeScope
        });

        // Hooked only after the initial rows are added, so those Adds do not reach the handler.
        // The loop below then subscribes each existing row, including the blank one, exactly once.
        VariableItems.CollectionChanged += VariableItems_CollectionChanged;

        foreach (var item in VariableItems)
        {
            item.PropertyChanged += VariableItem_PropertyChanged;
        }
    }

    private void VariableItems_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
        {
            // Gives added rows a PropertyChanged subscription and takes it from removed rows.
            foreach (VariableItem item in e.NewItems)
            {
                item.PropertyChanged += VariableItem_PropertyChanged;
            }
        }

        if (e.OldItems != null)
        {
            foreach (VariableItem item in e.OldItems)
            {
                item.PropertyChanged -= VariableItem_PropertyChanged;
            }
        }
    }

    /// <summary>
    /// Runs on every property change of a row, including the Variable change raised with each Name
    /// change, so a name edit is persisted twice with the same values. Row management only runs if
    /// the row is still in the list.
    /// </summary>
    private void VariableItem_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is not VariableItem item)
        {
            return;
        }

        // Persist changes to VariableStore
        PersistItem(item);

        // Manage trailing empty row lifecycle
        var index = VariableItems.IndexOf(item);
        if (index < 0)
        {
            return;
        }

        // If we just edited the last row and it's no longer empty, add new empty row
        if (index == VariableItems.Count - 1 && (!string.IsNullOrWhiteSpace(item.Name) || !string.IsNullOrWhiteSpace(item.Value)))
        {
            // Example: with rows A, B and a blank at index 2, typing into the blank (index 2 =
            // Count - 1) appends a new blank, giving four rows.
            VariableItems.Add(new VariableItem { ScopeText = RuntimeScope });
            return;
        }

        // If we just edited the second-to-last row and it's now empty, remove the trailing empty row
        if (index == VariableItems.Count - 2 && string.IsNullOrWhiteSpace(item.Name) && string.IsNullOrWhiteSpace(item.Value))
        {
            if (VariableItems.Count > 1)
            {
                // Example: with four rows, clearing both fields of row 2 (Count - 2) drops the
                // blank row at index 3, leaving three rows.
                VariableItems.RemoveAt(VariableItems.Count - 1);
            }
        }
    }

    public void RemoveVariable(VariableItem item)
    {
        if (!VariableItems.Contains(item))
        {
            return;
        }

        // Name and scope are read before the row is removed. The trimmed name matches the key
        // PersistItem stored. Blank names were never persisted, so nothing is removed from the
        // store for them.
        var name = item.Name?.Trim() ?? string.Empty;
        var scope = item.ScopeText;
        VariableItems.Remove(item);

        if (!string.IsNullOrWhiteSpace(name))
        {
            if (string.Equals(scope, CollectionScope, StringComparison.OrdinalIgnoreCase))
            {
                _variableStore.RemoveCollection(name);
            }
            else
            {
                _variableStore.RemoveRuntime(name);
            }
        }

        // Ensure there's still one trailing empty row
        EnsureSingleTrailingEmptyRow();
    }

    /// <summary>
    /// Restores the rule that the list ends in exactly one blank row. It adds a blank if the list
    /// is empty or ends with a filled row; otherwise it trims extra blanks from the end, so A,
    /// blank, blank becomes A, blank. A row counts as blank when both Name and Value are null or
    /// whitespace.
    /// </summary>
    private void EnsureSingleTrailingEmptyRow()
    {
        if (VariableItems.Count == 0)
        {
            VariableItems.Add(new VariableItem { ScopeText = RuntimeScope });
            return;
        }

        // If last row is not empty, add a new empty row
        var last = VariableItems[^1];
        if (!string.IsNullOrWhiteSpace(last.Name) || !string.IsNullOrWhiteSpace(last.Value))
        {
            VariableItems.Add(new VariableItem { ScopeText = RuntimeScope });
            return;
        }

        // If there are multiple trailing empty rows, keep only the last one
        while (VariableItems.Count > 1)
        {
            var lastItem = VariableItems[^1];
            var secondToLast = VariableItems[^2];

            bool lastIsEmpty = string.IsNullOrWhiteSpace(lastItem.Name) && string.IsNullOrWhiteSpace(lastItem.Value);
            bool secondToLastIsEmpty = string.IsNullOrWhiteSpace(secondToLast.Name) && string.IsNullOrWhiteSpace(secondToLast.Value);

            if (lastIsEmpty && secondToLastIsEmpty)
            {
                VariableItems.RemoveAt(VariableItems.Count - 1);
            }
            else
            {
                break;
            }
        }
    }

    private void PersistItem(VariableItem item)
    {
        // Names are trimmed, so " host " is stored as "host". Values are stored as typed, with
        // null turned into an empty string.
        var name = item.Name?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            // Don't persist empty names; they're just placeholders
            return;
        }

        var value = item.Value ?? string.Empty;
        // Any scope other than "Collection" (ignoring case) is saved as a runtime variable, the
        // same rule RemoveVariable uses.
        if (string.Equals(item.ScopeText, CollectionScope, StringComparison.OrdinalIgnoreCase))
        {
            _variableStore.SetCollection(name, value);
        }
        else
        {
            _variableStore.SetRuntime(name, value);
        }
    }
}
