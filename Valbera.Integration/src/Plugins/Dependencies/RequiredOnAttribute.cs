namespace Valbera.Integration.Plugins.Dependencies;

/// <summary>
/// Run only on the specified platforms
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class RequiredOnAttribute : Attribute
{
    public string[] Platforms { get; }
    
    /// <summary>
    /// With no arguments Platforms is an empty array.
    /// </summary>
    public RequiredOnAttribute(params string[] platforms)
    {
        this.Platforms = platforms;
    }
}
