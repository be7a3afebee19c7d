namespace Valbera.Integration.Drawing;

/// <summary>
/// Behaviour of each mode is set in ResizeInstruction; Fit and Center keep the aspect ratio,
/// Stretch does not.
/// </summary>
public enum ResizeMode
{
    Fit,         // Fit mode
    FitToWidth,  // Fit mode targeting width
    FitToHeight, // Fit mode targeting height
    Stretch,     // Fit mode stretching
    Center       // Fit mode centering
}
