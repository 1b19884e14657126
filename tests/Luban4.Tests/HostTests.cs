using System.Reflection;

namespace Luban4.Tests;

public class HostTests
{
    private static string TrayText(TrayApp app) =>
        ((NotifyIcon)typeof(TrayApp).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!).Text;

    [Fact]
    public void ForegroundChangesApplyTheResolvedModeUnlessStopped()
    {
        using var desktop = new Desktop();
        int notepad = desktop.Start("notepad"), cmd = desktop.Start("cmd"), paint = desktop.Start("paint"),
            other = desktop.Start("other"), xshell = desktop.Start("Xshell");
        var config = AppConfig.CreateDefault(desktop.ConfigPath);
        config.ChineseWindows.Add("exe:notepad");
        config.Groups.Add(new CustomGroup { Name = "画图", Rules = "exe:paint", Mode = 1 });
        config.DefaultMode = 2;
        config.Save();
        static string Windows(int pid, int hwnd) =>
            $"*{hwnd} {pid} 1 0 Window 窗口{hwnd}";
        var app = new TrayApp(desktop.ConfigPath);

        foreach (var (pid, hwnd, mode) in new[] { (notepad, 0x10, 0), (cmd, 0x20, 2), (paint, 0x30, 1), (other, 0x40, 2) })
        {
            desktop.Show(Windows(pid, hwnd));
            Assert.True(Desktop.Pump(() => app.Foreground.Handle == hwnd && app.CurrentMode == mode), $"window {hwnd}");
            var state = Desktop.State(hwnd, pid);
            if (mode == 2) Assert.Equal(0x409, state.Language);
            else Assert.Equal((1, mode == 0 ? 0x401 : 0, 0x804), state);
        }
        Assert.Contains("切换次数：4", TrayText(app));

        app.Paused = true;
        desktop.Show(Windows(notepad, 0x11));
        Assert.True(Desktop.Pump(() => app.Foreground.Handle == 0x11));
        app.Paused = false;
        app.Config.AutoSwitch = false;
        desktop.Show(Windows(notepad, 0x12));
        Assert.True(Desktop.Pump(() => app.Foreground.Handle == 0x12));
        app.Config.AutoSwitch = true;
        desktop.Show(Windows(xshell, 0x50));
        Assert.True(Desktop.Pump(() => app.Foreground.Handle == 0x50));
        Desktop.Pump(() => false);
        Assert.Equal(2, app.CurrentMode);
        Assert.Contains("切换次数：4", TrayText(app));
        Assert.Equal((0, 0, 0), Desktop.State(0x11, notepad));
    }
}
