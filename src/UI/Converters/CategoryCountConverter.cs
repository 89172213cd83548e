/*
 * Turns a WPF CollectionViewGroup into a count label for a group header, using the singular form
 * for exactly one item; any other input gives an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using JalroRex.Core.Models;
 
namespace JalroRex.UI.Converters
{
    /// <summary>
    /// Returns the number of items in a group as text, e.g. "3 items" or "1 item".
    /// </summary>
    public sealed class CategoryCountConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not CollectionViewGroup g)
                return "";
 
            // Only ScopeItem members count, so a group holding other objects reads "0 items".
            var items = g.Items.OfType<ScopeItem>().ToList();
            var count = items.Count;
 
            if (count != 1)
                return $"{count} items";
            else
                return "1 item";
        }
 
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
