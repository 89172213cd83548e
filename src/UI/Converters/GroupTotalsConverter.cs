/*
 * Totals the material, labor and overall extended amounts of a collection group's ScopeItems into
 * one header line; non-groups and groups with no ScopeItems give an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using JalroRex.Core.Models;
 
namespace JalroRex.UI.Converters
{
    /// <summary>
    /// Turns grouped ScopeItem collections into a readable summary line.
    /// </summary>
    public sealed class GroupTotalsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not CollectionViewGroup g)
                return "";

            var items = g.Items.OfType<ScopeItem>().ToList();
            if (items.Count == 0)
                return "";

            decimal mat = items.Sum(i => i.MaterialExtended);
            decimal lab = items.Sum(i => i.LaborExtended);
            // The total is summed from each item's own ExtendedTotal, not computed as mat plus
            // lab.
            decimal tot = items.Sum(i => i.ExtendedTotal);

            // The C format inside the interpolated string follows the thread's current culture,
            // not the converter's culture argument.
            return $"M {mat:C}   L {lab:C}   T {tot:C}";
        }
 
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
