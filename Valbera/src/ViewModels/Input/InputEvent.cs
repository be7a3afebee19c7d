/*
 * Sources of input, each tagged with a lower-case System.ComponentModel Description attribute that
 * callers can read through reflection.
 */
using System.ComponentModel;

namespace Valbera.ViewModels.Input;

public enum InputEvent
{
    [Description("computer")]
    Computer,
    [Description("path")]
    Path,
    [Description("url")]
    Url,
    [Description("contextmenu")]
    ContextMenu,
    [Description("clipboard")]
    Clipboard,
    [Description("other")]
    Other,
    [Description("drop")]
    Drop
}
