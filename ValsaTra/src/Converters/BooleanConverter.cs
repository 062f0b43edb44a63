using System.Globalization;
using System.Windows.Data;

namespace ValsaTra.Converters;

/// <summary>
/// Maps true to one value and anything else (false, null, a non-bool) to the other; ConvertBack
/// gives true only for a value equal to the true value.
/// </summary>
public class BooleanConverter<T> : IValueConverter
{
    public BooleanConverter(T trueValue, T falseValue)
    {
        True = trueValue;
        False = falseValue;
    }

    public T True { get; set; }

    public T False { get; set; }

    public virtual object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is true ? True : False;
    }

    public virtual object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value is T typed && EqualityComparer<T>.Default.Equals(typed, True);
    }
}
