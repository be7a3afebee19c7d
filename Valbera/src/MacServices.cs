/*
 * Publishes two macOS Services handlers that hand file paths from the pasteboard to managed
 * callbacks. Register builds an NSObject subclass at runtime whose two methods point at managed
 * delegates. It installs an instance as the application's services provider and refreshes the
 * system services list when needed. When a service is invoked, the handler reads file URLs inside
 * an autorelease pool, copies them to managed strings and posts the matching callback to the
 * Avalonia UI thread. The static fields hold the delegates, callbacks and option key for the life
 * of the process.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Avalonia.Threading;

namespace Valbera;

[SupportedOSPlatform("macos")]
internal static class MacServices
{
    private const String ObjC = "/usr/lib/libobjc.A.dylib";
    private const String AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";
    /// <summary>
    /// An Objective-C method implementation: `(id self, SEL _cmd, NSPasteboard *pboard, NSString *userData, NSString **error)`.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ServiceMethod(IntPtr self, IntPtr cmd, IntPtr pasteboard, IntPtr userData, IntPtr error);

    // One static reference per selector keeps the delegate (and its stub) alive for as long
    // as Launch Services can call it.
    private static ServiceMethod? _method;
    private static ServiceMethod? _showMethod;
    /// <summary>
    /// Nonzero once registration has created the provider; Register uses it as its run-once guard.
    /// </summary>
    private static IntPtr _provider;
    private static Action<String[]>? _onFiles, _onShow;
    /// <summary>
    /// The pasteboard reading option that limits results to file URLs; loaded in Register and used
    /// by ReadFilePaths.
    /// </summary>
    private static IntPtr _fileUrlsOnlyKey;

    [DllImport(ObjC)] private static extern IntPtr objc_getClass(String name);

    [DllImport(ObjC)] private static extern IntPtr sel_registerName(String name);

    [DllImport(ObjC)] private static extern IntPtr objc_allocateClassPair(IntPtr superclass, String name, IntPtr extraBytes);

    [DllImport(ObjC)] private static extern void objc_registerClassPair(IntPtr cls);

    [DllImport(ObjC)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern Boolean class_addMethod(IntPtr cls, IntPtr name, IntPtr imp, String types);

    [DllImport(ObjC)] private static extern IntPtr objc_autoreleasePoolPush();

    [DllImport(ObjC)] private static extern void objc_autoreleasePoolPop(IntPtr pool);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")] private static extern IntPtr Send(IntPtr receiver, IntPtr selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr Send(IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendBool(IntPtr receiver, IntPtr selector, [MarshalAs(UnmanagedType.I1)] Boolean arg);

    [DllImport(AppKit)] private static extern void NSUpdateDynamicServices();

    public static void Register(Action<String[]>? onFiles, Action<String[]>? onShow)
    {
        if (_provider != IntPtr.Zero) return;
        try
        {
            // GetExport yields the address of the exported global, not its value, so ReadIntPtr
            // dereferences it to get the NSString pointer itself.
            _fileUrlsOnlyKey = Marshal.ReadIntPtr(NativeLibrary.GetExport(NativeLibrary.Load(AppKit), "NSPasteboardURLReadingFileURLsOnlyKey"));
            _onFiles = onFiles;
            _onShow = onShow;

            // Build a class that answers both selectors (one with files to convert, one
            // to bring Valbera forward).
            _method = ConvertWithValbera;
            _showMethod = ShowWithValbera;
            IntPtr cls = objc_allocateClassPair(objc_getClass("NSObject"), "ValberaServiceProvider", IntPtr.Zero);
            if (cls == IntPtr.Zero)
            {
                // The class already exists; reuse it.
                cls = objc_getClass("ValberaServiceProvider");
            }
            else
            {
                // The type encoding reads as void return, id self, SEL, two id arguments and a
                // pointer to id, matching ServiceMethod; the function pointer stays valid because
                // its delegate is held in a static field.
                class_addMethod(cls, sel_registerName("convertWithValbera:userData:error:"), Marshal.GetFunctionPointerForDelegate(_method), "v@:@@^@");
                class_addMethod(cls, sel_registerName("showWithValbera:userData:error:"), Marshal.GetFunctionPointerForDelegate(_showMethod), "v@:@@^@");
                objc_registerClassPair(cls);
            }

            IntPtr provider = Send(Send(cls, Sel("alloc")), Sel("init"));
            _provider = provider;
            // Makes the new instance the target of Services requests sent to this application.
            Send(Send(objc_getClass("NSApplication"), Sel("sharedApplication")), Sel("setServicesProvider:"), provider);

            // Refresh the services only after this process provides them.
            UpdateServicesOnce();
        }
        catch (Exception ex)
        {
            // If the failure happens before _provider is set, a later Register call tries again.
            Splat.LogHost.Default.Error(ex, "Registering the Convert with Valbera service failed", nameof(Register));
        }
    }

    private static void ConvertWithValbera(IntPtr self, IntPtr cmd, IntPtr pasteboard, IntPtr userData, IntPtr error) => Deliver(pasteboard, _onFiles);

    private static void ShowWithValbera(IntPtr self, IntPtr cmd, IntPtr pasteboard, IntPtr userData, IntPtr error) => Deliver(pasteboard, _onShow);

    private static void Deliver(IntPtr pasteboard, Action<String[]>? onFiles)
    {
        // Read the pasteboard before leaving the service call; autoreleased
        // objects won't outlive the handler.
        try
        {
            String[] files = ReadFilePaths(pasteboard);
            // An empty result, including one from a null pasteboard, ends the request without
            // calling back.
            if (files.Length == 0) return;
            if (onFiles != null)
            {
                // The callback runs later on the UI thread, so the paths are already copied into a
                // managed array at this point.
                Dispatcher.UIThread.Post(()
                    => onFiles(files));
            }
        }
        catch (Exception ex)
        {
            Splat.LogHost.Default.Error(ex, "Valbera service request failed", nameof(Deliver));
        }
    }

    private static String[] ReadFilePaths(IntPtr pasteboard)
    {
        if (pasteboard == IntPtr.Zero) return Array.Empty<String>();
        IntPtr pool = objc_autoreleasePoolPush();
        try
        {
            // Builds the read request: an array holding only the NSURL class, and options mapping
            // the file-URLs-only key to YES.
            IntPtr classes = Send(objc_getClass("NSArray"), Sel("arrayWithObject:"), objc_getClass("NSURL"));
            IntPtr yes = SendBool(objc_getClass("NSNumber"), Sel("numberWithBool:"), true);
            IntPtr options = Send(objc_getClass("NSDictionary"), Sel("dictionaryWithObject:forKey:"), yes, _fileUrlsOnlyKey);
            IntPtr urls = Send(pasteboard, Sel("readObjectsForClasses:options:"), classes, options);
            if (urls == IntPtr.Zero) return Array.Empty<String>();
            // count returns an unsigned integer in the pointer-sized return register, so it is
            // reinterpreted as long; the index below is passed back the same way.
            long count = (long)Send(urls, Sel("count"));
            var paths = new List<String>((Int32)count);
            for (long i = 0; i < count; i++)
            {
                IntPtr url = Send(urls, Sel("objectAtIndex:"), (IntPtr)i);
                IntPtr path = Send(url, Sel("path")); // NSString; UTF8String is only valid inside the pool
                if (path != IntPtr.Zero)
                {
                    // PtrToStringUTF8 copies the C string into a managed string before the pool is
                    // popped; null or empty results are skipped.
                    String? p = Marshal.PtrToStringUTF8(Send(path, Sel("UTF8String")));
                    if (!String.IsNullOrEmpty(p)) paths.Add(p);
                }
            }
            return paths.ToArray();
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// Launch Services caches the services menu, so it is refreshed only the first time or when
    /// the app path/version changes.
    /// </summary>
    private static void UpdateServicesOnce()
    {
        String marker = System.IO.Path.Combine(Valbera.Core.CoreUtils.GetUserAppDataPath(), "services-registered");
        // The key joins version and executable path, for example "1.2 /opt/app/valbera"; a change
        // in either makes the stored text differ and triggers one more refresh.
        String key = $"{Valbera.Core.CoreUtils.GetApplicationVersion()} {Environment.ProcessPath}";
        if (System.IO.File.Exists(marker) && System.IO.File.ReadAllText(marker) == key) return;
        NSUpdateDynamicServices();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(marker)!);
        // Written only after NSUpdateDynamicServices returns; IO errors here propagate to
        // Register's catch, after the provider is already installed.
        System.IO.File.WriteAllText(marker, key);
    }

    private static IntPtr Sel(String name) => sel_registerName(name);
}
