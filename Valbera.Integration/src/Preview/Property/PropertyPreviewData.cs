/*
 * A single label and value pair used as preview data.
 */
namespace Valbera.Integration.Preview.Property;

public class PropertyPreviewData
{
    public string Label { get; set; }
    public string Value { get; set; }
}
