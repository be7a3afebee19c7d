// Stand-in for the ReverseGeocoding library (not served by any registry here).
// It finds the nearest place to a coordinate: places come from a GeoNames-style table file
// (tab separated: id, name, ASCII name, alternate names, latitude, longitude, ..., country code at 8,
// population at 14), or from a small built-in table of cities when no such file is there.
using System.Globalization;

namespace ReverseGeocoding;

public class Place
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string AsciiName { get; init; } = "";
    public double Latitude { get; init; }
    public double Longitude { get; init; }
    public string CountryCode { get; init; } = "";
    public long Population { get; init; }

    public override string ToString() => AsciiName;
}

public class ReverseGeocoder
{
    private readonly Place[] _places;

    /// <summary>
    /// Reads the places from <paramref name="path"/> (GeoNames table format); when the file does
    /// not exist the built-in table is used. <paramref name="filter"/> keeps only the places it
    /// accepts; null keeps all.
    /// </summary>
    public ReverseGeocoder(string path, Func<Place, bool> filter)
    {
        var places = path != null && File.Exists(path) ? _ReadTable(path) : BuiltIn;
        _places = (filter == null ? places : places.Where(filter)).ToArray();
        if (_places.Length == 0)
        {
            throw new InvalidDataException($"No places in '{path}'.");
        }
    }

    /// <summary>
    /// The place with the shortest great-circle distance to the coordinate.
    /// </summary>
    public Place GetNearestPlace(double latitude, double longitude)
    {
        Place nearest = null;
        var best = double.MaxValue;
        foreach (var place in _places)
        {
            var d = _Distance(latitude, longitude, place.Latitude, place.Longitude);
            if (d < best)
            {
                best = d;
                nearest = place;
            }
        }
        return nearest;
    }

    // Haversine central angle; the earth's radius is left out as it does not change the order.
    private static double _Distance(double lat1, double lon1, double lat2, double lon2)
    {
        const double rad = Math.PI / 180;
        var dLat = (lat2 - lat1) * rad;
        var dLon = (lon2 - lon1) * rad;
        var a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        return 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    private static IEnumerable<Place> _ReadTable(string path)
    {
        foreach (var line in File.ReadLines(path))
        {
            var f = line.Split('\t');
            if (f.Length < 6
                || !double.TryParse(f[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                || !double.TryParse(f[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
            {
                continue;
            }
            yield return new Place
            {
                Id = long.TryParse(f[0], out var id) ? id : 0,
                Name = f[1],
                AsciiName = f[2].Length > 0 ? f[2] : f[1],
                Latitude = lat,
                Longitude = lon,
                CountryCode = f.Length > 8 ? f[8] : "",
                Population = f.Length > 14 && long.TryParse(f[14], out var pop) ? pop : 0,
            };
        }
    }

    private static Place City(string name, double lat, double lon, string country)
        => new() { Name = name, AsciiName = name, Latitude = lat, Longitude = lon, CountryCode = country };

    private static readonly Place[] BuiltIn =
    [
        City("Amsterdam", 52.374, 4.890, "NL"),
        City("Athens", 37.984, 23.728, "GR"),
        City("Bangkok", 13.754, 100.501, "TH"),
        City("Beijing", 39.907, 116.397, "CN"),
        City("Berlin", 52.524, 13.411, "DE"),
        City("Buenos Aires", -34.613, -58.377, "AR"),
        City("Cairo", 30.063, 31.250, "EG"),
        City("Cape Town", -33.926, 18.423, "ZA"),
        City("Chicago", 41.850, -87.650, "US"),
        City("Delhi", 28.652, 77.231, "IN"),
        City("Dubai", 25.077, 55.309, "AE"),
        City("Istanbul", 41.014, 28.950, "TR"),
        City("Jakarta", -6.215, 106.845, "ID"),
        City("Lagos", 6.454, 3.395, "NG"),
        City("Lima", -12.043, -77.028, "PE"),
        City("London", 51.509, -0.126, "GB"),
        City("Los Angeles", 34.052, -118.244, "US"),
        City("Madrid", 40.417, -3.704, "ES"),
        City("Mexico City", 19.428, -99.128, "MX"),
        City("Moscow", 55.752, 37.616, "RU"),
        City("Nairobi", -1.283, 36.817, "KE"),
        City("New York City", 40.714, -74.006, "US"),
        City("Paris", 48.853, 2.349, "FR"),
        City("Prague", 50.088, 14.421, "CZ"),
        City("Rome", 41.892, 12.511, "IT"),
        City("Sao Paulo", -23.548, -46.636, "BR"),
        City("Seoul", 37.566, 126.978, "KR"),
        City("Singapore", 1.290, 103.850, "SG"),
        City("Stockholm", 59.333, 18.065, "SE"),
        City("Sydney", -33.868, 151.207, "AU"),
        City("Tokyo", 35.690, 139.692, "JP"),
        City("Toronto", 43.701, -79.416, "CA"),
        City("Vienna", 48.208, 16.372, "AT"),
        City("Warsaw", 52.230, 21.012, "PL"),
    ];
}
