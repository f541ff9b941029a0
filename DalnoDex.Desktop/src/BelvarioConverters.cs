/*
 * Two WPF value converters turn a bound boolean into display values: one gives a connect or
 * disconnect label, the other green or red. Each exposes a shared static Instance for use from
 * XAML, and both work one way only, because ConvertBack throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace DalnoDex.Desktop;

public class BoolToConnectTextConverter : IValueConverter
{
    public static readonly BoolToConnectTextConverter Instance = new();
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a boxed true matches, so false, null or any non-bool value falls through to the
        // connect label.
        if (value is true)
        {
            return "연결 해제";
        }
        else
        {
            return "연결";
        }
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

public class BoolToColorConverter : IValueConverter
{
    public static readonly BoolToColorConverter Instance = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is true ? System.Windows.Media.Colors.Green : System.Windows.Media.Colors.Red;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
