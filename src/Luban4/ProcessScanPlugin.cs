/*
 * Builds a settings page and a tray menu entry that list programs with visible top-level windows,
 * and moves their rules between the config's rule lists. Rescan calls Scan, which filters the
 * windows and merges them by executable or UWP title, then fills the grid and stores each row's
 * rule string in the row's Tag. The toolbar buttons call Assign or AssignShield. These read the
 * rules of the checked rows, remove each rule from all four lists, add it to the chosen list, and
 * then recompute the owner column. Every change goes only to the in-memory AppConfig given to
 * CreatePage, so the status text reminds the user to save. CreatePage must run first, because it
 * sets _config and _grid; until then the handlers return without doing anything.
 */
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ArmDot.Client;

namespace Luban4;

internal sealed class ProcessScanPlugin : ILubanPlugin, ISettingsContributor, ITrayContributor
{
    public string Id => "process-scan";
    public string Name => "程序扫描";
    public string Version => "1.0";
    public string Description => "列出正在运行的程序，勾选后一次性加入或移出输入法规则列表。";
    public string TabTitle => "扫描程序";

    private IPluginHost? _host;
    private DataGridView? _grid;
    private Label? _status;
    private AppConfig? _config;

    public void Attach(IPluginHost host) => _host = host;
    public void Detach() => _host = null;

    /// <summary>
    /// Yields no item while no host is attached. The click handler uses the host captured here, not
    /// the current _host field.
    /// </summary>
    public IEnumerable<ToolStripItem> CreateItems()
    {
        var host = _host;
        if (host is null) yield break;
        yield return new ToolStripMenuItem("扫描运行中的程序…", null,
            (_, _) => host.OpenSettings(TabTitle));
    }

