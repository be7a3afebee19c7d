/*
 * Builds a ParameterModel by passing each key/value pair to Set in sequence order.
 */
using Valbera.Integration;

public static class ParameterModelHelpers
{
    public static ParameterModel ToParameterModel(this IEnumerable<(string, object)> values)
    {
        var parameters = new ParameterModel();
        foreach (var (k, v) in values)
        {
            parameters.Set(k, v);
        }

        return parameters;
    }
}
