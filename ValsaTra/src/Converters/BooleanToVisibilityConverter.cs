/*
 * Maps true to Visible and false to Collapsed through the shared base converter.
 */
using System.Windows;

namespace ValsaTra.Converters;

public sealed class BooleanToVisibilityConverter : BooleanConverter<Visibility>
{
    public BooleanToVisibilityConverter() : base(Visibility.Visible, Visibility.Collapsed)
    {
    }
}