    /// <summary>
    /// Keeps the config and host for the button handlers, and scans once at the end so the page
    /// opens already filled.
    /// </summary>
    public Control CreatePage(AppConfig config, IPluginHost host)
    {
        _config = config;
        _host = host;

        var page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0) };

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 84 };
        var hint = new Label
        {
            Text = "勾选要处理的程序，再点下方按钮一次性写入规则。窗口列表变化后点「重新扫描」刷新。",
            AutoSize = true,
            Location = new Point(4, 6),
            ForeColor = Color.FromArgb(60, 66, 78),
        };
        toolbar.Controls.Add(hint);

        // AddButton advances x past each new button, so the buttons line up left to right at y =
        // 32, under the hint; the extra 12 px separates rescanning from the list actions.
        int x = 4;
        AddButton(toolbar, "重新扫描", ref x, 32, (_, _) => Rescan());
        x += 12;
        // Assign treats 0, 1 and 2 as the Chinese, Chinese-IME English and English-IME lists, and
        // -1 as remove only.
        AddButton(toolbar, "加入中文", ref x, 32, (_, _) => Assign(AppConfig.ModeChinese));
        AddButton(toolbar, "加入英文（中文输入法）", ref x, 32, (_, _) => Assign(AppConfig.ModeChineseEnglish));
        AddButton(toolbar, "加入英文输入法", ref x, 32, (_, _) => Assign(AppConfig.ModeEnglish));
        AddButton(toolbar, "加入切换屏蔽", ref x, 32, (_, _) => AssignShield());
        AddButton(toolbar, "移出所有列表", ref x, 32, (_, _) => Assign(-1));

        _grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            BackgroundColor = Color.White,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            MultiSelect = true,
            BorderStyle = BorderStyle.FixedSingle,
        };
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Chk", HeaderText = "选择", FillWeight = 12 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Display", HeaderText = "程序 / 应用", ReadOnly = true, FillWeight = 26 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Kind", HeaderText = "类型", ReadOnly = true, FillWeight = 10 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Title", HeaderText = "当前窗口标题", ReadOnly = true, FillWeight = 32 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Owner", HeaderText = "当前归属", ReadOnly = true, FillWeight = 20 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Rule", HeaderText = "写入的规则", ReadOnly = true, FillWeight = 26 });

        var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 34 };
        _status = new Label
        {
            Text = "点「重新扫描」开始。",
            AutoSize = true,
            Location = new Point(4, 8),
            ForeColor = Color.FromArgb(20, 110, 190),
        };
        statusBar.Controls.Add(_status);

        // The Fill grid is added before the Top and Bottom panels, because WinForms docks the
        // controls added last first; the toolbar and status bar take their edges and the grid
        // fills what is left.
        page.Controls.Add(_grid);
        page.Controls.Add(toolbar);
        page.Controls.Add(statusBar);

        Rescan();
        return page;
    }

    private static void AddButton(Control parent, string text, ref int x, int y, EventHandler onClick)
    {
        var button = new Button
        {
            Text = text,
            Location = new Point(x, y),
            Height = 30,
            AutoSize = true,
            Padding = new Padding(10, 0, 10, 0),
        };
        button.Click += onClick;
        parent.Controls.Add(button);
        // Button width depends on its text, because of AutoSize and the 10 px side padding; 8 px
        // of spacing is added after each button.
        x += button.PreferredSize.Width + 8;
    }

    // ---------- 扫描 ----------

    private void Rescan()
    {
        if (_grid is null) return;
        var rows = Scan();
        _grid.Rows.Clear();
        foreach (var row in rows)
        {
            // Ownership is worked out against the config as it is at scan time.
            row.Owner = OwnerOf(row.Rule);
            int index = _grid.Rows.Add(false, row.Display, row.Kind, Truncate(row.Title, 80), row.Owner, row.Rule);
            // PickedRules and RefreshOwners read the full rule from Tag, not from the displayed
            // cells.
            _grid.Rows[index].Tag = row.Rule;
        }
        if (_status is not null) _status.Text = $"共发现 {rows.Count} 个程序。";
    }

    /// <summary>
    /// A 100-character title shows as its first 80 characters followed by "…".
    /// </summary>
    private static string Truncate(string text, int max) => text.Length <= max ? text : text[..max] + "…";

    /// <summary>
    /// Returns the label of the first list that holds an equivalent rule, checking Chinese,
    /// Chinese-IME English, English IME and then the switch shield, in that order. It returns an
    /// empty string when there is no config and "未分类" when no list matches. If a hand-edited config
    /// puts a rule in several lists, the earliest one wins.
    /// </summary>
    private string OwnerOf(string rule)
    {
        if (_config is null) return "";
        foreach (var (text, list) in new[]
                 {
                     ("中文", _config.ChineseWindows),
                     ("英文（中文输入法）", _config.ChineseEnglishWindows),
                     ("英文输入法", _config.EnglishWindows),
                 })
        {
            if (MatchesRuleList(list, rule)) return text;
        }
        if (MatchesRuleList(_config.NoSwitchWindows, rule)) return "切换屏蔽";
        return "未分类";
    }

    /// <summary>列表里是否已有等价目标（完全相同规则，或 exe: 忽略大小写相同）。</summary>
    private static bool MatchesRuleList(IEnumerable<string> list, string rule)
    {
        foreach (var existing in list)
        {
            // Fast path for a case-insensitive exact match; IsSameTarget also ignores surrounding
            // whitespace.
            if (existing.Equals(rule, StringComparison.OrdinalIgnoreCase)) return true;
            if (IsSameTarget(existing, rule)) return true;
        }
        return false;
    }

    /// <summary>
    /// Compares both rules after trimming and lower-casing them. For example, " EXE:Notepad.exe"
    /// and "exe:notepad.exe" both become "exe:notepad.exe" and count as the same target.
    /// </summary>
    private static bool IsSameTarget(string a, string b)
    {
        static string Normalize(string s) => s.Trim().ToLowerInvariant();
        a = Normalize(a);
        b = Normalize(b);
        if (a == b) return true;
        string? Exe(string s) => s.StartsWith("exe:") ? s[4..] : null;
        var ea = Exe(a);
        var eb = Exe(b);
        return ea is not null && eb is not null && ea == eb;
    }

    // ---------- 列表操作 ----------

    /// <param name="mode">0 中文 · 1 英文中文输入法 · 2 英文输入法 · -1 从所有列表移出</param>
    private void Assign(int mode)
    {
        if (_config is null || _grid is null) return;
        var rules = PickedRules();
        if (rules.Count == 0) { SetStatus("请先勾选程序。"); return; }

        foreach (var rule in rules)
        {
            // Removing the rule first leaves the chosen list as its only owner. For -1 nothing is
            // added back, so the rule ends up in no list at all, the shield list included.
            RemoveEverywhere(rule);
            if (mode == AppConfig.ModeChinese) AddUnique(_config.ChineseWindows, rule);
            else if (mode == AppConfig.ModeChineseEnglish) AddUnique(_config.ChineseEnglishWindows, rule);
            else if (mode == AppConfig.ModeEnglish) AddUnique(_config.EnglishWindows, rule);
        }
        SetStatus(mode < 0
            ? $"已从所有列表移出 {rules.Count} 项，记得点「保存」。"
            : $"已加入 {ImeEngine.ModeText(mode)} 列表 {rules.Count} 项，记得点「保存」。");
        // Updates the owner column of every row, not only the checked ones.
        RefreshOwners();
    }

    private void AssignShield()
    {
        if (_config is null || _grid is null) return;
        var rules = PickedRules();
        if (rules.Count == 0) { SetStatus("请先勾选程序。"); return; }

        foreach (var rule in rules)
        {
            // The shield is exclusive as well: the rule is taken out of the three mode lists
            // before it is added here.
            RemoveEverywhere(rule);
            AddUnique(_config.NoSwitchWindows, rule);
        }
        SetStatus($"已加入切换屏蔽 {rules.Count} 项，记得点「保存」。");
        RefreshOwners();
    }

    private List<string> PickedRules()
    {
        var rules = new List<string>();
        // Callers have already returned when _grid is null.
        foreach (DataGridViewRow row in _grid!.Rows)
        {
            if (row.IsNewRow) continue;
            bool chk;
            try
            {
                // A checkbox cell that has never been touched holds null, which counts as
                // unchecked; a value that cannot be converted also counts as unchecked.
                chk = Convert.ToBoolean(row.Cells["Chk"].Value ?? false);
            }
            catch
            {
                chk = false;
            }
            if (!chk) continue;
            // Uses the Tag rule first and falls back to the Rule cell's text; rows whose rule is
            // empty are skipped.
            var rule = row.Tag as string ?? row.Cells["Rule"].Value?.ToString() ?? "";
            if (rule.Length > 0) rules.Add(rule);
        }
        return rules;
    }

    private void RefreshOwners()
    {
        foreach (DataGridViewRow row in _grid!.Rows)
        {
            if (row.IsNewRow) continue;
            var rule = row.Tag as string ?? "";
            row.Cells["Owner"].Value = OwnerOf(rule);
        }
    }

    private void RemoveEverywhere(string rule)
    {
        foreach (var list in new[]
                 {
                     _config!.ChineseWindows,
                     _config.ChineseEnglishWindows,
                     _config.EnglishWindows,
                     _config.NoSwitchWindows,
                 })
        {
            // Matching through IsSameTarget also removes variants that differ only in letter case
            // or surrounding whitespace.
            list.RemoveAll(r => IsSameTarget(r, rule));
        }
    }

    private static void AddUnique(List<string> list, string rule)
    {
        // Only an existing entry that matches case-insensitively, without trimming, prevents the
        // add.
        if (!list.Any(r => r.Equals(rule, StringComparison.OrdinalIgnoreCase)))
            list.Add(rule);
    }

    private void SetStatus(string text)
    {
        if (_status is not null) _status.Text = text;
        // Every status change also asks the host to refresh the tray.
        _host?.RefreshTray();
    }

    // ---------- 枚举运行中的程序 ----------

    private sealed class ScanRow
    {
        /// <summary>
        /// Rule comes from RuleMatcher.RuleFor. Owner stays empty until Rescan fills it.
        /// </summary>
        public string Rule = "";
        public string Display = "";
        public string Kind = "";
        public string Title = "";
        public string Owner = "";
    }

    /// <summary>枚举可见顶层窗口，按「程序」或「UWP 应用」去重合并。</summary>
    private static List<ScanRow> Scan()
    {
        var rows = new List<ScanRow>();
        // Case-insensitive, so identities that differ only in letter case make one row.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var self = Process.GetCurrentProcess().ProcessName;

        Native.EnumWindows((hwnd, _) =>
        {
            try
            {
                // Invisible windows, untitled windows and tool windows are skipped. Index -20
                // reads the extended style, and 0x80 is its tool-window bit.
                if (!Native.IsWindowVisible(hwnd)) return true;
                if (Native.GetWindowTextLength(hwnd) == 0) return true;
                const int WsExToolWindow = 0x80;
                if ((Native.GetWindowLong(hwnd, -20) & WsExToolWindow) != 0) return true;
                var snapshot = Native.Snapshot(hwnd);
                // A snapshot with no process name cannot produce an executable rule, so the window
                // is skipped, and so are this program's own windows.
                if (snapshot.Process.Length == 0) return true;
                if (snapshot.Process.Equals(self, StringComparison.OrdinalIgnoreCase)) return true;
                var cls = snapshot.ClassName;
                // Skips the shell's desktop and taskbar windows.
                if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd")
                    return true;

                // UWP windows share a host process, so they are keyed by title; other windows are
                // keyed by process. Several windows of one program give a single row, taken from
                // the first window enumerated.
                var identity = snapshot.IsUwpHost ? "uwp:" + snapshot.Title : "exe:" + snapshot.Process;
                if (!seen.Add(identity)) return true;

                rows.Add(new ScanRow
                {
                    Rule = RuleMatcher.RuleFor(snapshot),
                    Display = snapshot.IsUwpHost ? snapshot.Title : snapshot.Process,
                    Kind = snapshot.IsUwpHost ? "UWP" : "程序",
                    Title = snapshot.Title,
                });
            }
            catch
            {
                // 单个窗口异常忽略，继续枚举
            }
            // Returning true keeps enumeration going, even after a window throws.
            return true;
        }, IntPtr.Zero);

        // Desktop programs come first and UWP apps after them, each group sorted by name
        // case-insensitively.
        return rows
            .OrderBy(r => r.Kind == "UWP" ? 1 : 0)
            .ThenBy(r => r.Display, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }
}
