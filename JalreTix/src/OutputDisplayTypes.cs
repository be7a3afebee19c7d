/*
 * Two output display choices; with no explicit values, files is zero and label is one.
 */
namespace JalreTix;

public enum OutputDisplayTypes
{
    OutputFiles,
    OutputLabel,
}
