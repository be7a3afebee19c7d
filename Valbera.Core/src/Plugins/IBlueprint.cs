using System.Collections.Generic;
using Valbera.Core.Plugins.Manifests;

namespace Valbera.Core.Plugins;

public enum BlueprintExceptionType
{
    /// <summary>
    /// Raised when GetPlatformAlternatives gives no alternative usable on the current platform.
    /// </summary>
    NoAlternativesForPlatform,
    ServerError,
    InvalidBlueprint,
    InvalidCommand,
    UnknownSkill,
    ServiceUnavailable,
    PluginNotInstalled,
    NotSupported,
    UnsupportedCommand
}

/// <summary>
///     Represents a manifest builder, i.e. logic to create all entry points and implementations for a category of
///     application, such as FFmpeg.
/// </summary>
public interface IBlueprint
{
    /// <summary>
    ///     Invokes building a manifest described by this instance.
    /// </summary>
    BuildManifestDelegate GetManifest { get; set; }

    /// <summary>
    ///     Gets all alternative blueprints, configured platform first
    /// </summary>
    IEnumerable<BlueprintAlternative> GetPlatformAlternatives();
}

/// <summary>
/// Builds the manifest for one skill id, which is what IBlueprint.GetManifest holds.
/// </summary>
public delegate AbstractSkillManifest BuildManifestDelegate(string skillId);
