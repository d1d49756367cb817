using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Cyvovel.Infra.Utils.win;
using NLog;

namespace Cyvovel.Infra.Utils;

public static class ImageHelper
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private const uint MONITOR_DEFAULTTONEAREST = 2;

    /// <summary>
    /// A PNG of the monitor under the mouse pointer, Base64-encoded; on other systems than Windows, of the
    /// X display's screen. Empty when the screen cannot be captured.
    /// </summary>
    public static string GetCurrentMonitorScreenshotAsBase64()
    {
        try
        {
            var bounds = GetCurrentMonitorBounds();
            using var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
            }

            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Png);
            return Convert.ToBase64String(stream.ToArray());
        }
        catch (Exception ex)
        {
            Logger.Warn(ex, "Failed to capture the screen");
            return string.Empty;
        }
    }

    private static Rectangle GetCurrentMonitorBounds()
    {
        if (OperatingSystem.IsWindows())
        {
            Win32Api.GetCursorPos(out var cursor);
            var monitor = Win32Api.MonitorFromPoint(cursor, MONITOR_DEFAULTTONEAREST);
            var info = new Win32Api.MONITORINFO { cbSize = Marshal.SizeOf<Win32Api.MONITORINFO>() };
            Win32Api.GetMonitorInfo(monitor, ref info);
            return Rectangle.FromLTRB(info.rcMonitor.Left, info.rcMonitor.Top, info.rcMonitor.Right, info.rcMonitor.Bottom);
        }

        var display = XOpenDisplay(null);
        if (display == IntPtr.Zero)
        {
            throw new InvalidOperationException("No X display is open");
        }

        try
        {
            int screen = XDefaultScreen(display);
            return new Rectangle(0, 0, XDisplayWidth(display, screen), XDisplayHeight(display, screen));
        }
        finally
        {
            XCloseDisplay(display);
        }
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string displayName);

    [DllImport("libX11.so.6")]
    private static extern int XDefaultScreen(IntPtr display);

    [DllImport("libX11.so.6")]
    private static extern int XDisplayWidth(IntPtr display, int screenNumber);

    [DllImport("libX11.so.6")]
    private static extern int XDisplayHeight(IntPtr display, int screenNumber);

    [DllImport("libX11.so.6")]
    private static extern int XCloseDisplay(IntPtr display);
}
