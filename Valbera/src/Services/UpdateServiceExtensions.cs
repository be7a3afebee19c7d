/*
 * Runs an application update. It downloads the installer while a loading screen shows progress,
 * clears the pending-install flag and flushes settings, then hands the installer to the platform.
 * If the platform reports that the user declined, the flag is set back to true.
 */
using System;
using Valbera.Core;
using Valbera.Integration;
using Valbera.Platform;

namespace Valbera.Services;

public static class UpdateServiceExtensions
{
    /// <summary>
    /// Looks up the latest version first, then delegates to the overload below.
    /// </summary>
    public static async System.Threading.Tasks.Task DownloadAndRunUpdate(this IUpdateService updateService, IPlatformService platformService, IShowLoading screen, string? startupArgs)
    {
        var latestAvailable = await updateService.GetLatestVersion();
        await updateService.DownloadAndRunUpdate(platformService, screen, startupArgs, latestAvailable);
    }

    public static async System.Threading.Tasks.Task DownloadAndRunUpdate(this IUpdateService updateService, IPlatformService platformService, IShowLoading screen, string? startupArgs, VersionData? latestAvailable)
    {
	    var progress = new Progress<int>();
	    // The loading screen is disposed when the method returns, which is after RunUpdate has
	    // returned.
	    using var _ = screen.ShowLoading("Updating Valbera", progress);
	    // latestAvailable is passed on with a null-forgiving operator; nothing here checks it.
	    var installerPath = await updateService.DownloadUpdate(latestAvailable!, progress);
	    
	    // Cleared before the flush, so the saved settings record no pending install.
	    updateService.IsNeedInstallNewVersion = false;

	    // Don't restart without the freshly written value on disk.
	    if (!await System.Threading.Tasks.Task.Run(() => updateService.FlushSettings(TimeSpan.FromSeconds(10))))
	    {
		    // A flush that does not finish within 10 seconds is only reported; the installer still
		    // runs.
		    ErrorReporter.Report(new TimeoutException(
			    "The update flag was not saved within 10 s of starting the installer.")
		    ).Tag("kind", "update").Submit();
	    }
	    
        await platformService.RunUpdate(installerPath, startupArgs);

        if (platformService.UpdateDeclined)
        {
	        // Restored in memory only; this method does not flush it again.
	        updateService.IsNeedInstallNewVersion = true;
        }
    }
}
