/*
 * Checks RuleMatcher's rule syntax against fixed snapshots. It also checks the order in which
 * WindowRulePlugin consults its lists and custom groups.
 */
namespace Luban4.Tests;

public class RuleTests
{
    private static readonly WindowSnapshot Notepad = new() { Handle = 1, Process = "notepad", ClassName = "Notepad", Title = "说明.txt - 记事本" };

    [Fact]
    public void RuleMatcherPrefixesWildcardsAndParts()
    {
        // exe: compares the whole process name ignoring case, so note fails and note* matches.
        Assert.True(RuleMatcher.Matches("exe:NOTEPAD", Notepad));
        Assert.False(RuleMatcher.Matches("exe:note", Notepad));
        Assert.True(RuleMatcher.Matches("exe:note*", Notepad));
        Assert.True(RuleMatcher.Matches("class:notepad", Notepad));
        Assert.True(RuleMatcher.Matches("title:记事本", Notepad));
        // With a *, the pattern must cover the whole title. The title does not end with 说明, so
        // this fails.
        Assert.False(RuleMatcher.Matches("title:*说明", Notepad));
        Assert.True(RuleMatcher.Matches("记事", Notepad));
        // | separates alternatives, a part starting with ; is skipped, and an empty pattern
        // matches nothing.
        Assert.True(RuleMatcher.Matches("exe:word | ;exe:notepad | class:Note*", Notepad));
        Assert.False(RuleMatcher.Matches("exe:word | ;exe:notepad", Notepad));
        Assert.False(RuleMatcher.Matches("exe:", Notepad));
        // For ApplicationFrameHost windows, uwp: matches the title, and RuleFor builds uwp: plus
        // the title instead of exe: plus the name.
        var uwp = new WindowSnapshot { Process = "ApplicationFrameHost", Title = "计算器" };
        Assert.True(RuleMatcher.Matches("uwp:计算", uwp));
        Assert.Equal("uwp:计算器", RuleMatcher.RuleFor(uwp));
        Assert.Equal("exe:notepad", RuleMatcher.RuleFor(Notepad));
    }

    [Fact]
    public void WindowRulesFollowListOrderThenGroups()
    {
        using var desktop = new Desktop();
        var config = AppConfig.CreateDefault(desktop.ConfigPath);
        var rules = new WindowRulePlugin();
        // With the Chinese list emptied, nothing matches at first.
        config.ChineseWindows.Clear();

        Assert.False(rules.TryResolve(Notepad, config, out _));
        // Both groups match, and the first added wins with mode 2.
        config.Groups.Add(new CustomGroup { Rules = "class:*pad", Mode = 2 });
        config.Groups.Add(new CustomGroup { Rules = "exe:notepad", Mode = 1 });
        Assert.True(rules.TryResolve(Notepad, config, out var mode));
        Assert.Equal(2, mode);
        // Lists are checked before groups. The alphanumeric list wins over the English one, even
        // though both match here.
        config.EnglishWindows.Add("title:记事本");
        config.ChineseEnglishWindows.Add("exe:notepad");
        rules.TryResolve(Notepad, config, out mode);
        Assert.Equal(1, mode);
        // The Chinese list is checked first of all, giving 0.
        config.ChineseWindows.Add("exe:notepad");
        rules.TryResolve(Notepad, config, out mode);
        Assert.Equal(0, mode);
    }
}
