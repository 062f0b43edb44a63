/*
 * Turns enum values into strings, using the Value of an EnumMemberAttribute when the member has
 * one and the member name otherwise. Conversions to any other type go to the standard
 * EnumConverter.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.Serialization;

namespace ValsaTra.Converters;

public class EnumMemberTypeConverter : EnumConverter
{
    public EnumMemberTypeConverter(Type type) : base(type)
    {
    }
    
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (destinationType == typeof(string))
        {
            if (value != null)
            {
                // A combined flags value or an undefined number makes ToString return no single
                // field name, so GetField finds nothing and the result is an empty string.
                var fi = value.GetType().GetField(value.ToString()!);
                if (fi != null)
                {
                    var eattrs =
                        (EnumMemberAttribute[])fi.GetCustomAttributes(typeof(EnumMemberAttribute), false);

                    return (eattrs.Length > 0 ? eattrs[0] : null)?.Value ?? value.ToString();
                }
            }

            return string.Empty;
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}
