using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace MileVik.Viewer.Views;

/// <summary>
/// A native child window inside the WPF window, for LibVLC to draw the video into (its handle goes
/// to MediaPlayer.Hwnd).
/// </summary>
public sealed class VideoHost : HwndHost
{
    private const int WsChild = 0x40000000, WsVisible = 0x10000000, WsClipChildren = 0x02000000;

    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        => new(this, CreateWindowEx(0, "static", "", WsChild | WsVisible | WsClipChildren, 0, 0, 0, 0,
            hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero));

    protected override void DestroyWindowCore(HandleRef hwnd) => DestroyWindow(hwnd.Handle);

    [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, IntPtr parent, IntPtr menu, IntPtr instance, IntPtr param);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool DestroyWindow(IntPtr hwnd);
}
