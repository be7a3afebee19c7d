namespace Valbera.Integration.OutputFileTypes.Csv;

/// <summary>
/// A row of a CSV output. Core names its quote mode; no caller uses a member of either yet.
/// </summary>
public class Row
{
    public enum QuoteModeEnum
    {
    }
}
