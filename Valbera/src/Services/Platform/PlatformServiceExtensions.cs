using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Valbera.Core;
using Valbera.Core.Activations;
using Valbera.Platform;
using Valbera.Platform.Windows;
using Valbera.Theme.Utils;

namespace Valbera.Services.Platform
{
    public class FileDialogFilter
    {
        public string Name { get; set; }
        public List<string> Extensions { get; set; } = new List<string>();

        internal FilePickerFileType ToFileType()
            => new FilePickerFileType(Name)
            {
                Patterns = Extensions.Select(ToPattern).Distinct().ToList(),
            };

        /// <summary>
        /// Turns an extension into a picker pattern: an empty or wildcard entry becomes "*",
        /// a pattern already starting with "*." is kept, anything else becomes "*.extension".
        /// </summary>
        internal static string ToPattern(string extension)
        {
            var value = (extension ?? "").Trim();
            // Examples: "" or "*.*" gives "*", "*.txt" stays, ".txt" and "txt" give "*.txt".
            return value is "" or "*" or "*.*" ? "*"
                : value.StartsWith("*.") ? value
                : "*." + value.TrimStart('.');
        }
    }

    /// <summary>
    /// A COM or Win32 failure of a file dialog, described so the caller can explain it and fall
    /// back, rather than shutting down with an unhandled exception.
    /// </summary>
    public sealed class FileDialogFailure
    {
        FileDialogFailure(ExternalException exception, int hResult, string step)
        {
            Exception = exception;
            HResult = hResult;
            Step = step;
        }

        public ExternalException Exception { get; }
        public int HResult { get; }
        public string Step { get; }

        public string HResultText => $"0x{HResult:X8}";

        /// <summary>
        /// Describes a <see cref="COMException"/> or <see cref="Win32Exception"/>. When it wraps
        /// another external exception, that one's error code and message are used; otherwise its
        /// own error code, with the step "Show" for a Win32 failure.
        /// <see cref="Step"/> is only for tagging the report; the text shown to the user never
        /// guesses between those cases.
        /// </summary>
        public static bool TryDescribe(Exception exception, out FileDialogFailure failure)
        {
            failure = null;
            // Any other exception is left to propagate, since the filter in ShowAsync rejects it.
            if (!(exception is COMException or Win32Exception))
                return false;

            var dialog = (ExternalException)exception;
            // The inner exception's message is what ends up as Step.
            if (dialog.InnerException is ExternalException inner)
                failure = new FileDialogFailure(dialog, inner.ErrorCode, inner.Message);
            else
                failure = new FileDialogFailure(dialog, dialog.ErrorCode, dialog is Win32Exception ? "Show" : null);

            return true;
        }

        /// <summary>
        /// Neutral on purpose: "nothing is selected" and "the selected item could not be made a
        /// folder" are the same situation to the user — choose again — so the text covers both
        /// instead of guessing which happened.
        /// </summary>
        public string Message(bool offerPathInput)
        {
            var text = "Windows couldn't open the file picker, or the selected location isn't a regular folder " +
                       $"(error {HResultText})." + Environment.NewLine + Environment.NewLine;

            return offerPathInput
                ? text + "Try choosing files from a local folder, or drag and drop them into Valbera. Would you like to type the path to the files instead?"
                : text + "Try choosing the file from a local folder.";
        }
    }

    /// <summary>
    /// Runs a file dialog so that the COM and Win32 failures it can hit are reported and handed
    /// to the caller as <see cref="FileDialogFailure"/> instead of ending the process.
    /// </summary>
    public static class FileDialogs
    {
        public static async Task<T> ShowAsync<T>(Func<Task<T>> show, Func<FileDialogFailure, Task> onFailure)
        {
            try
            {
                return await show();
            }
            catch (Exception exception) when (FileDialogFailure.TryDescribe(exception, out var failure))
            {
                ErrorReporter.Report(exception)
                    .Tag("kind", "file-dialog")
                    .Tag("hresult", failure.HResultText)
                    .Tag("step", failure.Step ?? "unknown")
                    .Fingerprint(new[] { "file-dialog", failure.Step ?? "unknown", failure.HResultText })
                    .Submit();

                if (onFailure != null)
                    await onFailure(failure);

                // On failure the caller gets default, which is null for the path results used
                // here.
                return default;
            }
        }
    }

    /// <summary>
    /// Helper extensions that expose commonly used platform services as extension methods
    /// on <see cref="IPlatformService"/>. Centralizing these here keeps the concierge and
    /// other feature surfaces consistent in how they open external link-outs.
    /// </summary>
    public static class PlatformServiceExtensions
    {
        public enum ConciergeRequestType
        {
            Concierge,
            Request,
            Rating,
            FeedbackOnExit,
            InvalidPlatform
        }

