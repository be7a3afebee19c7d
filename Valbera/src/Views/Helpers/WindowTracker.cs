/*
 * Restores the main window's saved position and size from settings, with command-line width and
 * height taking precedence over stored ones, and then records later geometry changes. The saved
 * geometry is applied only if it fits the screen that contains its top-left corner, and otherwise
 * the window is centred. A subscription throttles bounds updates, writes them to the settings
 * service, and mirrors them to the splash position file, which is also seeded once on restore when
 * that file is missing.
 */
using System;
using System.IO;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;
using Valbera.Core.Settings;
using Valbera.Splash;
using ReactiveUI;
using Splat;

namespace Valbera.Views.Helpers;

/// <summary>
/// Tracks window position and size changes and restores the window to the last known
/// position and size.
/// </summary>
public class WindowTracker{
	private readonly Window _target;
	private readonly ISettingsService _settingsService;

	public WindowTracker(Window target) : this(target, Locator.Current.GetService<ISettingsService>()){
	}

	private WindowTracker(Window target, ISettingsService settingsService){
		_target = target;
		_settingsService = settingsService;
	}

	public void RestoreWindowPosition(ProgramArgs programArgs){
		var storedLeft = _settingsService.Current.MainWindowLeft;
		var storedTop = _settingsService.Current.MainWindowTop;
		var storedWidth = programArgs.UiWidth ?? _settingsService.Current.MainWindowWidth;
		var storedHeight = programArgs.UiHeight ?? _settingsService.Current.MainWindowHeight;
		
		// If any of the four values is missing, the window keeps its default placement.
		if (storedLeft == null || storedTop == null || storedWidth == null || storedHeight == null)
			return;

		var splashPath = SplashPosition.FilePath;
		// The splash file is seeded only when a path is known and no file exists yet; the values
		// are copied into locals so the background save sees fixed numbers.
		if (splashPath != null && !File.Exists(splashPath)){
			int l = storedLeft.Value, t = storedTop.Value, w = storedWidth.Value, h = storedHeight.Value;
			_ = Task.Run(() => SplashPosition.Save(l, t, w, h));
		}
		
		var target = new PixelPoint(storedLeft.Value, storedTop.Value);
		// If no screen contains the stored corner (for example, a monitor was removed), nothing is
		// changed.
		var currentScreen = _target.Screens.ScreenFromPoint(target);	
		if (currentScreen == null)
            return;
		
		var screenLeft = currentScreen.Bounds.X;
		var screenTop = currentScreen.Bounds.Y;
		var screenWidth = currentScreen.Bounds.Width;
		var screenHeight = currentScreen.Bounds.Height;
		
		var windowInScreenBounds = false;
		// A margin of 22 lets the window overhang each edge slightly: on a screen spanning 0–1920,
		// left -20 with width 1950 gives 1930 - 22 = 1908 ≤ 1920, so it is accepted.
		if (storedLeft.Value + 22 >= screenLeft && 
			storedTop.Value + 22 >= screenTop &&
			storedLeft.Value + storedWidth.Value - 22 <= screenLeft + screenWidth && 
			storedTop.Value + storedHeight.Value - 22 <= screenTop + screenHeight){
			windowInScreenBounds = true;
		}
		if (windowInScreenBounds && storedHeight >= _target.MinHeight && storedWidth >= _target.MinWidth){
			// use stored values to set size and location
			_target.Width = storedWidth.Value;
			_target.Height = storedHeight.Value;
			_target.Position = target;
		}
		else{
			// set to defaults and preset size and location
			_target.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		}
	}
	
	/// <summary>
	/// The caller owns the returned subscription and must dispose it to stop saving. Repeated
	/// identical rects are dropped, and only the last rect after two quiet seconds is saved.
	/// </summary>
	public IDisposable Subscribe(IObservable<Rect> observable){
		var changed = observable
			.SubscribeOn(RxSchedulers.TaskpoolScheduler)
			.DistinctUntilChanged()
			.Throttle(TimeSpan.FromSeconds(2))
			.Do(SaveChanges);
		return changed.Subscribe();
	}

	private void SaveChanges(Rect rect){
		var left = Convert.ToInt32(rect.Left);
		var top = Convert.ToInt32(rect.Top);
		var width = Convert.ToInt32(rect.Width);
		var height = Convert.ToInt32(rect.Height);
			
		// Positions below this threshold are never persisted, so the last real geometry survives.
		if (left < (-31999) || top < (-31999)) // window is minimized
			return;
		
		var clientSettings = _settingsService.Current;
		// Settings and the splash file are written only when at least one value differs from what
		// is stored.
		if (clientSettings.MainWindowWidth != width || clientSettings.MainWindowHeight != height ||
		    clientSettings.MainWindowLeft != left || clientSettings.MainWindowTop != top){
			clientSettings.MainWindowHeight = height;
			clientSettings.MainWindowWidth = width;
			clientSettings.MainWindowTop = top;
			clientSettings.MainWindowLeft = left;
			_settingsService.Save();
			
			SplashPosition.Save(left, top, width, height);
		}
	}
}
