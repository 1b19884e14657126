/*
 * Declares the contracts between the host and its add-ons: the host exposes its state and
 * commands, and each plugin receives the host through Attach. Separate capability interfaces let a
 * plugin resolve modes, observe window and mode changes, add tray items and add settings pages.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Luban4;

public interface IPluginHost
{
    AppConfig Config { get; }
    string BaseDirectory { get; }
    WindowSnapshot Foreground { get; }
    int CurrentMode { get; }
    bool Paused { get; }
    IReadOnlyList<ILubanPlugin> Plugins { get; }
    int DetectMode(WindowSnapshot window);
    void ApplyMode(int mode, bool force);
    void ShowTip(string text, int milliseconds = 1000);
    void RefreshTray();
    void SaveConfig();
    void OpenSettings(string? tabTitle = null);
    void Log(string message);
}

public interface ILubanPlugin
{
    string Id { get; }
    string Name { get; }
    string Version { get; }
    string Description { get; }
    /// <summary>
    /// Detach takes no argument, so a plugin must keep the host reference it was given here if it
    /// needs it later.
    /// </summary>
    void Attach(IPluginHost host);
    void Detach();
}

public interface IModeRuleProvider
{
    int Priority { get; }
    /// <summary>
    /// As C# requires of an out parameter, mode is assigned on every return, including when false
    /// is returned.
    /// </summary>
    bool TryResolve(WindowSnapshot window, AppConfig config, out int mode);
}

public interface IWindowObserver
{
    void OnWindowChanged(WindowSnapshot window);
    void OnModeChanged(WindowSnapshot window, int mode);
}

public interface ITrayContributor
{
    IEnumerable<ToolStripItem> CreateItems();
}

public interface ISettingsContributor
{
    string TabTitle { get; }
    /// <summary>
    /// The page is given both the config and the host, so it can call SaveConfig or other host
    /// methods.
    /// </summary>
    Control CreatePage(AppConfig config, IPluginHost host);
}
