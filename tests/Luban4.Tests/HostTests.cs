/*
 * Runs a whole TrayApp against a scripted Desktop. Each test starts processes, writes the windows
 * to show and pumps messages until the app has reacted. It then checks the input state, tray text,
 * settings controls or saved config. The tray icon is reached by reflection and menu items are
 * clicked by their text. Run always quits through 退出, so the timer stops and plugins detach even
 * when an assertion throws.
 */
using System.Diagnostics;
using System.Reflection;

namespace Luban4.Tests;

public class HostTests
{
    /// <summary>
    /// Reads the private _icon field by name, so renaming that field breaks every test here.
    /// </summary>
    private static NotifyIcon Icon(TrayApp app) =>
        (NotifyIcon)typeof(TrayApp).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app)!;

    private static ToolStripItem MenuItem(TrayApp app, string text) =>
        Icon(app).ContextMenuStrip.Items.Cast<ToolStripItem>().Single(i => i.Text == text);

    /// <summary>
    /// Yields every control under parent depth-first, each control before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

    /// <summary>Runs the body on a started program, then quits it from its tray menu.</summary>
    private static void Run(string configPath, Action<TrayApp> body)
    {
        var app = new TrayApp(configPath);
        try { body(app); }
        finally { MenuItem(app, "退出").PerformClick(); }
    }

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
        // The leading * marks the window the app should see as foreground. The next fields give
        // pid, visible 1 and ex-style 0.
        static string Window(int pid, int hwnd) => $"*{hwnd} {pid} 1 0 Window 窗口{hwnd}";

        Run(desktop.ConfigPath, app =>
        {
            // notepad is in ChineseWindows (0), paint's group gives 1, and cmd and other fall to
            // DefaultMode 2. The sequence 0, 2, 1, 2 differs at every step, so all four windows
            // switch and the count reaches 4.
            foreach (var (pid, hwnd, mode) in new[] { (notepad, 0x10, 0), (cmd, 0x20, 2), (paint, 0x30, 1), (other, 0x40, 2) })
            {
                desktop.Show(Window(pid, hwnd));
                Assert.True(Desktop.Pump(() => app.Foreground.Handle == hwnd && app.CurrentMode == mode), $"window {hwnd}");
                var state = Desktop.State(hwnd, pid);
                // English mode only loads the English layout, so only the language is checked.
                // Otherwise the IME must be open, in the conversion mode ImeEngine sends, on the
                // Chinese layout.
                if (mode == 2) Assert.Equal(0x409, state.Language);
                else Assert.Equal((1, mode == 0 ? 0x401 : 0, 0x804), state);
            }
            Assert.Contains("切换次数：4", Icon(app).Text);

            // While paused, window 0x11 becomes foreground but nothing is sent to it. Later, State
            // reads all zeros for it.
            MenuItem(app, "暂停自动切换").PerformClick();
            desktop.Show(Window(notepad, 0x11));
            Assert.True(Desktop.Pump(() => app.Foreground.Handle == 0x11));
            MenuItem(app, "暂停自动切换").PerformClick();
            // With AutoSwitch off, a foreground change likewise leaves the mode and count alone.
            app.Config.AutoSwitch = false;
            desktop.Show(Window(notepad, 0x12));
            Assert.True(Desktop.Pump(() => app.Foreground.Handle == 0x12));
            app.Config.AutoSwitch = true;
            desktop.Show(Window(xshell, 0x50));
            Assert.True(Desktop.Pump(() => app.Foreground.Handle == 0x50));
            // This pump always runs the full two seconds, giving any late switch time to happen
            // before the mode and count are checked.
            Desktop.Pump(() => false);
            Assert.Equal(2, app.CurrentMode);
            Assert.Contains("切换次数：4", Icon(app).Text);
            Assert.Equal((0, 0, 0), Desktop.State(0x11, notepad));
        });
    }

    [Fact]
    public void ScanPageListsProgramsAndSavesTheirMovedRules()
    {
        using var desktop = new Desktop();
        int notepad = desktop.Start("notepad"), cmd = desktop.Start("cmd"), code = desktop.Start("Code"),
            explorer = desktop.Start("explorer"), uwp = desktop.Start("ApplicationFrameHost");
        // Four rows are expected. Hidden, untitled and 0x80-styled windows, the taskbar and the
        // test's own window give none. The two notepad windows share one row, and each
        // ApplicationFrameHost title gets its own uwp row.
        desktop.Show(
            $"*0x10 {notepad} 1 0 Notepad 文档1 - 记事本",
            $"0x11 {notepad} 1 0 Notepad 文档2 - 记事本",
            $"0x20 {cmd} 0 0 Console 隐藏",
            $"0x21 {cmd} 1 0 Console",
            $"0x22 {cmd} 1 0x80 Tool 工具",
            $"0x30 {explorer} 1 0 Shell_TrayWnd 任务栏",
            $"0x40 {uwp} 1 0 ApplicationFrameWindow 计算器",
            $"0x41 {uwp} 1 0 ApplicationFrameWindow 照片",
            $"0x50 {code} 1 0 Chrome_WidgetWin_1 main.cs - Code",
            $"0x60 {Process.GetCurrentProcess().Id} 1 0 WindowsForms10 鲁班4号");
        AppConfig.CreateDefault(desktop.ConfigPath);

        Run(desktop.ConfigPath, app =>
        {
            MenuItem(app, "扫描运行中的程序…").PerformClick();
            var form = Application.OpenForms.OfType<SettingsForm>().Single();
            // The scan menu item opens the settings window already on the 扫描程序 tab.
            Assert.Equal("扫描程序", All(form).OfType<TabControl>().Single().SelectedTab.Text);
            var grid = All(form).OfType<DataGridView>().Single();
            var rows = grid.Rows.Cast<DataGridViewRow>().ToList();
            Assert.Equal(new[] { "exe:Code", "exe:notepad", "uwp:照片", "uwp:计算器" }, rows.Select(r => (string)r.Tag));
            // Code already has an owner from the default lists.
            Assert.Equal("英文输入法", rows[0].Cells["Owner"].Value);
            void Click(string text, params int[] picked)
            {
                // Checks only the picked rows and clears every other one before pressing the
                // button.
                for (int i = 0; i < rows.Count; i++) rows[i].Cells["Chk"].Value = picked.Contains(i);
                All(form).OfType<Button>().Single(b => b.Text == text).PerformClick();
            }

            // Rows 1 and 3 are notepad and 计算器. Clicking 加入切换屏蔽 next moves notepad out of the
            // Chinese list, as the saved config shows.
            Click("加入中文", 1, 3);
            Assert.Equal("中文", rows[3].Cells["Owner"].Value);
            Click("加入切换屏蔽", 1);
            Assert.Equal("切换屏蔽", rows[1].Cells["Owner"].Value);
            Click("移出所有列表", 0);
            Assert.Equal("未分类", rows[0].Cells["Owner"].Value);
            // Button actions edit the settings draft, so the live config stays unchanged until 保存.
            Assert.DoesNotContain("exe:notepad", app.Config.NoSwitchWindows);
            Click("保存");
        });

        var saved = new AppConfig(desktop.ConfigPath);
        Assert.Contains("uwp:计算器", saved.ChineseWindows);
        Assert.DoesNotContain("exe:notepad", saved.ChineseWindows);
        Assert.Contains("exe:notepad", saved.NoSwitchWindows);
        // Removing Code from all lists drops its rule from the English list it had in the
        // defaults.
        Assert.DoesNotContain("exe:Code", saved.EnglishWindows);
    }

    [Fact]
    public void PluginsListedUnderPluginSectionAreNotAttached()
    {
        using var desktop = new Desktop();
        var config = AppConfig.CreateDefault(desktop.ConfigPath);
        // With window-rules detached, no rule provider is left to resolve a window. A WeChat
        // window, which the default lists would send to Chinese, falls to DefaultMode 1.
        config.DisabledPlugins.Add("window-rules");
        config.DefaultMode = 1;
        config.Save();

        Run(desktop.ConfigPath, app =>
        {
            Assert.Equal(new[] { "process-scan" }, app.Plugins.Select(p => p.Id));
            Assert.Equal(1, app.DetectMode(new WindowSnapshot { Handle = 1, Process = "WeChat" }));
        });
    }
}
