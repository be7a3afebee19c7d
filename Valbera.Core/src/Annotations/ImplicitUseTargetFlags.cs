/*
 * Bit flags: Default equals Itself (1), and WithMembers is Itself|Members (3).
 */
using System;

namespace Valbera.Core.Annotations;

[Flags]
public enum ImplicitUseTargetFlags
{
    Default = Itself,
    Itself = 1,
    Members = 2,
    WithMembers = Itself | Members
}
