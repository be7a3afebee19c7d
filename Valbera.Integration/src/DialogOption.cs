namespace Valbera.Integration;

/// <summary>
/// Represents the possible options that the user can get in a dialog
/// </summary>
public enum DialogOption
{
    /******
    DO NOT CHANGE ORDER
    *****/
    Yes,
    /// <summary>
    /// Members are ordered Yes, No, Cancel; the values are relied upon, so new members belong at
    /// the end.
    /// </summary>
    No,
    Cancel,
    Modify,
    Abort,
    Replace,
    None,
    Continue,
}
