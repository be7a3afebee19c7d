/*
 * Shows a startup splash as a Win32 layered window on its own background thread. The thread picks
 * a monitor from the last saved position or the cursor and centres the art in that monitor's work
 * area. It paints frames from SplashArt into a GDI bitmap and pushes them to the screen with
 * UpdateLayeredWindow in a message-pumping loop. The loop runs until Close sets the shared flag or
 * StartupSplash.MaxShown passes, then fades out over 150 ms. Finally it frees every native
 * resource and writes frame-timing figures to StartupTrace.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;

namespace Valbera.Splash;

/// <summary>
/// A layered window that animates on its own thread. Nothing here talks to the UI toolkit:
/// pixels go from <see cref="SplashArt.DrawFrame"/> straight to the screen, and the painting
/// thread runs at above-normal priority while the application starts.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class Win32Splash : ISplashWindow
{
    private const string ClassName = "ValberaSplash";
    private const double LateFrameMs = 25;   // frames further apart than this count as late

    private readonly string _version;
    // Written by the UI thread, read by the paint loop only.
    private volatile bool _closeRequested;

    /// <summary>
    /// Only stores the version; nothing native is created until Show.
    /// </summary>
    public Win32Splash(string version) => _version = version;

    public void Show()
    {
        // Background, so a splash still animating never holds the process open at exit; the
        // window, DCs and bitmap are all created, used and freed on this one thread.
        new Thread(Run) { IsBackground = true, Priority = ThreadPriority.AboveNormal, Name = "Splash" }.Start();
    }

    /// <summary>
    /// Only raises the flag; the paint loop sees it on its next pass and starts a 150 ms fade, so
    /// the window stays up briefly after this returns.
    /// </summary>
    public void Close() => _closeRequested = true;

    private void Run()
    {
        // Failures are recorded in the startup trace and swallowed, because an unhandled exception
        // on a background thread would end the whole process.
        try { RunWindow(); }
        catch (Exception exception) { StartupTrace.Mark("splash failed: " + exception.GetType().Name + ": " + exception.Message); }
    }

    private void RunWindow()
    {
        // Per-monitor-v2 where the OS supports it, otherwise plain per-monitor awareness.
        if (SetThreadDpiAwarenessContext(DpiAwarenessPerMonitorV2) == nint.Zero)
        {
            // A zero return means the context was rejected. This must run before the monitor and
            // window calls so that the coordinates and sizes below are physical pixels.
            SetThreadDpiAwarenessContext(DpiAwarenessPerMonitor);
        }

        // Position comes from the last run, the same reasoning as the main window: so a cold
        // start opens on the monitor where the window will be; without one, at the cursor.
        POINT anchor;
        if (SplashPosition.TryRead(out var x, out var y, out _, out _))
        {
            // The 8-pixel offset moves the anchor inside the saved window, so the monitor lookup
            // picks the one holding it rather than one that only shares its edge.
            anchor = new POINT { X = x + 8, Y = y + 8 };
        }
        else
        {
            GetCursorPos(out anchor);
        }
        // Nearest means an anchor on a monitor that is no longer attached still resolves to a real
        // monitor.
        var monitor = MonitorFromPoint(anchor, MonitorDefaultToNearest);
        var monitor_info = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        GetMonitorInfo(monitor, ref monitor_info);
        // The art is built for this monitor's scale, so Width, Height and Margin are physical
        // pixels.
        var art = new SplashArt(MonitorScale(monitor), _version, true);
        var work = monitor_info.rcWork;
        var center_x = (work.Left + work.Right) / 2;
        var center_y = (work.Top + work.Bottom) / 2;
        // Centres in the work area but allows overhang up to Margin. Example: work 0..1920 and
        // width 600 give 660 in range [-20, 1340] with margin 20. With width 2000 the centre is
        // -40 and the upper bound is Max(0, -60) = 0, so the result is -20. The Max keeps the
        // upper bound at or above the lower one.
        var position = new POINT
        {
            X = Math.Clamp(center_x - art.Width / 2, work.Left - art.Margin, Math.Max(work.Left, work.Right - art.Width + art.Margin)),
            Y = Math.Clamp(center_y - art.Height / 2, work.Top - art.Margin, Math.Max(work.Top, work.Bottom - art.Height + art.Margin)),
        };

        var instance = GetModuleHandle(null);
        var window_class = new WNDCLASSEX
        {
            cbSize = Marshal.SizeOf<WNDCLASSEX>(),
            lpfnWndProc = NativeLibrary.GetExport(NativeLibrary.Load("user32.dll"), "DefWindowProcW"),
            hInstance = instance,
            lpszClassName = ClassName,
        };
        RegisterClassEx(ref window_class);
        // Layered gives per-pixel alpha, tool window keeps it off the taskbar, no-activate means
        // it never takes focus, and topmost keeps it above other windows.
        var hwnd = CreateWindowEx(WsExLayered | WsExToolWindow | WsExNoActivate | WsExTopmost, ClassName, "Valbera",
            WsPopup, position.X, position.Y, art.Width, art.Height, nint.Zero, nint.Zero, instance, nint.Zero);
        if (hwnd == nint.Zero) { throw new InvalidOperationException($"CreateWindowEx failed ({Marshal.GetLastWin32Error()})."); }

        var screen_dc = GetDC(nint.Zero);
        var memory_dc = CreateCompatibleDC(screen_dc);
        var header = new BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
            biWidth = art.Width,
            biHeight = -art.Height,   // top-down rows, matching the frame buffer
            biPlanes = 1,
            biBitCount = 32,
        };
        // GDI allocates the pixel memory and returns its address in frame_buffer; that address
        // stays valid until the bitmap is deleted in the finally block.
        var dib = CreateDIBSection(memory_dc, ref header, 0, out var frame_buffer, nint.Zero, 0);
        // The previous object is kept so it can be selected back before the bitmap is deleted.
        var previous = SelectObject(memory_dc, dib);

        try
        {
            var frame = art.NewFrame();
            var motion = new SplashMotion(null);   // no shell page yet: nothing to restore
            art.DrawFrame(frame, motion.Now);
            // The whole frame is copied once so every DIB pixel is set before the window first
            // appears; later passes copy only the animation rectangle.
            Marshal.Copy(frame, 0, frame_buffer, frame.Length);

            var size = new SIZE { cx = art.Width, cy = art.Height };
            var source = new POINT();
            // AcSrcAlpha makes the call use each pixel's own alpha, which it expects
            // premultiplied. SourceConstantAlpha scales the whole window on top of that and
            // carries the fade.
            var blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = AcSrcAlpha };
            UpdateLayeredWindow(hwnd, screen_dc, ref position, ref size, memory_dc, ref source, 0, ref blend, UlwAlpha);
            // Shown only after the first update, so the window never appears empty.
            ShowWindow(hwnd, SwShowNoActivate);
            StartupTrace.Mark("splash visible");

            var (dirty_x, dirty_y, dirty_width) = art.AnimationRect;
            var clock = Stopwatch.StartNew();
            // NaN means no close has started; once set, the value never changes, so the fade runs
            // from one fixed start.
            var close_requested_at = double.NaN;
            var last_frame_ms = 0.0;
            var longest_ms = 0.0;
            var frames = 0;
            var late_frames = 0;

            while (true)
            {
                // Drain pending messages before drawing the next frame.
                if (PeekMessage(out var message, nint.Zero, 0, 0, PmRemove))
                {
                    TranslateMessage(ref message);
                    DispatchMessage(ref message);
                    continue;
                }

                var elapsed_ms = clock.Elapsed.TotalMilliseconds;
                // The MaxShown timeout starts the fade even if Close is never called.
                if (double.IsNaN(close_requested_at) && (_closeRequested || elapsed_ms > StartupSplash.MaxShown.TotalMilliseconds))
                {
                    close_requested_at = elapsed_ms;
                }
                // Example: a close at 1000 ms gives alpha 0.5 at 1075 ms and 0 at 1150 ms, which
                // ends the loop.
                var alpha = double.IsNaN(close_requested_at) ? 1 : 1 - (elapsed_ms - close_requested_at) / 150.0;
                if (alpha <= 0) { break; }

                motion.Update(elapsed_ms);
                art.DrawFrame(frame, motion.Now);
                for (var row = 0; row < dirty_width; row++)
                {
                    // Rows are art.Stride bytes and pixels 4 bytes in both buffers, so one offset
                    // addresses the same pixel in frame and DIB. This relies on art.Stride
                    // matching the DIB's 32-bit row pitch.
                    var offset = ((dirty_y + row) * art.Stride) + (dirty_x * 4);
                    Marshal.Copy(frame, offset, frame_buffer + offset, dirty_width * 4);
                }
                // Math.Round rounds halves to even, so alpha 0.5 gives 127.5 and then 128.
                blend.SourceConstantAlpha = (byte)Math.Round(alpha * 255);
                UpdateLayeredWindow(hwnd, screen_dc, ref position, ref size, memory_dc, ref source, 0, ref blend, UlwAlpha);

                var delta_ms = elapsed_ms - last_frame_ms;
                // The first frame is skipped because last_frame_ms starts at 0, so its delta would
                // measure startup rather than a gap between frames.
                if (frames > 0)
                {
                    longest_ms = Math.Max(longest_ms, delta_ms);
                    if (delta_ms > LateFrameMs) { late_frames++; }
                }
                last_frame_ms = elapsed_ms;
                frames++;

                // DwmFlush blocks until the compositor has the frame, pacing the loop. A failing
                // HRESULT falls back to a 15 ms sleep so the loop cannot spin.
                if (DwmFlush() != 0) { Thread.Sleep(15); }
            }

            StartupTrace.Mark($"splash closed: {frames} frames, {late_frames} over {LateFrameMs} ms apart, longest {longest_ms:F0} ms");
        }
        finally
        {
            // The window is destroyed before its class is unregistered, and the bitmap is
            // deselected before it is deleted. GDI and user32 refuse both of these while the
            // object is still in use.
            DestroyWindow(hwnd);
            SelectObject(memory_dc, previous);
            DeleteObject(dib);
            DeleteDC(memory_dc);
            ReleaseDC(nint.Zero, screen_dc);
            UnregisterClass(ClassName, instance);
        }
    }

    private static float MonitorScale(nint monitor)
    {
        try
        {
            // Zero is S_OK; the dpi_x check also rejects a reported zero.
            if (GetDpiForMonitor(monitor, MdtEffectiveDpi, out var dpi_x, out _) == 0 && dpi_x > 0)
            {
                // Example: 144 DPI gives a scale of 1.5.
                return dpi_x / 96f;
            }
        }
        catch (Exception) { /* shcore is Win8.1+; Windows 10 is the floor */ }
        // Scale 1 is used when the call fails or throws because shcore or its export cannot be
        // loaded.
        return 1;
    }

    // DPI awareness contexts tried for the splash thread: per-monitor-v2 first, per-monitor as fallback.
    private static readonly nint DpiAwarenessPerMonitor = new(-3);   // PER_MONITOR_AWARE
    private static readonly nint DpiAwarenessPerMonitorV2 = new(-4); // PER_MONITOR_AWARE_V2
    // <summary>
    // Win32 window styles.
    // </summary>
    private const int WsPopup = unchecked((int)0x80000000);
    private const int WsExLayered = 0x00080000, WsExToolWindow = 0x80, WsExNoActivate = 0x08000000, WsExTopmost = 0x8;
    private const int SwShowNoActivate = 4, UlwAlpha = 2;
    /// <summary>
    /// Removing the message matters: without it, the continue in the loop would peek the same
    /// message forever.
    /// </summary>
    private const uint PmRemove = 1;
    private const byte AcSrcAlpha = 1;
    private const uint MonitorDefaultToNearest = 2;
    private const int MdtEffectiveDpi = 0;

    private struct POINT { public int X, Y; }
    private struct SIZE { public int cx, cy; }
    private struct RECT { public int Left, Top, Right, Bottom; }
    /// <summary>
    /// Laid out field for field like the native MSG so that PeekMessage can write straight into it.
    /// </summary>
    private struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public POINT pt; public uint lPrivate; }
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor, rcWork; public uint dwFlags; }
    private struct BITMAPINFOHEADER
    {
        public int biSize, biWidth, biHeight;
        public short biPlanes, biBitCount;
        /// <summary>
        /// A biCompression of zero is BI_RGB, which means uncompressed pixels.
        /// </summary>
        public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
    }
    private struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
    /// <summary>
    /// Win32 window class descriptor.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public int cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        /// <summary>
        /// CharSet.Unicode marshals these strings as UTF-16 pointers, as the wide RegisterClassEx
        /// expects.
        /// </summary>
        public string lpszMenuName, lpszClassName;
        public nint hIconSm;
    }

    /// <summary>
    /// Win32 P/Invoke declarations.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassEx(ref WNDCLASSEX windowClass);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool UnregisterClass(string className, nint instance);
    /// <summary>
    /// SetLastError lets the failure check after CreateWindowEx report the Win32 error code.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style, int x, int y,
        int width, int height, nint parent, nint menu, nint instance, nint param);
    [DllImport("user32.dll")] private static extern bool DestroyWindow(nint hwnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(nint hwnd, int command);
    /// <summary>
    /// Returns false when the queue is empty, which lets the loop go on to draw a frame.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool PeekMessage(out MSG msg, nint hwnd, uint filterMin, uint filterMax, uint remove);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern nint DispatchMessage(ref MSG msg);
    [DllImport("user32.dll")] private static extern bool UpdateLayeredWindow(nint hwnd, nint screen, ref POINT position, ref SIZE size,
        nint source, ref POINT sourcePosition, int colorKey, ref BLENDFUNCTION blend, int flags);
    [DllImport("user32.dll")] private static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] private static extern nint MonitorFromPoint(POINT point, uint flags);
    [DllImport("user32.dll")] private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFO info);
    [DllImport("user32.dll")] private static extern nint SetThreadDpiAwarenessContext(nint context);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER header, uint usage, out nint bits, nint section, uint offset);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint gdiObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint gdiObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("shcore.dll")] private static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);
    // Returns when the compositor has the frame; the main loop follows it instead of sleeping a fixed extra frame.
    [DllImport("dwmapi.dll")] private static extern int DwmFlush();
    /// <summary>
    /// A null name returns the executable's module handle, used both to register the class and to
    /// unregister it.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string moduleName);
}
