namespace Valbera.Integration.Drawing;

public static class SizeUnitHelper
{
    /// <summary>
    /// Matches enum names case-insensitively, for example "cm" or "Inches", not the Description
    /// abbreviations such as "in".
    /// </summary>
    public static SizeUnit ToUnit(string input)
    {
        foreach (SizeUnit value in Enum.GetValues(typeof(SizeUnit)))
        {
            if (value.ToString().Equals(input, StringComparison.OrdinalIgnoreCase))
            {
                return value;
            }
        }

        // Fall back to pixels when the string doesn't correspond to any enum value
        return SizeUnit.Pixels;
    }

    /// <summary>
    /// Converts through pixels at 96 pixels per inch: 2.54 Cm gives 96 pixels, which is 1 Inch.
    /// Percent has no factor and throws ArgumentException.
    /// </summary>
    public static double ConvertValue(SizeUnit from, SizeUnit to, double value)
    {
        // Define the conversion factors to convert each unit to pixels
        double GetConversionFactorToPx(SizeUnit unit)
        {
            switch (unit)
            {
                case SizeUnit.Pixels: return 1.0;
                case SizeUnit.Inches: return 96.0;
                case SizeUnit.Points: return 96.0 / 72.0; // 1.3333...
                case SizeUnit.Picas: return 96.0 / 6;     // 16 px
                case SizeUnit.Cm: return 96.0 / 2.54;     // ~37.795 px
                case SizeUnit.Mm: return 96.0 / 25.4;     // ~3.7795 px
                default: throw new ArgumentException("Unsupported unit");
            }
        }

        double conversionFactorFrom = GetConversionFactorToPx(from);
        double conversionFactorTo = GetConversionFactorToPx(to);

        // Convert the value to pixels first, then to the target unit
        return (value * conversionFactorFrom) / conversionFactorTo;
    }
}
