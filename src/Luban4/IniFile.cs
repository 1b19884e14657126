/*
 * Parses an INI file into sections of key/value pairs, both looked up case-insensitively, and
 * writes the whole file back with sections in first-seen order. AppConfig reads through Get,
 * GetInt, GetBool and GetItems, edits through Set, SetBool, SetItems and Remove, then calls Save.
 * Comment lines are lost on that round trip and replaced by a fixed header.
 */
using System.Text;

namespace Luban4;

/// <summary>
/// 保留节顺序和键顺序的 INI 读写器。
/// </summary>
internal sealed class IniFile
{
    /// <summary>
    /// Section names in order of first appearance, whether read or added; Save walks this list, so
    /// a section keeps its place when its values change.
    /// </summary>
    private readonly List<string> _order = [];
    private readonly Dictionary<string, Dictionary<string, string>> _sections = new(StringComparer.OrdinalIgnoreCase);

    public IniFile(string path)
    {
        // With no file, the instance stays empty and every Get returns its fallback.
        if (!File.Exists(path)) return;
        // Read errors are swallowed, keeping whatever was parsed up to that point.
        try
        {
            string current = "";
            foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(';') || line.StartsWith('#')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    current = line[1..^1].Trim();
                    // A repeated header merges into the existing section instead of replacing it.
                    if (!_sections.ContainsKey(current)) { _sections[current] = new(StringComparer.OrdinalIgnoreCase); _order.Add(current); }
                    continue;
                }
                var eq = line.IndexOf('=');
                // Lines before the first section, lines without '=', and lines starting with '='
                // are skipped. The split is at the first '=', so a=b=c gives key a and value b=c,
                // and a repeated key keeps its last value.
                if (eq <= 0 || current.Length == 0) continue;
                _sections[current][line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }
        catch { }
    }

    public string Get(string section, string key, string fallback = "") =>
        _sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : fallback;

    /// <summary>
    /// Missing or non-numeric values give the fallback.
    /// </summary>
    public int GetInt(string section, string key, int fallback) => int.TryParse(Get(section, key), out var v) ? v : fallback;

    public bool GetBool(string section, string key, bool fallback)
    {
        // Only an empty or missing value uses the fallback; any other text, such as yes, reads as
        // false.
        var v = Get(section, key);
        // 开关可写作 "1" 或 "true"
        return v.Length == 0 ? fallback : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
    }

    public void Set(string section, string key, string value)
    {
        if (!_sections.TryGetValue(section, out var s)) { s = _sections[section] = new(StringComparer.OrdinalIgnoreCase); _order.Add(section); }
        s[key] = value;
    }

    public void Remove(string section)
    {
        if (_sections.Remove(section)) _order.RemoveAll(n => n.Equals(section, StringComparison.OrdinalIgnoreCase));
    }

    public void SetBool(string section, string key, bool value) => Set(section, key, value ? "1" : "0");

    /// <summary>
    /// Returns the values in key order, ignoring the keys and dropping blank values; a missing
    /// section gives an empty array.
    /// </summary>
    public string[] GetItems(string section) =>
        _sections.TryGetValue(section, out var s) ? s.Values.Where(v => !string.IsNullOrWhiteSpace(v)).ToArray() : Array.Empty<string>();

    public void SetItems(string section, IEnumerable<string> values)
    {
        if (!_sections.TryGetValue(section, out var s)) { s = _sections[section] = new(StringComparer.OrdinalIgnoreCase); _order.Add(section); }
        // The old entries are cleared and keys are renumbered, so ["a", " ", "b"] becomes 1=a and
        // 2=b.
        s.Clear();
        int i = 1;
        foreach (var v in values)
        {
            var t = v.Trim();
            if (t.Length == 0) continue;
            s[$"{i}"] = t;
            i++;
        }
    }

    public void Save(string path)
    {
        var sb = new StringBuilder();
        sb.AppendLine("; 鲁班4号 配置文件");
        sb.AppendLine("; 规则写法：exe:程序.exe | class:窗口类名 | title:标题关键字 | uwp:UWP标题关键字");
        sb.AppendLine("; 也支持直接写标题关键字；* 为通配符；同一行用 | 分隔多条规则");
        sb.AppendLine();
        foreach (var name in _order)
        {
            sb.AppendLine($"[{name}]");
            if (_sections.TryGetValue(name, out var s))
                foreach (var kv in s) sb.AppendLine($"{kv.Key}={kv.Value}");
            sb.AppendLine();
        }
        // UTF8Encoding(true) writes a byte order mark, which the constructor's Encoding.UTF8 read
        // accepts.
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(true));
    }
}
