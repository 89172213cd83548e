/*
 * Shows a collection group's total labor hours by summing quantity times labor hours over its
 * ScopeItems; non-groups and groups without ScopeItems show an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using JalroRex.Core.Models;
 
namespace JalroRex.UI.Converters
{
    public sealed class CategoryHoursConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not CollectionViewGroup g)
                return "";
 
            var items = g.Items.OfType<ScopeItem>().ToList();
            if (items.Count == 0)
                return "";
 
            // Example: quantities 2 and 3 with 1.5 and 0.25 hours give 3 + 0.75 = 3.75, shown as
            // "Hrs: 3.75".
            var totalHours = items.Sum(i => i.Quantity * i.LaborHours);
 
            return $"Hrs: {totalHours:F2}";
        }
 
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
