/*
 * The program's host: it loads the config, attaches the plugins that [插件] does not disable, shows
 * the tray icon and its menu, and polls the foreground window, switching the input method to the
 * mode the rule providers resolve for it.
 */
namespace Luban4;

internal sealed class TrayApp : ApplicationContext, IPluginHost
{
    /// <summary>
    /// RefreshTray cuts the tray text to this many characters before assigning NotifyIcon.Text.
    /// </summary>
    private const int TrayTextLimit = 63;

    private readonly List<ILubanPlugin> _plugins = [];
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _pauseItem;
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// The handle seen on the previous tick. Poll does nothing while the foreground handle still
    /// equals it.
    /// </summary>
    private nint _lastForeground;
    /// <summary>
    /// Counts the switches that got past ApplyMode's same-mode check. It is shown through %次数%.
    /// </summary>
    private int _switchCount;
    /// <summary>
    /// The open settings window, reused by OpenSettingsNow until it is disposed.
    /// </summary>
    private SettingsForm? _settings;

    public AppConfig Config { get; }
    public string BaseDirectory => AppContext.BaseDirectory;
    public WindowSnapshot Foreground { get; private set; } = new();
    /// <summary>-1 until the first switch, so the first window's mode is always applied.</summary>
    public int CurrentMode { get; private set; } = -1;
    public bool Paused { get; set; }
    public IReadOnlyList<ILubanPlugin> Plugins => _plugins;

    public TrayApp(string configPath)
    {
        Config = new AppConfig(configPath);
        // Plugins are attached in this fixed order. One whose Id is in DisabledPlugins, compared
        // ignoring case, is never attached, so it adds no menu items, observations or mode rules.
        foreach (var plugin in new ILubanPlugin[] { new WindowRulePlugin(), new ProcessScanPlugin() })
        {
            if (Config.DisabledPlugins.Contains(plugin.Id, StringComparer.OrdinalIgnoreCase)) continue;
            plugin.Attach(this);
            _plugins.Add(plugin);
        }

        var menu = new ContextMenuStrip();
        // Items from tray contributors come first, in plugin order, above the settings, pause and
        // exit items.
        foreach (var contributor in _plugins.OfType<ITrayContributor>())
            menu.Items.AddRange(contributor.CreateItems().ToArray());
        menu.Items.Add("设置…", null, (_, _) => OpenSettings());
        _pauseItem = new ToolStripMenuItem("暂停自动切换") { CheckOnClick = true };
        _pauseItem.CheckedChanged += (_, _) => { Paused = _pauseItem.Checked; RefreshTray(); };
        menu.Items.Add(_pauseItem);
        menu.Items.Add("退出", null, (_, _) => Exit());
        _icon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = Config.TrayShow };
        RefreshTray();

        // A Windows Forms timer ticks on the UI thread, so Poll never runs at the same time as a
        // menu handler.
        _timer = new System.Windows.Forms.Timer { Interval = 200 };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
    }

    private void Poll()
    {
        var hwnd = Native.GetForegroundWindow();
        if (hwnd == _lastForeground) return;
        _lastForeground = hwnd;
        Foreground = Native.Snapshot(hwnd);
        // _lastForeground is already updated, so an empty window is not read again on later ticks.
        // Observers never see it.
        if (Foreground.IsEmpty) return;
        foreach (var observer in _plugins.OfType<IWindowObserver>()) observer.OnWindowChanged(Foreground);
        if (Config.AutoSwitch && !Paused && !RuleMatcher.MatchesAny(Config.NoSwitchWindows, Foreground))
            ApplyMode(DetectMode(Foreground), false);
    }

    /// <summary>
    /// Providers are asked from highest Priority down, and the first that resolves wins. If none
    /// resolves, DefaultMode applies.
    /// </summary>
    public int DetectMode(WindowSnapshot window)
    {
        foreach (var provider in _plugins.OfType<IModeRuleProvider>().OrderByDescending(p => p.Priority))
            if (provider.TryResolve(window, Config, out var mode)) return mode;
        return Config.DefaultMode;
    }

    public void ApplyMode(int mode, bool force)
    {
        // The switch count, observers, tip and tray text update only past this check.
        if (mode == CurrentMode && !force) return;
        // The mode goes to the handle of the last snapshot taken by Poll.
        ImeEngine.Apply(Foreground.Handle, mode);
        CurrentMode = mode;
        _switchCount++;
        foreach (var observer in _plugins.OfType<IWindowObserver>()) observer.OnModeChanged(Foreground, mode);
        if (Config.ShowTip) ShowTip(ImeEngine.ModeText(mode), Config.TipMs);
        RefreshTray();
    }

    public void ShowTip(string text, int milliseconds = 1000) =>
        _icon.ShowBalloonTip(milliseconds, "鲁班4号", text, ToolTipIcon.None);

    public void RefreshTray()
    {
        // Before the first switch, CurrentMode is -1 and %状态% reads 未知. A literal `n in the
        // template becomes a newline.
        var text = Config.TrayTipTemplate
            .Replace("%名称%", "鲁班4号")
            .Replace("%状态%", ImeEngine.ModeText(CurrentMode))
            .Replace("%自动切换%", Config.AutoSwitch && !Paused ? "开" : "关")
            .Replace("%次数%", _switchCount.ToString())
            .Replace("`n", "\n");
        // For example, a 70-character text keeps its first 63 characters.
        _icon.Text = text.Length > TrayTextLimit ? text[..TrayTextLimit] : text;
        _icon.Visible = Config.TrayShow;
    }

    public void SaveConfig() => Config.Save();

    public void OpenSettings(string? tabTitle = null) => OpenSettingsNow(tabTitle);

    /// <summary>
    /// A closed settings form has been disposed, so a new one is built from a fresh copy of the
    /// config. An open one only changes tab and comes to the front, keeping its unsaved draft.
    /// </summary>
    public void OpenSettingsNow(string? tabTitle)
    {
        if (_settings is null || _settings.IsDisposed)
        {
            _settings = new SettingsForm(this, tabTitle);
            _settings.Show();
            return;
        }
        _settings.SelectTab(tabTitle);
        _settings.Activate();
    }

    public void Log(string message)
    {
        // Appends one timestamped line per call to a log file beside the program.
        File.AppendAllText(Path.Combine(BaseDirectory, "鲁班4号.log"),
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
    }

    private void Exit()
    {
        // The timer stops first so no Poll runs while plugins detach. Hiding the icon removes it
        // from the tray before the message loop ends.
        _timer.Stop();
        foreach (var plugin in _plugins) plugin.Detach();
        _icon.Visible = false;
        ExitThread();
    }
}
