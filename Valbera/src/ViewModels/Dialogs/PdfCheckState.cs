namespace Valbera.ViewModels.Dialogs;

/// <summary>
/// Whether the recipe picked for a virtual printer takes the PDF the printer produces.
/// </summary>
public enum PdfCheckState
{
    Unknown,
    Checking,
    Accepts,
    Refuses
}
