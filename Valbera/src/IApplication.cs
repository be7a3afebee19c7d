
/*
 * Contract for an application object that can be asked to shut down.
 */
namespace Valbera
{
    public interface IApplication
    {
        void Shutdown();
    }
}
