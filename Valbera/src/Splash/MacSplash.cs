/*
 * Shows a native macOS startup splash by calling the Objective-C runtime, AppKit, Core Animation
 * and Core Graphics directly through P/Invoke. Show sizes a SplashArt card to the main screen's
 * scale, centres a transparent click-through window on the visible frame, and installs a
 * prerendered card image with three animated loader shapes above it. Show also schedules the
 * window's own close after StartupSplash.MaxShown. Close cancels that timer, fades the window and
 * closes it shortly after, unless the timer is already close to firing. The _window handle and the
 * _shown stopwatch link Show to Close, so Close has an effect only after a successful Show.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

using Valbera.Theme.Controls;

namespace Valbera.Splash;

/// <summary>
/// Native macOS splash: a borderless, shadow-less floating window filled with the card image computed by
/// <see cref="SplashArt"/>, with the loading shapes animated by Core Animation on top, closed by a self-scheduled close
/// once the maximum display time has passed.
/// </summary>
[SupportedOSPlatform("macos")]
internal sealed class MacSplash : ISplashWindow
{
    /// <summary>
    /// Number of intervals in the loader animation: AddAnimation builds 41 key times from 0 to 1 in
    /// steps of 1/40, with one timing function per interval.
    /// </summary>
    private const int Keyframes = 40;

    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";
    private const string QuartzCore = "/System/Library/Frameworks/QuartzCore.framework/QuartzCore";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Combined with the 32-bit little-endian byte order, this describes pixels stored as B, G, R,
    /// A bytes with colour already premultiplied by alpha.
    /// </summary>
    private const uint KCGImageAlphaPremultipliedFirst = 2u;
    private const uint KCGBitmapByteOrder32Little = 8192u;

    /// <summary>
    /// Version text handed to SplashArt for drawing on the card.
    /// </summary>
    private readonly string _version;
    /// <summary>
    /// Started only once the window is on screen, so Close measures elapsed time against the
    /// self-scheduled close.
    /// </summary>
    private readonly Stopwatch _shown = new();
    /// <summary>
    /// Handle of the visible splash window, or zero before Show succeeds and after Close.
    /// </summary>
    private nint _window;

    public MacSplash(string version) => _version = version;

    public void Show()
    {
        // Loading the frameworks registers their Objective-C classes, so objc_getClass can find
        // NSWindow, CALayer and the others.
        NativeLibrary.Load(AppKit);
        NativeLibrary.Load(QuartzCore);
        // Convenience constructors such as layer, array and clearColor return autoreleased
        // objects, which are kept until the pool is popped in the finally block.
        var pool = objc_autoreleasePoolPush();
        try
        {
            // Creates the shared NSApplication before any window is made; the return value is not
            // needed.
            Send(Class("NSApplication"), Sel("sharedApplication"));
            var screen = Send(Class("NSScreen"), Sel("mainScreen"));
            // With no main screen, no window is created and _window stays zero, so a later Close
            // does nothing.
            if (screen == 0)
                return;
            var frame = GetRect(screen, Sel("visibleFrame"));
            var scale = SendDouble(screen, Sel("backingScaleFactor"));
            // Falls back to 1 so the pixel-to-point divisions below never divide by zero or flip
            // sign.
            if (scale <= 0)
                scale = 1;
            var art = new SplashArt((float)scale, _version, true);
            // SplashArt sizes are in device pixels, and AppKit expects points: an 800-pixel-wide
            // card at scale 2 becomes a 400-point window.
            var width = art.Width / scale;
            var height = art.Height / scale;
            // Bottom-left origin in NSScreen coordinates; the card is centered on the work area.
            var bounds = new CGRect(Math.Round(frame.X + (frame.Width - width) / 2), Math.Round(frame.Y + (frame.Height - height) / 2), width, height);

            // Style mask 0 is borderless and backing 2 is buffered; the window is created directly
            // at its final centred position.
            var window = SendRect4(Send(Class("NSWindow"), Sel("alloc")), Sel("initWithContentRect:styleMask:backing:defer:"), bounds, 0u, 2, false);
            SendBool(window, Sel("setOpaque:"), false);
            Send(window, Sel("setBackgroundColor:"), Send(Class("NSColor"), Sel("clearColor")));
            SendBool(window, Sel("setHasShadow:"), false);
            // NSFloatingWindowLevel: the splash stays above the app's windows.
            Send(window, Sel("setLevel:"), 3);
            SendBool(window, Sel("setIgnoresMouseEvents:"), true);

            // A layer tree of the card image layer, with the animated loader shapes added as siblings above it.
            var root = Send(Class("CALayer"), Sel("layer"));
            var content = Send(window, Sel("contentView"));
            // Assigning the layer before enabling wantsLayer makes the content view host this
            // layer tree instead of creating its own backing layer.
            Send(content, Sel("setLayer:"), root);
            SendBool(content, Sel("setWantsLayer:"), true);
            var loader = Send(Class("CALayer"), Sel("layer"));
            SendRect(loader, Sel("setFrame:"), new CGRect(0, 0, width, height));
            // Returned with one reference owned by this method, which the next lines hand to the
            // layer and then release.
            var image = CardImage(art);
            Send(loader, Sel("setContents:"), image);
            CGImageRelease(image); // the layer retains it
            // Without this, the pixel-sized image would be drawn as if it had a scale of 1 and
            // look blurry on Retina screens.
            SendDouble(loader, Sel("setContentsScale:"), scale);
            Send(root, Sel("addSublayer:"), loader);
            AddAnimation(root, art, scale, height);
            // orderFrontRegardless, not makeKeyAndOrderFront: showing the splash must never activate the app or become key.
            Send(window, Sel("orderFrontRegardless"));
            // Commits the pending layer changes immediately, so the first frame shows without
            // waiting for the run loop.
            Send(Class("CATransaction"), Sel("flush"));
            _window = window;
            _shown.Start();
            StartupTrace.Mark("splash visible");
            // Schedules close on the current run loop after MaxShown seconds, so the splash
            // disappears even if Close is never called; it fires only while that run loop runs.
            SendSelectorAfterDelay(window, Sel("performSelector:withObject:afterDelay:"), Sel("close"), 0, StartupSplash.MaxShown.TotalSeconds);
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    public void Close()
    {
        // _window is cleared before any other check, so a second Close call returns at once.
        var window = _window;
        _window = 0;
        if (window == 0)
            return;
        // Close to the self-scheduled close the window goes away on its own.
        if (_shown.Elapsed >= StartupSplash.MaxShown - TimeSpan.FromSeconds(1))
            return;
        var pool = objc_autoreleasePoolPush();
        try
        {
            // Removes the pending self-scheduled close, so only the delayed close below remains.
            Send(Class("NSObject"), Sel("cancelPreviousPerformRequestsWithTarget:"), window);
            var animationContext = Class("NSAnimationContext");
            Send(animationContext, Sel("beginGrouping"));
            SendDouble(Send(animationContext, Sel("currentContext")), Sel("setDuration:"), 0.15);
            // The animator proxy fades the alpha to zero over the 0.15 s set on the current
            // grouping.
            SendDouble(Send(window, Sel("animator")), Sel("setAlphaValue:"), 0);
            Send(animationContext, Sel("endGrouping"));
            // The 0.2 s delay lets the 0.15 s fade finish before the window is closed.
            SendSelectorAfterDelay(window, Sel("performSelector:withObject:afterDelay:"), Sel("close"), 0, 0.2);
            StartupTrace.Mark("splash closed");
        }
        finally
        {
            objc_autoreleasePoolPop(pool);
        }
    }

    /// <summary>
    /// Turns the card's premultiplied BGRA pixels into a CGImage whose reference the caller owns;
    /// every other intermediate object is released here.
    /// </summary>
    private static nint CardImage(SplashArt art)
    {
        var bytes = art.Card.ToArray();
        // CFDataCreate copies the bytes, so the managed array is not needed after this call.
        var data = CFDataCreate(0, bytes, bytes.Length);
        var provider = CGDataProviderCreateWithCFData(data);
        var space = CGColorSpaceCreateDeviceRGB();
        // Rows are art.Stride bytes apart, which can exceed Width × 4 if SplashArt pads its rows.
        var image = CGImageCreate((nuint)art.Width, (nuint)art.Height, 8, 32, (nuint)art.Stride, space,
            KCGBitmapByteOrder32Little | KCGImageAlphaPremultipliedFirst, provider, 0, false, 0);
        CGColorSpaceRelease(space);
        // The image keeps its own reference to the provider, so releasing it here does not free
        // the pixel data.
        CGDataProviderRelease(provider);
        CFRelease(data);
        return image;
    }

    /// <summary>
    /// Adds one CAShapeLayer per loader shape above the card and animates its path through the
    /// keyframes from SplashMotion over 20 s, looping.
    /// </summary>
    private static void AddAnimation(nint root, SplashArt art, double scale, double cardHeight)
    {
        var (left, top, pixels) = art.AnimationRect;
        var size = pixels / scale;
        // Flips the top-left pixel rectangle into bottom-left points: with scale 2, card height
        // 300, top 400 and 120 pixels, size is 60 and y = 300 − 200 − 60 = 40.
        var frame = new CGRect(left / scale, cardHeight - top / scale - size, size, size);
        var keyframes = SplashMotion.Keyframes(Keyframes, null);
        var keyPath = NSString("path");
        var animationKey = NSString("morph");
        // Builds a cubic Bezier easing curve, which is reused for every interval between key
        // times.
        var easing = SendFloat4(Class("CAMediaTimingFunction"), Sel("functionWithControlPoints::::"), 0.19f, 1f, 0.22f, 1f);
        var keyTimes = Send(Class("NSMutableArray"), Sel("array"));
        var timingFunctions = Send(Class("NSMutableArray"), Sel("array"));
        for (var index = 0; index <= Keyframes; index++)
        {
            // Key times are shared by all three shapes and are paired by index with each shape's
            // values array.
            Send(keyTimes, Sel("addObject:"), SendDoubleForObject(Class("NSNumber"), Sel("numberWithDouble:"), (double)index / Keyframes));
            if (index < Keyframes)
                Send(timingFunctions, Sel("addObject:"), easing);
        }

        for (var shape = 0; shape < 3; shape++)
        {
            var layer = Send(Class("CAShapeLayer"), Sel("layer"));
            SendRect(layer, Sel("setFrame:"), frame);
            var rgb = LoadingAnimationShapes.Colors[shape];
            // Unpacks a 0xRRGGBB value: for 0x3366CC, red is 0x33 / 255 = 0.2, green is 0x66 / 255
            // = 0.4 and blue is 0xCC / 255 = 0.8.
            var color = CGColorCreateSRGB(((rgb >> 16) & 255u) / 255d, ((rgb >> 8) & 255u) / 255d, (rgb & 255u) / 255d, 1);
            Send(layer, Sel("setFillColor:"), color);
            CGColorRelease(color);
            // The static path shows the first keyframe as the layer's model value underneath the
            // animation.
            var initial = ShapePath(keyframes[0], shape, size);
            Send(layer, Sel("setPath:"), initial);
            CGPathRelease(initial);

            var values = Send(Class("NSMutableArray"), Sel("array"));
            foreach (var points in keyframes)
            {
                var path = ShapePath(points, shape, size);
                // The array retains the path, so releasing it right after keeps the counts
                // balanced.
                Send(values, Sel("addObject:"), path);
                CGPathRelease(path);
            }

            var animation = Send(Class("CAKeyframeAnimation"), Sel("animationWithKeyPath:"), keyPath);
            Send(animation, Sel("setValues:"), values);
            Send(animation, Sel("setKeyTimes:"), keyTimes);
            Send(animation, Sel("setTimingFunctions:"), timingFunctions);
            SendDouble(animation, Sel("setDuration:"), 20);
            // Infinity makes the animation repeat until the window is closed.
            SendFloat(animation, Sel("setRepeatCount:"), float.PositiveInfinity);
            Send(layer, Sel("addAnimation:forKey:"), animation, animationKey);
            Send(root, Sel("addSublayer:"), layer);
        }
    }

    // Shape points are in a 900-unit top-left space; Core Graphics paths use a bottom-left origin.
    private static nint ShapePath(ShapePoint[] points, int shape, double size)
    {
        // For a 60-point frame, factor is 60 / 900 ≈ 0.0667, so point (450, 0) maps to (30, 60),
        // at the top centre.
        var factor = size / 900d;
        var path = CGPathCreateMutable();
        for (var corner = 0; corner < 4; corner++)
        {
            // Each shape takes four consecutive corners: shape 0 uses points 0–3, shape 1 uses 4–7
            // and shape 2 uses 8–11.
            var point = points[shape * 4 + corner];
            if (corner == 0)
                CGPathMoveToPoint(path, 0, point.X * factor, size - point.Y * factor);
            else
                CGPathAddLineToPoint(path, 0, point.X * factor, size - point.Y * factor);
        }
        CGPathCloseSubpath(path);
        return path;
    }

    private static nint NSString(string value)
    {
        // stringWithUTF8String copies the bytes, so the unmanaged buffer can be freed at once. The
        // returned string is autoreleased and must be used inside an active pool.
        var utf8 = Marshal.StringToCoTaskMemUTF8(value);
        try
        {
            return Send(Class("NSString"), Sel("stringWithUTF8String:"), utf8);
        }
        finally
        {
            Marshal.FreeCoTaskMem(utf8);
        }
    }

    /// <summary>
    /// Reads a CGRect-returning property: on x64 a 32-byte struct result goes through
    /// objc_msgSend_stret, while on arm64 plain objc_msgSend returns it.
    /// </summary>
    private static CGRect GetRect(nint receiver, nint selector)
    {
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            objc_msgSend_stret(out var rect, receiver, selector);
            return rect;
        }
        return SendReturnRect(receiver, selector);
    }

    private static nint Class(string name) => objc_getClass(name);

    private static nint Sel(string name) => sel_registerName(name);

    [DllImport(ObjC, EntryPoint = "objc_getClass")]
    private static extern nint objc_getClass(string name);

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint sel_registerName(string name);

    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPush")]
    private static extern nint objc_autoreleasePoolPush();

    [DllImport(ObjC, EntryPoint = "objc_autoreleasePoolPop")]
    private static extern void objc_autoreleasePoolPop(nint pool);

    /// <summary>
    /// objc_msgSend has no fixed signature, so each argument and return shape needs its own
    /// declaration bound to the same entry point.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector, nint arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint Send(nint receiver, nint selector, nint arg1, nint arg2);

    /// <summary>
    /// Marshals the flag as a single byte to match the Objective-C BOOL.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendBool(nint receiver, nint selector, [MarshalAs(UnmanagedType.I1)] bool arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern double SendDouble(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendDouble(nint receiver, nint selector, double arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendDoubleForObject(nint receiver, nint selector, double arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendFloat(nint receiver, nint selector, float arg);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendFloat4(nint receiver, nint selector, float a, float b, float c, float d);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendRect(nint receiver, nint selector, CGRect rect);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint SendRect4(nint receiver, nint selector, CGRect rect, nuint styleMask, nuint backing, [MarshalAs(UnmanagedType.I1)] bool defer);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SendSelectorAfterDelay(nint receiver, nint selector, nint performSelector, nint withObject, double delay);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern CGRect SendReturnRect(nint receiver, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")]
    private static extern void objc_msgSend_stret(out CGRect result, nint receiver, nint selector);

    [DllImport(CoreFoundation, EntryPoint = "CFDataCreate")]
    private static extern nint CFDataCreate(nint allocator, byte[] bytes, nint length);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    private static extern void CFRelease(nint value);

    [DllImport(CoreGraphics, EntryPoint = "CGDataProviderCreateWithCFData")]
    private static extern nint CGDataProviderCreateWithCFData(nint data);

    [DllImport(CoreGraphics, EntryPoint = "CGDataProviderRelease")]
    private static extern void CGDataProviderRelease(nint provider);

    [DllImport(CoreGraphics, EntryPoint = "CGColorSpaceCreateDeviceRGB")]
    private static extern nint CGColorSpaceCreateDeviceRGB();

    [DllImport(CoreGraphics, EntryPoint = "CGColorSpaceRelease")]
    private static extern void CGColorSpaceRelease(nint space);

    [DllImport(CoreGraphics, EntryPoint = "CGImageCreate")]
    private static extern nint CGImageCreate(nuint width, nuint height, nuint bitsPerComponent, nuint bitsPerPixel, nuint bytesPerRow, nint space, uint bitmapInfo, nint provider, nint decode, [MarshalAs(UnmanagedType.I1)] bool shouldInterpolate, int intent);

    [DllImport(CoreGraphics, EntryPoint = "CGImageRelease")]
    private static extern void CGImageRelease(nint image);

    [DllImport(CoreGraphics, EntryPoint = "CGColorCreateSRGB")]
    private static extern nint CGColorCreateSRGB(double red, double green, double blue, double alpha);

    [DllImport(CoreGraphics, EntryPoint = "CGColorRelease")]
    private static extern void CGColorRelease(nint color);

    [DllImport(CoreGraphics, EntryPoint = "CGPathCreateMutable")]
    private static extern nint CGPathCreateMutable();

    [DllImport(CoreGraphics, EntryPoint = "CGPathMoveToPoint")]
    private static extern void CGPathMoveToPoint(nint path, nint transform, double x, double y);

    [DllImport(CoreGraphics, EntryPoint = "CGPathAddLineToPoint")]
    private static extern void CGPathAddLineToPoint(nint path, nint transform, double x, double y);

    [DllImport(CoreGraphics, EntryPoint = "CGPathCloseSubpath")]
    private static extern void CGPathCloseSubpath(nint path);

    [DllImport(CoreGraphics, EntryPoint = "CGPathRelease")]
    private static extern void CGPathRelease(nint path);

    /// <summary>
    /// Its sequential layout of four doubles matches the 64-bit CGRect (origin x and y, then width
    /// and height), so it can be passed and returned by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private readonly struct CGRect(double x, double y, double width, double height)
    {
        public readonly double X = x;
        public readonly double Y = y;
        public readonly double Width = width;
        public readonly double Height = height;
    }
}
