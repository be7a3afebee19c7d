using System.Globalization;
using Avalonia.Data.Converters;

namespace Valbera.Theme;

public static class ThemeConverters
{
    /// <summary>
    /// True when the value equals the converter parameter (an enum member).
    /// </summary>
    public static readonly IValueConverter EnumEqualsTo = new FuncValueConverter<object?, object?, bool>((value, parameter) => Equals(value, parameter));

    /// <summary>
    /// True when the number is greater than the converter parameter.
    /// </summary>
    public static readonly IValueConverter IsGreaterThan = new FuncValueConverter<object?, object?, bool>((value, parameter) =>
        ToDouble(value) > ToDouble(parameter));

    public static readonly IValueConverter IsNotNegativeOne = new FuncValueConverter<object?, bool>(value => ToDouble(value) != -1);

    public static readonly IValueConverter IsNotZero = new FuncValueConverter<object?, bool>(value => ToDouble(value) != 0);

    public static readonly IValueConverter IsNotNullOrEmpty = new FuncValueConverter<object?, bool>(value => !string.IsNullOrEmpty(value?.ToString()));

    /// <summary>
    /// The value times the converter parameter.
    /// </summary>
    public static readonly IValueConverter Multiply = new FuncValueConverter<object?, object?, double>((value, parameter) =>
        ToDouble(value) * ToDouble(parameter));

    public static readonly IValueConverter PathToFileName = new FuncValueConverter<string?, string?>(Path.GetFileName);

    private static double ToDouble(object? value) =>
        value is null ? 0 : System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
}
