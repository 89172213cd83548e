/*
 * Picks the border brush for a category pill. It accepts a SystemCategory or any value whose text
 * is a category name, and falls back to a faint gray for anything else, including null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using JalroRex.Core.Models;
 
namespace JalroRex.UI.Converters
{
    public sealed class CategoryPillBorderBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var s = value?.ToString() ?? "";
            if (value is SystemCategory sc)
                s = sc.ToString();
 
            // Names must match exactly, including case. Known categories use alpha 85 of 255,
            // about a third opaque, on the same colors that CategoryPillBrushConverter fills with
            // at alpha 34, so borders are more opaque than fills. A new brush is made on every
            // call.
            return s switch
            {
                "CCTV"      => new SolidColorBrush(Color.FromArgb(85,  43, 109, 255)),   // blue border
                "Access"    => new SolidColorBrush(Color.FromArgb(85,  34, 197,  94)),   // green border
                "Intrusion" => new SolidColorBrush(Color.FromArgb(85, 245, 158,  11)),   // amber border
                "FireAlarm" => new SolidColorBrush(Color.FromArgb(85, 239,  68,  68)),   // red border
                "Data"      => new SolidColorBrush(Color.FromArgb(85,   6, 182, 212)),   // cyan border
                "Audio"     => new SolidColorBrush(Color.FromArgb(85, 168,  85, 247)),   // purple border
                "Custom"    => new SolidColorBrush(Color.FromArgb(85, 100, 116, 139)),   // gray border
                "General"   => new SolidColorBrush(Color.FromArgb(85, 148, 163, 184)),   // muted border
                _           => new SolidColorBrush(Color.FromArgb(53, 100, 116, 139))    // fallback
            };
        }
 
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
