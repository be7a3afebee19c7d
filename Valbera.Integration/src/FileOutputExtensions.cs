/*
 * Finds the root input behind a set of outputs by following the first output's DerivedFrom chain;
 * an empty set throws ArgumentException.
 */
namespace Valbera.Integration;

public static class FileOutputExtensions
{
    public static FileInput GetDerivedFrom(this IEnumerable<FileOutput> outputs)
    {
        var first = outputs.FirstOrDefault();
        if (first is null)
        {
            throw new ArgumentException("Empty DerivedFrom in output.");
        }

        return first.DerivedFrom.GetDerivedFrom();
    }
}
