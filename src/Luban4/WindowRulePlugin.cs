/*
 * Maps a window snapshot to an input mode number taken from the config. The Chinese (0),
 * Chinese-IME English (1) and English-IME (2) lists are checked in that order, then the custom
 * groups in config order, and the first match wins. -1 means that no rule applies.
 */
using ArmDot.Client;

namespace Luban4;

/// <summary>
/// 默认规则提供者，负责把窗口快照映射为目标输入模式。
/// </summary>
internal sealed class WindowRulePlugin : ILubanPlugin, IModeRuleProvider
{
    public string Id => "window-rules";
    public string Name => "窗口规则引擎";
    public string Version => "1.0";
    public string Description => "按中文 / 英文（中文输入法）/ 英文输入法三类窗口规则，以及自定义窗口组判定目标状态。";
    public int Priority => 100;

    public void Attach(IPluginHost host)
    {
    }

    public void Detach()
    {
    }

    public bool TryResolve(WindowSnapshot window, AppConfig config, out int mode)
    {
        mode = Resolve(window, config);
        // A match on a group whose Mode is negative also reports false.
        return mode >= 0;
    }

    [VirtualizeCode]
    private static int Resolve(WindowSnapshot window, AppConfig config)
    {
        if (RuleMatcher.MatchesAny(config.ChineseWindows, window)) return AppConfig.ModeChinese;
        if (RuleMatcher.MatchesAny(config.ChineseEnglishWindows, window)) return AppConfig.ModeChineseEnglish;
        if (RuleMatcher.MatchesAny(config.EnglishWindows, window)) return AppConfig.ModeEnglish;

        foreach (var group in config.Groups)
        {
            if (RuleMatcher.Matches(group.Rules, window)) return group.Mode;
        }
        return -1;
    }
}
