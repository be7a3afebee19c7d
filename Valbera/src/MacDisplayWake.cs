/*
 * Makes sure macOS has an active display before startup continues, and does nothing on other
 * systems. A display counts as active when a CoreVideo display link can be created for the active
 * displays. If none is active, it declares local user activity through IOKit power management,
 * which can wake the display, and polls the test until it passes or the timeout runs out. Any
 * exception is swallowed, so the caller never fails here.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace Valbera;

internal static class MacDisplayWake
{
    private const String CoreVideo = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";
    private const String IOKit = "/System/Library/Frameworks/IOKit.framework/IOKit";
    private const String CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const UInt32 kCFStringEncodingUTF8 = 0x08000100;
    private const Int32 kIOPMUserActiveLocal = 0;

    [DllImport(CoreVideo, EntryPoint = "CVDisplayLinkCreateWithActiveCGDisplays")]
    private static extern Int32 CVDisplayLinkCreateWithActiveCGDisplays(out IntPtr displayLink);

    [DllImport(CoreVideo, EntryPoint = "CVDisplayLinkRelease")]
    private static extern void CVDisplayLinkRelease(IntPtr displayLink);

    [DllImport(IOKit, EntryPoint = "IOPMAssertionDeclareUserActivity")]
    private static extern Int32 IOPMAssertionDeclareUserActivity(IntPtr assertionName, Int32 userType, out UInt32 assertionId);

    [DllImport(IOKit, EntryPoint = "IOPMAssertionRelease")]
    private static extern Int32 IOPMAssertionRelease(UInt32 assertionId);

    [DllImport(CoreFoundation, EntryPoint = "CFStringCreateWithCString")]
    private static extern IntPtr CFStringCreateWithCString(IntPtr allocator, String value, UInt32 encoding);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static extern void CFRelease(IntPtr value);

    public static void EnsureActiveDisplay(TimeSpan? timeout = null)
    {
        if (!OperatingSystem.IsMacOS()) return;

        try
        {
            // A display link that can be created means a display is already active, so no activity
            // assertion is declared.
            if (CanCreateDisplayLink()) return;

            IntPtr assertionName = CFStringCreateWithCString(IntPtr.Zero, "Valbera is starting", kCFStringEncodingUTF8);
            UInt32 assertionId = 0;
            try
            {
                // The return code is ignored; if the call fails, assertionId stays 0 and the
                // finally block releases no assertion.
                IOPMAssertionDeclareUserActivity(assertionName, kIOPMUserActiveLocal, out assertionId);

                var sw = Stopwatch.StartNew();
                // Polls every 250 ms, so the default 10 seconds gives about 40 tries; returning
                // from inside the loop still runs the finally block.
                while (sw.Elapsed < (timeout ?? TimeSpan.FromSeconds(10)))
                {
                    Thread.Sleep(250);
                    if (CanCreateDisplayLink()) return;
                }
            }
            finally
            {
                // Runs on success, timeout and exception alike, so neither the assertion nor its
                // name string outlives this call.
                if (assertionId != 0) IOPMAssertionRelease(assertionId);
                if (assertionName != IntPtr.Zero) CFRelease(assertionName);
            }
        }
        catch (Exception)
        {
            // Best effort only.
        }
    }

    private static Boolean CanCreateDisplayLink()
    {
        IntPtr displayLink;
        Int32 result = CVDisplayLinkCreateWithActiveCGDisplays(out displayLink);
        // A nonzero result or a null link means no usable active display, so there is no link to
        // release.
        if (result != 0 || displayLink == IntPtr.Zero) return false;

        CVDisplayLinkRelease(displayLink);
        return true;
    }
}
