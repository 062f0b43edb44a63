/*
 * Converts enum values to and from strings, using each member's EnumMember value where one is set
 * and the member name otherwise; for example, a member marked with Value "foo-bar" is written and
 * read as foo-bar. Other conversions fall back to the base EnumConverter.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace RenveLio.TypeConverters;

public class EnumMemberTypeConverter : EnumConverter
{
    public EnumMemberTypeConverter(Type type) : base(type)
    {
    }

    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
    {
        return base.CanConvertFrom(context, sourceType);
    }

    public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
    {
        return base.CanConvertTo(context, destinationType);
    }

    public override object ConvertTo(
        ITypeDescriptorContext context,
        System.Globalization.CultureInfo culture,
        object value, Type destinationType)
    {
        if (destinationType == typeof(string))
        {
            if (value != null)
            {
                var name = value.ToString() ?? string.Empty;
                // GetField finds only a single named member, so a combined flags value such as "A,
                // B" or an undefined number such as 99 has no field and becomes an empty string,
                // as does null.
                var fi = value.GetType().GetField(name);
                if (fi != null)
                {
                    var attrs = (EnumMemberAttribute[])fi.GetCustomAttributes(typeof(EnumMemberAttribute), false);
                    return attrs.FirstOrDefault()?.Value ?? name;
                }
            }

            return string.Empty;
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }

    public override object ConvertFrom(ITypeDescriptorContext context,
        System.Globalization.CultureInfo culture, object value)
    {
        if (value is string s)
        {
            try
            {
                foreach (var name in Enum.GetNames(EnumType))
                {
                    var fi = EnumType.GetField(name);
                    if (fi != null)
                    {
                        // A member without an EnumMember attribute is matched by its name.
                        var att = (EnumMemberAttribute?)fi.GetCustomAttributes(typeof(EnumMemberAttribute), true).SingleOrDefault();
                        // Comparison ignores case, and a member with an EnumMember value is
                        // matched only by that value, not by its name; for example, FOO-BAR
                        // matches the member marked foo-bar.
                        if (s.Equals(att?.Value ?? name, StringComparison.OrdinalIgnoreCase))
                        {
                            return Enum.Parse(EnumType, name, true); // ignore case
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure in the scan is rethrown as a FormatException with the input string
                // as its message; a string that matches nothing falls through to the base
                // conversion.
                throw new FormatException(s, e);
            }
        }

        return base.ConvertFrom(context, culture, value);
    }
}
