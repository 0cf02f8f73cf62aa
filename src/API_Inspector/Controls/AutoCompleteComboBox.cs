/*
 * Editable combo box whose drop-down list shrinks to the items whose text contains what the user
 * has typed. It keeps the items source's default collection view and finds the template's edit box
 * once the control is loaded. On each text change it replaces the view's filter and opens or
 * closes the drop-down. A flag set around filter changes makes the selection handler ignore
 * changes caused by filtering. Losing keyboard focus removes the filter, so the full list comes
 * back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using WpfRoutedEventArgs = System.Windows.RoutedEventArgs;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace API_Inspector.Controls;

public class AutoCompleteComboBox : ComboBox
{
    /// <summary>
    /// The template's edit box. It stays null until OnLoaded or OnGotKeyboardFocus finds it, so
    /// each handler that uses it checks for null first.
    /// </summary>
    private TextBox? _editableTextBox;
    /// <summary>
    /// Default view of the current items source. WPF shares one default view per collection, so
    /// this filter also narrows any other control bound to the same collection through its default
    /// view.
    /// </summary>
    private System.ComponentModel.ICollectionView? _view;
    /// <summary>
    /// True only while the filter is being replaced, so selection changes caused by filtering do
    /// not close the drop-down.
    /// </summary>
    private bool _isFilterChanging;

    public AutoCompleteComboBox()
    {
        // Set editable via property (avoid changing DP metadata)
        this.IsEditable = true;
        this.StaysOpenOnEdit = true;
        // Disable TextSearch to prevent automatic filtering
        this.IsTextSearchEnabled = false;
        this.Loaded += OnLoaded;
        this.SelectionChanged += OnSelectionChanged;
    }

    private void OnSelectionChanged(object sender, WpfSelectionChangedEventArgs e)
    {
        if (_isFilterChanging) return;
        
        // Close dropdown when item is selected
        if (this.SelectedItem != null && !string.IsNullOrEmpty(this.SelectedItem?.ToString()))
        {
            this.IsDropDownOpen = false;
        }
    }

    protected override void OnItemsSourceChanged(System.Collections.IEnumerable oldValue, System.Collections.IEnumerable newValue)
    {
        base.OnItemsSourceChanged(oldValue, newValue);
        if (newValue != null)
        {
            _view = CollectionViewSource.GetDefaultView(newValue);
            if (_view != null)
            {
                _view.Filter = null;
            }
        }
    }

    private void OnLoaded(object sender, WpfRoutedEventArgs e)
    {
        // Template parts exist only after the template is applied, which is why the lookup waits
        // for Loaded. IsReadOnly is copied to the edit box once, here.
        _editableTextBox = GetTemplateChild("PART_EditableTextBox") as TextBox;
        if (_editableTextBox != null)
        {
            _editableTextBox.TextChanged += OnTextChanged;
            _editableTextBox.IsReadOnly = this.IsReadOnly;
        }
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_view == null || _editableTextBox == null)
        {
            return;
        }

        var typed = _editableTextBox.Text ?? string.Empty;
        
        // Clear filter first, then apply if needed
        try
        {
            _isFilterChanging = true;
            
            // Clear filter first
            _view.Filter = null;
            
            if (!string.IsNullOrEmpty(typed))
            {
                _view.Filter = o =>
                {
                    if (o == null) return false;
                    var itemText = o.ToString();
                    if (itemText == null) return false;
                    // Case-insensitive substring test on each item's ToString. Typing "get" keeps
                    // "GetUser" and "budget". Null items and items whose text is null are hidden.
                    return itemText.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0;
                };
            }
            
            _isFilterChanging = false;
            
            // Handle dropdown visibility
            IsDropDownOpen = !string.IsNullOrEmpty(typed);
            
            // Maintain cursor position at end of text
            if (_editableTextBox != null)
            {
                _editableTextBox.SelectionStart = typed.Length;
            }
        }
        catch
        {
            // Safety net - if anything goes wrong, clear filter
            _view.Filter = null;
            _isFilterChanging = false;
        }
    }

    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        // Deferred at Input priority so the edit box gets focus after the current focus change
        // finishes. The part is looked up again in case this runs before OnLoaded.
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Ensure the editable textbox receives focus
            if (_editableTextBox == null)
            {
                _editableTextBox = GetTemplateChild("PART_EditableTextBox") as TextBox;
            }
            _editableTextBox?.Focus();
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnLostKeyboardFocus(e);
        
        // Clear any active filtering to restore full list
        if (_view != null)
        {
            _isFilterChanging = true;
            _view.Filter = null;
            _isFilterChanging = false;
        }
        
        // Close dropdown when focus leaves
        IsDropDownOpen = false;
    }
}
