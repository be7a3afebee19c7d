/*
 * Builds the platform service. Create returns a new WindowsPlatformService on every call, whatever
 * the operating system.
 */
using Avalonia;
using Avalonia.Platform;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Platform;
using Valbera.Platform.Windows;

namespace Valbera.Services.Platform
{
    public static class PlatformServiceFactory
    {
        public static IPlatformService Create()
        {
            return new WindowsPlatformService();
        }
    }
}
