using System.Diagnostics.CodeAnalysis;
using Valbera.Core.Recipes;

namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// An input:output file-count rule in which each side is a (min, max) range and a null max means
/// unbounded.
/// </summary>
public class Cardinality
{
    /// <summary>
    /// Parse runs during static initialization, so "1:1" must stay valid under IsValid.
    /// </summary>
    public static readonly Cardinality Default = Parse("1:1");

    /// <summary>
    /// Default
    /// </summary>
    public Cardinality() { }

    /// <summary>
    /// Copy constructor
    /// </summary>
    public Cardinality(Cardinality cardinality) : this(cardinality.From, cardinality.To)
    {
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public Cardinality(Tuple<int?, int?> from, Tuple<int?, int?> to)
    {
        // Tuples are copied so that a copied instance never shares references with its source.
        From = new Tuple<int?, int?>(from.Item1, from.Item2);
        To = new Tuple<int?, int?>(to.Item1, to.Item2);
    }

    /// <summary>
    /// From
    /// </summary>
    public Tuple<int?, int?> From { get; set; }

    /// <summary>
    /// To
    /// </summary>
    public Tuple<int?, int?> To { get; set; }

    /// <summary>
    /// Returns whether or not this is a supported relationship
    /// </summary>
    public bool IsValid => IsOneToOne || IsOneToMany || IsAtLeastXToOne || IsManyToMany;

    /// <summary>
    /// Returns whether or not this is only a 1 to 1 relationship
    /// </summary>
    public bool IsOneToOne => From.Item1 == 1 && From.Item2 == 1 && To.Item1 == 1 && To.Item2 == 1;

    /// <summary>
    /// Returns whether or not this is only a 1 to many relationship
    /// </summary>
    public bool IsOneToMany => From.Item1 == 1 && From.Item2 == 1 && To.Item1 == 1 && To.Item2 == null;

    /// <summary>
    /// Returns whether or not this is a 1 to any relationship
    /// </summary>
    public bool IsOneToAny => From.Item1 == 1 && From.Item2 == 1;

    /// <summary>
    /// Returns whether or not this is a many to many relationship
    /// </summary>
    public bool IsManyToMany => From.Item1 == 1 && From.Item2 == null && To.Item1 == 1 && To.Item2 == null;

    /// <summary>
    /// Returns whether or not this is many to any relationship
    /// </summary>
    public bool IsManyToAny => From.Item1 == 1 && From.Item2 == null;

    /// <summary>
    /// Returns whether or not this is a many to one relationship
    /// </summary>
    public bool IsAtLeastXToOne => From.Item1 is > 0 && From.Item2 == null && To.Item1 == 1 && To.Item2 == 1;

    /// <summary>
    /// Returns whether or not this is a many to one relationship
    /// </summary>
    public bool IsAtLeastTwoToOne => From.Item1 > 1 && From.Item2 == null && To.Item1 == 1 && To.Item2 == 1;

    /// <summary>
    /// Any to many
    /// </summary>
    public bool IsAnyToMany => To.Item1 == 1 && To.Item2 == null;

    /// <summary>
    /// Any to one
    /// </summary>
    public bool IsAnyToOne => To.Item1 == 1 && To.Item2 == 1;

    /// <summary>
    /// Joins two cardinalities.  For example:
    /// A:1 x 1:1 = A:1
    /// A:1 x 1:N = A:N
    /// A:N x 1:1 = A:N
    /// A:1 x 2..N:1 = 2..N:1
    /// A:2 x 1:1 = 2:1
    /// </summary>
    public static Cardinality Join(Cardinality c1, Cardinality c2)
    {
        if (c1.Equals(c2))
            return new Cardinality(c1);
        // Splitting into many files and then merging back yields one output per input.
        if (c1.IsOneToMany && c2.IsAtLeastXToOne)
            return Cardinality.Default;
        if (c1.IsManyToMany && c2.IsAtLeastXToOne) return Parse("N:1");
        if (c1.IsAtLeastTwoToOne && c2.IsAtLeastXToOne) return Parse("2..N:1");

        // Fallback join: each bound takes the larger value, and a null on either side stays null
        // (unbounded). Example: 1:1 and 1:N give 1:N.
        return new Cardinality(MaxRange(c1.From, c2.From), MaxRange(c1.To, c2.To));

        static Tuple<int?, int?> MaxRange(Tuple<int?, int?> x, Tuple<int?, int?> y) => new Tuple<int?, int?>(Max(x.Item1, y.Item1), Max(x.Item2, y.Item2));
        static int? Max(int? z, int? w) { return z != null && w != null ? Math.Max(z.Value, w.Value) : null; }
    }

    public override bool Equals(object? obj)
    {
        return obj is Cardinality cardinality &&
               cardinality.From.Equals(From) &&
               cardinality.To.Equals(To);
    }

    /// <summary>
    /// Falls back to reference hashing, so equal instances can hash differently and are unreliable
    /// as dictionary keys.
    /// </summary>
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Parse from X:Y, for example: 1:1, *:*, 1:N
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    public static Cardinality Parse(string cardinality)
    {
        var c = new Cardinality();
        cardinality = cardinality.ToLower().Trim();
        if (cardinality.IndexOf(":", StringComparison.Ordinal) == -1)
            throw new ArgumentException("Invalid cardinality.");
        // Only the first two segments are read; text after a second ':' is ignored.
        var parts = cardinality.Split(':');
        c.From = _ParseRange(parts[0]);
        c.To = _ParseRange(parts[1]);

        // Only 1:1, 1:N, N:N and X..N:1 with X > 0 are accepted.
        if (!c.IsValid)
            throw new ArgumentException("Invalid cardinality configuration.");
        return c;
    }

    public static Tuple<int?, int?> _ParseRange(string range)
    {
        int? from;
        int? to;

        var index = range.IndexOf("..", StringComparison.Ordinal);
        if (index != -1)
        {
            from = _ParsePart(range.Substring(0, index));
            to = _ParsePart(range.Substring(index + 2));
        }
        else
        {
            // A single token sets both bounds. "3" gives (3,3), and "N" gives (1,null) because a
            // missing min becomes 1.
            from = (to = _ParsePart(range)) ?? 1;
        }

        return new Tuple<int?, int?>(from, to);
    }

    public static int? _ParsePart(string part)
    {
        part = part.ToLower();
        if (part == "*" || part == "n")
            return null;
        if (!int.TryParse(part, out var val))
            throw new ArgumentException("Invalid cardinality.");
        return val;
    }

    public override string ToString()
    {
        return ToString(this.From) + ":" + ToString(this.To);
    }

    private string ToString(Tuple<int?, int?> part)
    {
        if (part.Item1 != null && part.Item2 != null && part.Item1 == part.Item2)
            return part.Item1.ToString()!;
        if (part.Item1 == 1 && part.Item2 == null)
            return "N";
        if (part.Item1 != null && part.Item2 == null)
            return part.Item1.ToString() + "..N";
        // Bounded ranges with different ends, such as 2..5, are printed as "?".
        return "?";
    }
}
