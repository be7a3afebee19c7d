/*
 * Abstract base for skills that report URL as their file input type unless a subclass overrides
 * it.
 */
namespace Valbera.Integration;

public abstract class AbstractCloudSkill : AbstractAssemblySkill
{
    public virtual FileInputType GetFileInputType()
    {
        return FileInputType.URL;
    }
}
