/*
 * Attached property that adds inline completion to a TextBox. Setting a non-null suggestion list
 * hooks the box's TextChanged and PreviewKeyDown events, and setting null unhooks them. On each
 * change that adds characters, the first suggestion in enumeration order that starts with the
 * current text, ignoring case, replaces the text. The characters the user did not type are left
 * selected, so the next keystroke overwrites them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace API_Inspector.Controls;

public static class TextBoxAutoCompleteBehavior
{
    public static readonly DependencyProperty AutoCompleteSuggestionsProperty =
        DependencyProperty.RegisterAttached(
            "AutoCompleteSuggestions",
            typeof(System.Collections.IEnumerable),
            typeof(TextBoxAutoCompleteBehavior),
            new PropertyMetadata(null, OnAutoCompleteSuggestionsChanged));

    public static System.Collections.IEnumerable GetAutoCompleteSuggestions(DependencyObject obj)
    {
        return (System.Collections.IEnumerable)obj.GetValue(AutoCompleteSuggestionsProperty);
    }

    public static void SetAutoCompleteSuggestions(DependencyObject obj, System.Collections.IEnumerable value)
    {
        obj.SetValue(AutoCompleteSuggestionsProperty, value);
    }

    private static void OnAutoCompleteSuggestionsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A target that is not a TextBox is ignored, so the property has no effect on it.
        if (d is TextBox textBox)
        {
            if (e.NewValue != null)
            {
                textBox.TextChanged += TextBox_TextChanged;
                textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            }
            else
            {
                textBox.TextChanged -= TextBox_TextChanged;
                textBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
            }
        }
    }

    private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            var suggestions = GetAutoCompleteSuggestions(textBox);
            // Empty text skips completion, so deleting everything never fills in a suggestion. Only
            // added text is completed, so Backspace can remove the completed part and keep the rest.
            if (suggestions != null && !string.IsNullOrEmpty(textBox.Text) && e.Changes.Any(c => c.AddedLength > 0))
            {
                foreach (var item in suggestions)
                {
                    var itemStr = item?.ToString() ?? "";
                    // The first match wins because of the break below. Suggestions whose ToString
                    // is null are treated as empty text.
                    if (itemStr.StartsWith(textBox.Text, StringComparison.OrdinalIgnoreCase))
                    {
                        // Example: with text "ge" and suggestion "GET", the remaining text is "T".
                        // The box then shows "GET" in the suggestion's casing, and Select(2, 1)
                        // highlights the "T".
                        var remainingText = itemStr.Substring(textBox.Text.Length);
                        // Setting Text raises TextChanged again inside this call. The outer Select
                        // runs after that nested call returns, so its selection is the one that
                        // stays.
                        textBox.Text = itemStr;
                        textBox.Select(textBox.Text.Length - remainingText.Length, remainingText.Length);
                        break;
                    }
                }
            }
        }
    }

    private static void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Allow default text editing behavior
    }
}
