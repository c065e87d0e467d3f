// Stand-in for the ValueConverters (ValueConverters.MAUI) library: the logic shared by the
// BoolTo…Converter classes (each class declares its own typed TrueValue/FalseValue, so XAML sees
// plain, non-generic properties and uses the type converter of their type).

namespace ValueConverters;

internal static class BoolConversion
{
    /// <summary>true → trueValue; false or null → falseValue.</summary>
    public static object? Select(object? value, object? trueValue, object? falseValue) => value switch
    {
        null => falseValue,
        bool b => b ? trueValue : falseValue,
        _ => throw new ArgumentException($"Expected a bool, got {value.GetType().FullName}.", nameof(value)),
    };

    /// <summary>Equal to trueValue → true; equal to falseValue → false; otherwise no value.</summary>
    public static object? SelectBack(object? value, object? trueValue, object? falseValue)
    {
        if (Equals(value, trueValue))
        {
            return true;
        }
        if (Equals(value, falseValue))
        {
            return false;
        }
        return BindableProperty.UnsetValue;
    }
}
