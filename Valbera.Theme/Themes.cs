namespace Valbera.Theme;

/// <summary>
/// The colour scheme of a part of the screen (a recipe step).
/// </summary>
public enum Themes
{
    Brand,
    Warning,
    Conversion
}
