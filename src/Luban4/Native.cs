/*
 * The user32.dll calls the program makes to list top-level windows and to read the foreground
 * window, and Snapshot, which gathers a window's handle, process name, class and title.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Luban4;

internal static class Native
{
    /// <summary>
    /// EnumWindows calls this once per top-level window and stops as soon as it returns false.
    /// </summary>
    public delegate bool EnumWindowsProc(nint hwnd, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextLengthW")]
    public static extern int GetWindowTextLength(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
    public static extern int GetWindowLong(nint hwnd, int index);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    [DllImport("user32.dll", EntryPoint = "GetClassNameW", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder text, int maxCount);

    [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(nint hwnd, StringBuilder text, int maxCount);

    public static WindowSnapshot Snapshot(nint hwnd)
    {
        var snapshot = new WindowSnapshot { Handle = hwnd };
        // The returned thread id is dropped, and only the process id is used to find the process
        // name.
        GetWindowThreadProcessId(hwnd, out var pid);
        try
        {
            snapshot.Process = System.Diagnostics.Process.GetProcessById((int)pid).ProcessName;
        }
        catch
        {
            // An ended or inaccessible process leaves the name empty.
        }
        // GetClassName writes at most Capacity characters including the terminating null, so a
        // class name is read up to 255 characters.
        var text = new StringBuilder(256);
        GetClassName(hwnd, text, text.Capacity);
        snapshot.ClassName = text.ToString();
        // The buffer is sized from GetWindowTextLength plus one for the terminating null. An
        // untitled window gives capacity 1 and an empty Title.
        text = new StringBuilder(GetWindowTextLength(hwnd) + 1);
        GetWindowText(hwnd, text, text.Capacity);
        snapshot.Title = text.ToString();
        return snapshot;
    }
}
