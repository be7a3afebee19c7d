using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// Access modifier with a getter but never can have a setter.
/// </summary>
internal enum PropertyAccessModifier
{
    /// <summary>
    /// public.
    /// </summary>
    Public,

    /// <summary>
    /// protected.
    /// </summary>
    Protected,

    /// <summary>
    /// internal.
    /// </summary>
    Internal,

    /// <summary>
    /// private.
    /// </summary>
    Private,

    /// <summary>
    /// internal protected.
    /// </summary>
    InternalProtected,

    /// <summary>
    /// private protected.
    /// </summary>
    PrivateProtected,
}
