/*
 * Picks the translucent fill brush for a category pill from a SystemCategory or from text holding
 * a category name; null becomes an empty string and gets the fallback gray.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using JalroRex.Core.Models;
 
namespace JalroRex.UI.Converters
{
    public sealed class CategoryPillBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = value?.ToString() ?? "";
            if (value is SystemCategory sc)
                s = sc.ToString();
 
            // Known categories use alpha 34 of 255, about 13 percent opaque, and the fallback uses
            // 24; the border converter uses the same colors at 85. Matching is case-sensitive, so
            // "cctv" gets the fallback.
            return s switch
            {
                "CCTV"      => new SolidColorBrush(Color.FromArgb(34,  43, 109, 255)),   // blue tint
                "Access"    => new SolidColorBrush(Color.FromArgb(34,  34, 197,  94)),   // green tint
                "Intrusion" => new SolidColorBrush(Color.FromArgb(34, 245, 158,  11)),   // amber tint
                "FireAlarm" => new SolidColorBrush(Color.FromArgb(34, 239,  68,  68)),   // red tint
                "Data"      => new SolidColorBrush(Color.FromArgb(34,   6, 182, 212)),   // cyan tint
                "Audio"     => new SolidColorBrush(Color.FromArgb(34, 168,  85, 247)),   // purple tint
                "Custom"    => new SolidColorBrush(Color.FromArgb(34, 100, 116, 139)),   // gray tint
                "General"   => new SolidColorBrush(Color.FromArgb(34, 148, 163, 184)),   // muted tint
                _           => new SolidColorBrush(Color.FromArgb(24, 100, 116, 139))    // fallback
            };
        }
 
        /// <summary>
        /// Conversion runs one way only; binding back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
