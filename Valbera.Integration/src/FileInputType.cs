/*
 * Tells whether an input is given as a URL or as a file.
 */
namespace Valbera.Integration
{
    public enum FileInputType
    {
        URL,
        FILE
    }
}
