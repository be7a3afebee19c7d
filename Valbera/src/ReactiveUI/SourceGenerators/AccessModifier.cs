using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The access modifier.
/// </summary>
internal enum AccessModifier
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

    /// <summary>
    /// init
    /// </summary>
    Init,
}
