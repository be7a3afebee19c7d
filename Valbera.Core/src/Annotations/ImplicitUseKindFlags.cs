using System;

namespace Valbera.Core.Annotations;

[Flags]
public enum ImplicitUseKindFlags
{
    /// <summary>
    /// Default combines Access, Assign and InstantiatedWithFixedConstructorSignature, giving the
    /// value 7.
    /// </summary>
    Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

    /// <summary>Only entity marked with attribute considered used.</summary>
    Access = 1,
    Assign = 2,
    InstantiatedWithFixedConstructorSignature = 4,
    InstantiatedNoFixedConstructorSignature = 8
}
