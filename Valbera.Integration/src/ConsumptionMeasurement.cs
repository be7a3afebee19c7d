/*
 * Holds a unit count with its unit type and merges several measurements into one total.
 * Consolidate drops null entries and groups the rest by unit type. Mixing unit types throws, and
 * empty or all-null input returns null rather than Unknown().
 */
namespace Valbera.Integration;

public class ConsumptionMeasurement
{
    public long? Units { get; set; }
    public ConsumptionUnitTypes UnitType { get; set; }

    /// <summary>
    /// Marks a measurement with no count: Units is null and the type is UNKNOWN.
    /// </summary>
    public static ConsumptionMeasurement Unknown()
    {
        return new ConsumptionMeasurement(null, ConsumptionUnitTypes.UNKNOWN);
    }

    public ConsumptionMeasurement(long? units, ConsumptionUnitTypes unitType)
    {
        this.Units = units;
        this.UnitType = unitType;
    }
}

public static class ConsumptionMeasurementExtensions
{
    public static ConsumptionMeasurement Consolidate(this IEnumerable<ConsumptionMeasurement> measurements)
    {
        var groups = measurements
            .Where(e => e != null)
            .GroupBy(e => new { e.UnitType })
            .ToArray(); // multi-enumeration

        if (groups.Count() > 1)
        {
            throw new NotImplementedException(
                $"{nameof(ConsumptionMeasurementExtensions)}.{nameof(Consolidate)}: more than one group");
        }

        if (groups.Any())
        {
            // Sum over nullable longs skips nulls, so units 3, null and 4 of one type give 7.
            return new ConsumptionMeasurement(groups.Sum(e => e.Sum(f => f.Units)), groups.First().Key.UnitType);
        }

        return null;
    }
}