        /// <summary>
        /// Opens the Concierge window URL for a given skill command, tagging it with the current
        /// platform and activation email so the link-out lands in the customer's session.
        /// </summary>
        public static void OpenConcierge(this IPlatformService platformService, ConciergeRequestType requestType, string command = "", string sessionId = "")
        {
            var activationService = Splat.Locator.Current.GetService<IActivationService>();
            var email = "";
            var activation = activationService.Current;

            if (activation != null && !activation.IsAnonymous)
            {
                email = activation.Email;
            }

            // Addresses of this domain are not passed on to the page.
            if (email.EndsWith("valbera.example"))
                email = "";

            var url = requestType switch
            {
                ConciergeRequestType.Request => "suggest-a-skill",
                ConciergeRequestType.Rating => "tell-us-more",
                _ => "concierge"
            };

            // The session id is placed in the URL without encoding.
            var href = $"https://valbera.example/{url}?skill={WebUtility.UrlEncode(command)}&email={WebUtility.UrlEncode(email)}&platform={CoreUtils.GetPlatform()}&sessionId={sessionId}&type={requestType}";
            platformService.OpenWebpage(href);
        }

        /// <summary>
        /// Opens the referral page for the current activation's referral key; does nothing when
        /// there is no activation or it has no referral key.
        /// </summary>
        public static void OpenTellAFriend(this IPlatformService platformService)
        {
            var activationService = Splat.Locator.Current.GetService<IActivationService>();
            var referral = activationService.Current?.ReferralKey;
            // The null test is already covered by IsNullOrEmpty.
            if (referral != null && !string.IsNullOrEmpty(referral))
            {
                try
                {
                    var url = $"https://valbera.example/referrals?referralKey={referral}";
                    platformService.OpenWebpage(url);
                }
                catch
                {
                    // Swallow — tell-a-friend isn't worth crashing the host window over.
                }
            }
        }

        /// <summary>
        /// Opens the supplied URL with an <c>email</c> query parameter appended (URL-encoded), so
        /// downstream link-outs (feedback, purchase) land in the customer's session without
        /// re-asking them to sign in. If <paramref name="email"/> is null the call falls back to
        /// the currently active activation's email; an anonymous (unactivated) session opens the
        /// URL without it.
        /// </summary>
        public static void OpenWebpageWithEmail(this IPlatformService platformService, string url, string email)
        {
            var activationService = Splat.Locator.Current.GetService<IActivationService>();

            // An explicit email, even an empty one, is used as given; without an activation no
            // email is added.
            if (email == null && !(activationService.Current?.IsAnonymous ?? true))
            {
                email = activationService.Current?.Email;
            }

            if (email != null)
            {
                // This assumes the URL has no query string yet, since it always appends with "?".
                url += "?email=" + WebUtility.UrlEncode(email);
            }

            platformService.OpenWebpage(url);
        }

        public static void OpenPurchase(this IPlatformService platformService, string email = null)
        {
            OpenWebpageWithEmail(platformService, Valbera.Core.Properties.Resources.PurchaseUrl, email);
        }

        public static void OpenFeedback(this IPlatformService platformService, string email = null)
        {
            OpenWebpageWithEmail(platformService, Valbera.Core.Properties.Resources.FeedbackUrl, email);
        }

        public static void OpenFeedbackForSession(this IPlatformService platformService, Guid sessionId)
        {
            platformService.OpenWebpage(string.Format(Valbera.Core.Properties.Resources.FeedbackForSessionUrl, CoreUtils.GetPlatform(), sessionId.ToString()));
        }

        public static void OpenSuggestMissingSkill(this IPlatformService platformService)
        {
            platformService.OpenWebpage(Valbera.Core.Properties.Resources.SuggestNewSkillUrl);
        }

        /// <summary>
        /// Opens the native file open dialog using Avalonia's StorageProvider and returns the local
        /// paths chosen, or null when there are none.
        ///
        /// A failure of the dialog is reported with its HRESULT and explained to the user; the
        /// optional <paramref name="typePathInstead"/> lets the user type a path instead.
        /// </summary>
        public static Task<string[]> ShowOpenFileDialogAsync(this IPlatformService platformService, string directory, IEnumerable<FileDialogFilter> filters = null, bool allowMultiple = true, Func<Task> typePathInstead = null)
            => FileDialogs.ShowAsync(
                async () =>
                {
                    var storage = AvaloniaUtils.GetWindow().StorageProvider;

                    var options = new FilePickerOpenOptions
                    {
                        AllowMultiple = allowMultiple,
                        SuggestedStartLocation = await StartFolderAsync(storage, directory),
                        FileTypeFilter = filters?.Select(f => f.ToFileType()).ToList(),
                    };

                    return LocalPaths(await storage.OpenFilePickerAsync(options));
                },
                failure => ExplainFileDialogFailure(failure, typePathInstead));

