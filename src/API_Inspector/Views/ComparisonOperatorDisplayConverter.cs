/*
 * Turns ComparisonOperator values into their display text for bindings. Other values fall back to
 * ToString, and null becomes an empty string.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using API_Inspector.ViewModels;
using Engine;

namespace API_Inspector.Views
{
    public class ComparisonOperatorDisplayConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is ComparisonOperator op)
            {
                return op.ToDisplayString();
            }
            return value?.ToString() ?? "";
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Binding.DoNothing leaves the source unchanged, so edits never flow back.
            return Binding.DoNothing;
        }
    }
}
