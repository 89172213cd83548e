/*
 * Sums the Quantity of a collection group's ScopeItems for a header label; non-groups and groups
 * without ScopeItems show an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using JalroRex.Core.Models;
 
namespace JalroRex.UI.Converters
{
    public sealed class CategoryQtyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not CollectionViewGroup g)
                return "";
 
            var items = g.Items.OfType<ScopeItem>().ToList();
            if (items.Count == 0)
                return "";
 
            var totalQty = items.Sum(i => i.Quantity);
 
            // F2 always prints two decimals, so a total of 4 shows as "Qty: 4.00".
            return $"Qty: {totalQty:F2}";
        }
 
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
