/*
 * Tests AppConfig and IniFile against a config file in a fresh Desktop folder. They cover
 * first-start defaults, how modes and custom sections are read, save and reload round trips, and
 * the separation of a Clone from the config it came from. The last test pins the INI parser's line
 * rules.
 */
namespace Luban4.Tests;

public class ConfigTests
{
    [Fact]
    public void FirstStartWritesDefaultsAndReadsModesZeroBased()
    {
        using var desktop = new Desktop();
        var config = AppConfig.CreateDefault(desktop.ConfigPath);

        Assert.True(File.Exists(desktop.ConfigPath));
        Assert.Equal(AppConfig.ModeChinese, config.DefaultMode);
        Assert.Contains("exe:WeChat", config.ChineseWindows);
        Assert.Contains("class:MultitaskingViewFrame", config.NoSwitchWindows);
        Assert.Equal("^!5", config.Hotkeys["切换中文"]);

        File.AppendAllText(desktop.ConfigPath, "[自定义窗口组2]\n规则=exe:paint\n输入法=3\n[自定义操作]\n1=2=^!q=9=备注\n2=bad\n");
        File.WriteAllText(desktop.ConfigPath, File.ReadAllText(desktop.ConfigPath).Replace("默认输入法=1", "默认输入法=3"));
        config = new AppConfig(desktop.ConfigPath);
        Assert.Equal(AppConfig.ModeEnglish, config.DefaultMode);
        var group = Assert.Single(config.Groups);
        // The group's name comes from the part of its section name after 自定义窗口组.
        Assert.Equal(("组2", AppConfig.ModeEnglish), (group.Name, group.Mode));
        var action = Assert.Single(config.Actions);
        Assert.Equal((2, "^!q", 4, "备注"), (action.Group, action.Trigger, action.Mode, action.Note));
        // Reloading after Save still finds exactly one group, so saving does not duplicate the
        // group section.
        config.Save();
        Assert.Single(new AppConfig(desktop.ConfigPath).Groups);
    }

    [Fact]
    public void SavedSettingsSurviveReloadAndEditsStayInTheDraft()
    {
        using var desktop = new Desktop();
        var live = AppConfig.CreateDefault(desktop.ConfigPath);
        File.AppendAllText(desktop.ConfigPath, "[外部]\n键=值\n");
        // Every edit below goes to the clone only, and the live config keeps its own lists, as the
        // next assert checks.
        var draft = live.Clone();
        draft.EnglishWindows.Add("exe:vim");
        draft.Groups.Add(new CustomGroup { Name = "编辑", Rules = "class:*Edit* | exe:notepad", Mode = 1 });
        draft.Actions.Add(new CustomAction { Group = 1, Trigger = "^!q", Mode = 2, Note = "说明" });
        draft.Hotkeys["F5"] = "^!r";
        draft.DefaultMode = 2;
        Assert.DoesNotContain("exe:vim", live.EnglishWindows);

        live.CopyFrom(draft);
        // This change to the draft after CopyFrom does not reach the saved file, so the live
        // groups do not share objects with the draft's.
        draft.Groups[0].Rules = "exe:changed";
        live.Save();
        var saved = new AppConfig(desktop.ConfigPath);

        Assert.Equal(live.EnglishWindows, saved.EnglishWindows);
        Assert.Equal(("编辑", "class:*Edit* | exe:notepad", 1), (saved.Groups[0].Name, saved.Groups[0].Rules, saved.Groups[0].Mode));
        Assert.Equal((1, "^!q", 2, "说明"), (saved.Actions[0].Group, saved.Actions[0].Trigger, saved.Actions[0].Mode, saved.Actions[0].Note));
        Assert.Equal("^!r", saved.Hotkeys["F5"]);
        Assert.Equal(2, saved.DefaultMode);
        // A section AppConfig does not know, written before the save, is kept by it.
        Assert.Equal("值", new IniFile(desktop.ConfigPath).Get("外部", "键"));
    }

    [Fact]
    public void IniFileParsingRules()
    {
        using var desktop = new Desktop();
        // Lines before any section, comments starting with ; or #, empty keys and lines without =
        // are skipped. Section and key names are trimmed and compared ignoring case, so [ a ]
        // continues [A] and K2=last replaces k2=first.
        File.WriteAllText(desktop.ConfigPath,
            "orphan=1\n; 注释\n# 注释\n[A]\nk=a=b\nk2=first\n=skip\nnoequals\nflag=yes\n[ a ]\nK2=last\nblank= \n");
        var ini = new IniFile(desktop.ConfigPath);

        Assert.Equal("a=b", ini.Get("a", "K"));
        // The replaced key keeps its first position. blank, whose value is only a space, gives no
        // item.
        Assert.Equal(new[] { "a=b", "last", "yes" }, ini.GetItems("A"));
        // yes reads as false, and a missing key falls back to the given default. A value that is
        // not a number makes GetInt return its default.
        Assert.False(ini.GetBool("A", "flag", true));
        Assert.True(ini.GetBool("A", "missing", true));
        Assert.Equal(7, ini.GetInt("A", "flag", 7));
        // orphan=1 lies before any section, so no section named orphan exists.
        Assert.Empty(ini.GetItems("orphan"));
    }
}
