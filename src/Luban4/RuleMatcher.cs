/*
 * Decides whether a window, captured as a WindowSnapshot of handle, process, class and title,
 * matches a user rule line, and builds a rule line for a given window. Matches tries each
 * |-separated part in turn and succeeds on the first hit. Parts with exe: or class: must match the
 * whole value. Parts with title: or uwp:, and parts without a prefix, match a substring unless
 * they contain *.
 */
using System.Text.RegularExpressions;
using ArmDot.Client;

namespace Luban4;

public sealed class WindowSnapshot
{
    public nint Handle;
    public string Process = "";
    public string ClassName = "";
    public string Title = "";

    /// <summary>
    /// UWP windows share this host process, so its name alone cannot tell them apart.
    /// </summary>
    public bool IsUwpHost => Process.Equals("ApplicationFrameHost", StringComparison.OrdinalIgnoreCase);
    public bool IsEmpty => Handle == 0;
}

/// <summary>
/// 规则支持前缀：exe: / class: / title: / uwp:；不带前缀的规则匹配标题。
/// * 通配符可在任意位置使用。
/// </summary>
[VirtualizeCode]
public static class RuleMatcher
{
    public static bool Matches(string rule, WindowSnapshot w)
    {
        if (string.IsNullOrWhiteSpace(rule)) return false;
        // 多个条件用 | 分隔
        foreach (var raw in rule.Split('|'))
        {
            var r = raw.Trim();
            // Empty parts and parts starting with ; are skipped.
            if (r.Length == 0 || r.StartsWith(';')) continue;

            // A prefix with nothing after it yields null, so exe: alone falls through to the title
            // check as the literal text exe:.
            if (PrefixValue(r, "exe:") is { } exe) { if (Wildcard(exe, w.Process)) return true; continue; }
            if (PrefixValue(r, "class:") is { } cls) { if (Wildcard(cls, w.ClassName)) return true; continue; }
            if (PrefixValue(r, "title:") is { } title) { if (ContainsWildcard(title, w.Title)) return true; continue; }
            if (PrefixValue(r, "uwp:") is { } uwp) { if (ContainsWildcard(uwp, w.Title)) return true; continue; }

            if (ContainsWildcard(r, w.Title)) return true;
        }
        return false;
    }

    public static bool MatchesAny(IEnumerable<string> rules, WindowSnapshot w)
    {
        foreach (var r in rules)
            if (Matches(r, w)) return true;
        return false;
    }

    private static string? PrefixValue(string text, string prefix) =>
        text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) ? text[prefix.Length..].Trim() is { Length: > 0 } v ? v : null : null;

    private static bool ContainsWildcard(string pattern, string text)
    {
        // Without *, this is a case-insensitive substring test; with *, the whole title must
        // match, so title:*Word only matches titles ending in Word.
        if (!pattern.Contains('*')) return text.Contains(pattern, StringComparison.OrdinalIgnoreCase);
        return Wildcard(pattern, text);
    }

    private static bool Wildcard(string pattern, string text)
    {
        try
        {
            // Builds an anchored regex with every other character escaped: note* becomes ^note.*$
            // and matches notepad; any regex error yields false.
            var rx = new System.Text.StringBuilder("^");
            foreach (var c in pattern)
                rx.Append(c == '*' ? ".*" : Regex.Escape(c.ToString()));
            rx.Append('$');
            return Regex.IsMatch(text, rx.ToString(), RegexOptions.IgnoreCase);
        }
        catch { return false; }
    }

    public static string RuleFor(WindowSnapshot w)
    {
        // UWP windows use their title because their process is the shared host; otherwise the
        // process name is used, or the bare title when no process name is known.
        if (w.IsUwpHost && w.Title.Length > 0) return "uwp:" + w.Title;
        return w.Process.Length > 0 ? "exe:" + w.Process : w.Title;
    }
}
