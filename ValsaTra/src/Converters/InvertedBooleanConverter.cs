/*
 * Converter that turns true into false and false into true.
 */
namespace ValsaTra.Converters;

public sealed class InvertedBooleanConverter : BooleanConverter<bool>
{
    public InvertedBooleanConverter() : base(trueValue: false, falseValue: true)
    { }
}
