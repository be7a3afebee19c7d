/*
 * Extension methods on IMessageBoxService that fill in the owner window and the default title, so
 * callers pass only a message. The owner is the main window of a classic desktop lifetime, or null
 * under any other lifetime. Beyond these thin wrappers, the class builds dedicated dialogs for
 * full disks, file access errors, network retry, the batch plan limit, bug reports and unsupported
 * commands. Depending on the method, the return value reports the button the user chose or whether
 * a dialog was shown at all. Several footer and button actions open the concierge through an
 * IPlatformService resolved from the locator at the moment they run.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Valbera.Core;
using Valbera.Core.Plugins;
using Valbera.Core.Utils;
using Valbera.Platform;
using Valbera.Theme;
using Valbera.Theme.Controls.MessageBox;
using Valbera.Services.Platform;
using Valbera.Integration.Exceptions;
using Valbera.Integration.Utils;
using Valbera.Utils;
using Splat;

namespace Valbera.Services;

public static class MessageBoxServiceExtensions
{
    /// <summary>
    /// Evaluated on every call; it is null when there is no Application, the lifetime is not a
    /// classic desktop one, or no main window has been set yet.
    /// </summary>
    private static Window? MainWindow =>
	    (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public static Task<MessageBoxButton> ShowInfo(this IMessageBoxService service, string message)
		=> service.ShowInfo(MainWindow, Core.Properties.Resources.ApplicationName, message);

    /// <summary>
    /// The caller-info parameters are filled by the compiler with the call site's file, line and
    /// member, so callers normally leave them out.
    /// </summary>
    public static Task<MessageBoxButton> ShowException(this IMessageBoxService service,
	    Exception exception, string? message = null, string? filePath = null,
	    string? callToAction = null,
	    [System.Runtime.CompilerServices.CallerMemberName] string? callerMemberName = null,
	    [System.Runtime.CompilerServices.CallerFilePath] string? callerFilePath = null,
	    [System.Runtime.CompilerServices.CallerLineNumber] int callerLineNumber = 0)
    {
	    // The title is the application name plus a space plus this tag, so outside debug mode it
	    // ends in a trailing space.
	    var debugText = CoreUtils.IsDebugMode() ? "[DEBUG]" : "";
	    // Builds a location such as "/src/Foo.cs:42:Run" from the call site.
	    var source = $"{callerFilePath}:{callerLineNumber}:{callerMemberName}";
	    return service.ShowException(MainWindow, exception, Core.Properties.Resources.ApplicationName + " " + debugText, message, filePath, callToAction, source);
    }

    public static Task<MessageBoxButton> ShowOkCancel(this IMessageBoxService service, string message)
		=> service.ShowOkCancel(MainWindow, Core.Properties.Resources.ApplicationName, message);

    public static Task<MessageBoxButton> ShowQuestion(this IMessageBoxService service, string message)
		=> service.ShowQuestion(MainWindow, Core.Properties.Resources.ApplicationName, message);

    public static Task<MessageBoxButton> ShowWarning(this IMessageBoxService service, string message)
		=> service.ShowWarning(MainWindow, Core.Properties.Resources.ApplicationName, message);

    /// <summary>
    /// Returns false without showing anything when the exception is not a disk-full case, so the
    /// caller can fall back to another handler.
    /// </summary>
    public static async Task<bool> TryShowDiskFull(this IMessageBoxService service, Exception exception)
    {
	    if (!DiskFull.IsDiskFull(exception))
		    return false;
	    
	    // The result of ToException is cast directly, and its ErrorText is the warning shown.
	    var error = (AbstractSkillRunNotOurFaultException) DiskFull.ToException(exception, null)!;
	    await service.ShowWarning(error.ErrorText);
	    return true;
    }

    public static async Task<bool> TryShowFileAccessError(
	    this IMessageBoxService service,
	    Exception exception,
	    string operation,
	    string? path = null
	)
    {
	    // A null description means this exception is not handled here; false is returned and no
	    // dialog appears.
	    var message = FileAccessErrors.Describe(exception, operation, path);
	    if (message == null)
		    return false;

	    await service.ShowWarning(message);
	    return true;
    }

    public static Task<MessageBoxButton> ShowError(this IMessageBoxService service, string message)
		=> service.ShowError(MainWindow, Core.Properties.Resources.ApplicationName, message);

    /// <summary>
    /// A null title falls back to the application name.
    /// </summary>
    public static Task<MessageBoxButton> ShowYesNo(this IMessageBoxService service, string message, string? title = null)
		=> service.ShowYesNo(MainWindow, title ?? Core.Properties.Resources.ApplicationName, message);

    /// <summary>
    /// A null exception produces the message "Unknown error."; the concierge opens only when the
    /// user picks Submit.
    /// </summary>
    public static async Task ShowConciergeOnSkillException(this IMessageBoxService service, Exception? exception, string filePath, Guid sessionId, string command, string? details)
    {
	    var platformService = Locator.Current.GetService<IPlatformService>()!;

	    var message = exception?.Message ?? "Unknown error.";
	    var submitBtn = new MessageBoxButton("Submit for Investigation", true);
	    var vm = new MessageBoxExceptionViewModel(exception, message, details)
	    {
		    Title = "Failed: " + command.Capitalize(),
		    Buttons = MessageBoxButtons.New(submitBtn, MessageBoxButton.Cancel),
		    FilePath = filePath,
		    CallToAction = "Would you like to have one of our team members investigate this file?",
		    Icon = new BugIcon()
	    };
	    
	    // Compares against the same submitBtn instance that was passed in, to tell which button
	    // was chosen.
	    if (await service.Show(MainWindow, vm) == submitBtn)
	    {
		    var unique = sessionId.ToString();
		    // The session id is passed as its string form.
		    platformService.OpenConcierge(PlatformServiceExtensions.ConciergeRequestType.Concierge, command, unique);
	    }
    }

    /// <summary>
    /// Returns true only when the user picks the button for converting the named file alone; "See
    /// Plans" or any other outcome returns false. For a verb of "Convert", the message reads "...to
    /// convert more than one file...".
    /// </summary>
    public static async Task<bool> ShowNotAllowedToConvertMoreThanOne(this IMessageBoxService service, string fileName, string verb)
    {
	    var btnStandard = new MessageBoxButton("See Plans", true);
	    var convertFirstBtn = new MessageBoxButton(verb.Capitalize() + " " + fileName);

	    var vm = new MessageBoxViewModel
	    {
		    Title = Core.Properties.Resources.ApplicationName,
		    Message = "You need to purchase a paid plan to " + verb.ToLower() + " more than one file in a batch.",
		    Buttons = MessageBoxButtons.New(btnStandard, convertFirstBtn),
		    Icon = new ValberaIcon()
	    };
	    
	    var response = await service.Show(MainWindow, vm);
	    return response == convertFirstBtn;
    }
    
    /// <summary>
    /// Returns true only for Retry; Cancel or any other outcome returns false.
    /// </summary>
    public static async Task<bool> ShowNetworkError(this IMessageBoxService service, Exception exception)
    {
	    var retryBtn = new MessageBoxButton("Retry", true);
	    var response = await new MessageBoxBuilder(service, null)
		    .Title("No connection")
		    .Message(NetworkErrors.NetworkMessageForUser(exception))
		    .Icon(new AlertIcon())
		    .AddButton(retryBtn, MessageBoxButton.Cancel)
		    .Show(MainWindow);
	    return response == retryBtn;
    }

    /// <summary>
    /// Routes the error in order: an invalid command first, then the platform notice when some
    /// skill accepts the input, and otherwise a "logged interest" dialog titled by
    /// be.MessageForUser.
    /// </summary>
    public static Task ShowNoAlternatives(this IMessageBoxService service, BlueprintException be, string? command)
    {
	    if (be.Type == BlueprintExceptionType.InvalidCommand)
	    {
		    return service.ShowInvalidCommand(be, command);
	    }

	    if (!be.NoSkillAccepts)
	    {
		    return service.ShowInvalidPlatform(command);
	    }
	    
	    return new MessageBoxBuilder(service, null)
		    .Title(be.MessageForUser(command))
		    .Message("We have logged your interest and will try to implement this as soon as possible.")
		    .Icon(new ValberaIcon())
		    .AddFooterButton(new MessageBoxFooterButton("Would you like to be notified when ready?", _ =>
		    {
			    var platformService = Locator.Current.GetService<IPlatformService>()!;
			    platformService.OpenConcierge(PlatformServiceExtensions.ConciergeRequestType.InvalidPlatform, command);
		    }))
		    .AddButton(MessageBoxButton.Ok)
		    .Show(null);
    }
    
    /// <summary>
    /// The footer action sends the command, or be.RequestedCommand when command is null.
    /// </summary>
    public static Task ShowInvalidCommand(this IMessageBoxService service, BlueprintException be, string? command)
    {
	    return new MessageBoxBuilder(service, null)
		    .Title(be.Message)
		    .Icon(new ValberaIcon())
		    .AddFooterButton(new MessageBoxFooterButton("Would you like to send us the file so we can look at it?", _ =>
		    {
			    var platformService = Locator.Current.GetService<IPlatformService>()!;
			    platformService.OpenConcierge(PlatformServiceExtensions.ConciergeRequestType.Request, command ?? be.RequestedCommand);
		    }))
		    .AddButton(MessageBoxButton.Ok)
		    .Show(null);
    }

    public static Task ShowInvalidPlatform(this IMessageBoxService service, string? command)
    {
	    // Show an error toast informing the user that the conversion mode is not available for the platform
	    return new MessageBoxBuilder(service, null)
		    .Title("This skill is not yet available for your platform")
		    .Message("We have logged your interest and will try to implement this as soon as possible.")
		    .Icon(new ValberaIcon())
		    .AddFooterButton(new MessageBoxFooterButton("Would you like to be notified when ready?", _ =>
		    {
			    // The platform service is looked up only when the footer button is clicked.
			    var platformService = Locator.Current.GetService<IPlatformService>()!;
			    platformService.OpenConcierge(PlatformServiceExtensions.ConciergeRequestType.InvalidPlatform, command);
		    }))
		    .AddButton(MessageBoxButton.Ok)
		    .Show(null);
    }
}
