using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The inheritance modifier.
/// </summary>
internal enum InheritanceModifier
{
    /// <summary>
    /// None.
    /// </summary>
    None,

    /// <summary>
    /// virtual.
    /// </summary>
    Virtual,

    /// <summary>
    /// override.
    /// </summary>
    Override,

    /// <summary>
    /// new.
    /// </summary>
    New,
}