        /// <summary>
        /// Opens the file save dialog using Avalonia's StorageProvider and returns the local path
        /// chosen, or null when it is cancelled.
        /// </summary>
        public static Task<string> ShowSaveFileDialogAsync(this IPlatformService platformService, string directory, string defaultFileName, IEnumerable<FileDialogFilter> filters = null)
            => FileDialogs.ShowAsync(
                async () =>
                {
                    var storage = AvaloniaUtils.GetWindow().StorageProvider;

                    var options = new FilePickerSaveOptions
                    {
                        SuggestedStartLocation = await StartFolderAsync(storage, directory),
                        SuggestedFileName = defaultFileName,
                        FileTypeChoices = filters?.Select(f => f.ToFileType()).ToList(),
                    };

                    var file = await storage.SaveFilePickerAsync(options);
                    return file?.TryGetLocalPath();
                },
                failure => ExplainFileDialogFailure(failure, null));

        static async Task<IStorageFolder> StartFolderAsync(IStorageProvider storage, string directory)
        {
            // A missing or nonexistent folder gives no start location, and the picker opens where
            // the platform chooses.
            if (string.IsNullOrWhiteSpace(directory) || !System.IO.Directory.Exists(directory))
                return null;

            try
            {
                // A start folder that cannot be resolved is ignored rather than failing the
                // dialog.
                return await storage.TryGetFolderFromPathAsync(new Uri(System.IO.Path.GetFullPath(directory)));
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the items that have a local path and drops the rest; null when none is left.
        /// </summary>
        static string[] LocalPaths(IEnumerable<IStorageItem> items)
        {
            // Items without a local path, such as some virtual or remote locations, are dropped.
            var paths = (items ?? Enumerable.Empty<IStorageItem>()).Select(i => i.TryGetLocalPath()).Where(p => !string.IsNullOrEmpty(p)).ToArray();
            return paths.Length == 0 ? null : paths;
        }

        static async Task ExplainFileDialogFailure(FileDialogFailure failure, Func<Task> typePathInstead)
        {
            var message = Splat.Locator.Current.GetService<Theme.Controls.MessageBox.IMessageBoxService>();
            // Without a message box service the failure has only been reported, and the user sees
            // nothing.
            if (message is null)
                return;

            if (typePathInstead is null)
            {
                await message.ShowWarning(failure.Message(offerPathInput: false));
                return;
            }

            // The typed-path option is offered only when the user answers Yes.
            if (await message.ShowYesNo(failure.Message(offerPathInput: true)) == Theme.Controls.MessageBox.MessageBoxButton.Yes)
                await typePathInstead();
        }

        /// <summary>
        /// Opens the native folder picker of the Windows platform service on Windows, owned by the
        /// main window; elsewhere Avalonia's folder picker.
        /// </summary>
        public static Task<string> ShowOpenFolderDialogAsync(this IPlatformService platformService, string directory)
        {
            if (platformService is WindowsPlatformService winService && OperatingSystem.IsWindows())
            {
                var window = AvaloniaUtils.GetWindow();
                return FileDialogs.ShowAsync(
                    () => winService.ShowOpenFolderDialogAsync(GetWindowHandle(winService, window), directory),
                    failure => ExplainFileDialogFailure(failure, null));
            }

            return OpenFolderPickerAsync(directory);
        }

        /// <summary>
        /// Opens the folder picker using Avalonia's StorageProvider and returns the first local
        /// path chosen, or null.
        /// </summary>
        static async Task<string> OpenFolderPickerAsync(string directory)
        {
            var storage = AvaloniaUtils.GetWindow().StorageProvider;

            var options = new FolderPickerOpenOptions
            {
                SuggestedStartLocation = await StartFolderAsync(storage, directory),
            };

            return LocalPaths(await storage.OpenFolderPickerAsync(options))?.FirstOrDefault();
        }

        /// <summary>
        /// Obtains the native window handle (HWND on Windows) for a visual element; used to pass
        /// to platform file dialog providers that require it.
        /// </summary>
        public static IntPtr? GetWindowHandle(this IPlatformService platformService, Visual visual)
        {
            var topLevel = TopLevel.GetTopLevel(visual);
            if (topLevel == null) return null;

            var platformHandle = topLevel.TryGetPlatformHandle();
            return platformHandle?.Handle;
        }
    }
}
