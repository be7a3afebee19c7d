/*
 * Units a size can be given in; each Description holds the unit's short suffix, such as px or %.
 */
using System.ComponentModel;

namespace Valbera.Integration.Drawing;

public enum SizeUnit
{
    [Description("px")]
    Pixels,

    [Description("%")]
    Percent,

    [Description("pt")]
    Points,

    [Description("pc")]
    Picas,

    [Description("mm")]
    Mm,

    [Description("cm")]
    Cm,

    [Description("in")]
    Inches
}
