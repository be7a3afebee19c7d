using Valbera.Platform;
using Valbera.Platform.Common;
using Valbera.Platform.Windows;

namespace Valbera.Platform.Tests;

public class PlatformServiceTests
{
	// What PlatformServiceFactory.Create gives the CLI and the desktop app.
	private static IPlatformService Create() => new WindowsPlatformService();

	private const Feature All = Feature.Hotkeys | Feature.Shortcuts | Feature.TriggerFolders | Feature.CliAlias | Feature.VirtualPrinters;

	[Fact]
	public void Features_are_offered_on_Windows_only_and_a_mask_needs_every_bit()
	{
		var platform = Create();

		// None passes whatever is offered; no argument at all passes nothing.
		Assert.True(platform.HasFeature(Feature.None));
		Assert.False(platform.HasAnyFeature());
		Assert.True(platform.HasAnyFeature(Feature.Hotkeys, Feature.None));

		if (OperatingSystem.IsWindows())
		{
			Assert.True(platform.HasFeature(All));
			Assert.False(platform.HasFeature(All | (Feature)(1 << 5)));
			Assert.True(platform.HasAnyFeature((Feature)(1 << 5), Feature.VirtualPrinters));
		}
		else
		{
			Assert.Equal(Feature.None, platform.GetFeatures());
			Assert.False(platform.HasFeature(Feature.Hotkeys));
			Assert.False(platform.HasFeature(Feature.Hotkeys | Feature.CliAlias));
			Assert.False(platform.HasAnyFeature(Feature.Shortcuts, Feature.TriggerFolders, Feature.VirtualPrinters));
			// The printers command reads null as "not on this system".
			Assert.Null(platform.GetVirtualPrinterService());
		}
	}

	[Fact]
	public void The_fingerprint_is_the_same_from_two_instances()
	{
		var first = Create().GetFingerPrint();

		Assert.Matches("^[0-9A-F]{64}$", first);
		Assert.Equal(first, Create().GetFingerPrint());
	}

	[Fact]
	public void A_font_is_found_by_family_and_style()
	{
		var fonts = new Dictionary<string, string>
		{
			["Arial (TrueType)"] = "arial.ttf",
			["Arial Narrow (TrueType)"] = "arialn.ttf",
			["arialbd"] = "arialbd.ttf",
			["arialbi"] = "arialbi.ttf",
			["DejaVuSans-ExtraLight"] = "DejaVuSans-ExtraLight.ttf",
			["DejaVuSans"] = "DejaVuSans.ttf",
			["DejaVuSans-BoldOblique"] = "DejaVuSans-BoldOblique.ttf",
		};

		Assert.Equal("arial.ttf", FontResolver.Find(fonts, "Arial", false, false));
		Assert.Equal("arialbd.ttf", FontResolver.Find(fonts, "Arial", true, false));
		Assert.Equal("arialbi.ttf", FontResolver.Find(fonts, "Arial", true, true));
		Assert.Null(FontResolver.Find(fonts, "Arial", false, true));
		Assert.Equal("DejaVuSans.ttf", FontResolver.Find(fonts, "DejaVu Sans", false, false));
		Assert.Equal("DejaVuSans-BoldOblique.ttf", FontResolver.Find(fonts, "DejaVu Sans", true, true));
	}
}
