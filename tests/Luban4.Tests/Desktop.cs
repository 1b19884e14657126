/*
 * A desktop for the Windows stand-in (stubs/user32.c): real processes, copies of sleep under the
 * names that rules look for, the desktop file named by LUBAN_DESKTOP, and a config file beside it.
 * State reads back the input method the stand-in holds for a window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Luban4.Tests;

internal sealed class Desktop : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "luban4-" + Guid.NewGuid().ToString("N"));
    private readonly List<Process> _processes = [];

    public Desktop() => Directory.CreateDirectory(_dir);

    public string ConfigPath => Path.Combine(_dir, "鲁班4号.ini");

    /// <summary>Starts a process of that name and returns its pid.</summary>
    public int Start(string name)
    {
        var exe = Path.Combine(_dir, name);
        if (!File.Exists(exe)) File.Copy("/bin/sleep", exe);
        var process = Process.Start(exe, "600");
        _processes.Add(process);
        return process.Id;
    }

    /// <summary>Writes the windows, one "[*]handle pid visible exstyle class title" a line.</summary>
    public void Show(params string[] windows)
    {
        var file = Path.Combine(_dir, "desktop.txt");
        File.WriteAllLines(file, windows);
        Environment.SetEnvironmentVariable("LUBAN_DESKTOP", file);
    }

    public static (int Open, int Conversion, int Language) State(nint hwnd, int pid)
    {
        var ime = ImmGetDefaultIMEWnd(hwnd);
        return ((int)SendMessageW(ime, 0x283, 5, 0), (int)SendMessageW(ime, 0x283, 1, 0), (int)GetKeyboardLayout((uint)pid) & 0xFFFF);
    }

    /// <summary>Runs the message loop until the condition holds or two seconds pass.</summary>
    public static bool Pump(Func<bool> until)
    {
        var end = DateTime.Now.AddSeconds(2);
        while (!until() && DateTime.Now < end)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return until();
    }

    public void Dispose()
    {
        foreach (var process in _processes) process.Kill();
        Directory.Delete(_dir, true);
    }

    [DllImport("imm32.dll")]
    private static extern nint ImmGetDefaultIMEWnd(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint SendMessageW(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll")]
    private static extern nint GetKeyboardLayout(uint thread);
}
