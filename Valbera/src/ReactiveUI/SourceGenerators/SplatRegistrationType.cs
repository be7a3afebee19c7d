using System;
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.Text;

namespace ReactiveUI.SourceGenerators;

/// <summary>
/// The splat registration type.
/// </summary>
internal enum SplatRegistrationType
{
    /// <summary>
    /// None.
    /// </summary>
    None,

    /// <summary>
    /// Lazy Singleton.
    /// </summary>
    LazySingleton,

    /// <summary>
    /// Constant.
    /// </summary>
    Constant,

    /// <summary>
    /// Per request.
    /// </summary>
    PerRequest,
}
