/*
 * Returns a new Windows platform service on each call, with nothing cached.
 */
using Valbera.Platform;
using Valbera.Platform.Windows;

namespace Valbera.CLI;

public static class PlatformServiceFactory
{
    public static IPlatformService Create() => new WindowsPlatformService();
}
