namespace Valbera.Core.Plugins.Manifests;

/// <summary>
/// A related command a manifest points the user to.
/// </summary>
public class SkillReference
{
    public string Command { get; set; }

    public string Text { get; set; }

    public string ShowIfExpression { get; set; }
}
