/*
 * Holds the user settings in memory and moves them to and from an INI file through IniFile. The
 * constructor parses the file at the given path. Input modes are stored 1-based in the file; they
 * become 0-based and clamped here, and Save adds one back. Window lists, custom groups and custom
 * actions are plain mutable lists. CopyFrom and Clone give an editable copy whose collections and
 * objects are separate from the source. CreateDefault writes a starter file and then loads it like
 * any other.
 */
using System.Text.RegularExpressions;
using ArmDot.Client;

namespace Luban4;

/// <summary>
/// 自定义窗口组。
/// </summary>
public sealed class CustomGroup
{
    /// <summary>
    /// Load falls back to 组 followed by the section number when the 名称 key is absent.
    /// </summary>
    public string Name = "";
    public string Rules = "";  // 一行多条，用 | 分隔：class:*编辑框* | exe:notepad
    public int Mode;           // 触发后切换到的输入法：0 中文 / 1 英文中文 / 2 英文
}

/// <summary>
/// One entry of the 自定义操作 section, held in the file as a single value of the form
/// group=trigger=mode=note.
/// </summary>
public sealed class CustomAction
{
    public int Group;          // 绑定到第几个自定义窗口组
    public string Trigger = "";
    /// <summary>
    /// 0-based in memory and clamped to 0..4 on load; Save writes it back plus one.
    /// </summary>
    public int Mode;
    public string Note = "";
}

public sealed class AppConfig
{
    // 0=中文  1=英文中文(中+英)  2=英文
    public const int ModeChinese = 0;
    public const int ModeChineseEnglish = 1;
    public const int ModeEnglish = 2;

    /// <summary>
    /// The file the config was loaded from; Save and Clone reuse it, and CopyFrom leaves it
    /// unchanged.
    /// </summary>
    public string Path { get; private set; }

    public bool AutoSwitch = true;
    public int DefaultMode = ModeChinese;
    public bool EnglishKeyboard;
    public int ImeToggleKey = 2;
    public bool AutoStart;
    public bool LaunchAdmin;
    public bool ShowTip = true;
    public int TipStyle = 1;
    public int TipMs = 1200;
    public int TipFontSize = 30;
    public int TipAnchor = 3;
    public int TipX = 50;
    public int TipY = 30;
    public int TipOffsetX;
    public int TipOffsetY;
    public int TipOpacity = 235;
    public string TipColorCn = "E8473D";
    public string TipColorCnEn = "2F7DE1";
    public string TipColorEn = "606978";
    public int RightShiftAction;
    public int LeftCtrlAction;
    public int RightCtrlAction;
    public int LeftAltAction;
    public int RightAltAction;
    public bool TrayShow = true;
    public int TrayDoubleClick;
    public string TrayIconStyle = "";
    public string TrayTipTemplate = "%名称%`n状态：%状态%`n自动切换：%自动切换%`n切换次数：%次数%";
    public string CursorStyle = "";
    public string CursorResolution = "1080";
    public int IdleResetSec;       // 0 关闭
    public int CapsMode;
    public int EnterInputContent;
    public bool HotkeyCompatible = true;
    public bool HotkeyListenOnly = true;
    public bool LeftClickShowIme;
    public int LeftShiftAction = 1;
    /// <summary>
    /// Keys are the HotkeyNames entries and F1..F12, compared case-insensitively; after Load every
    /// HotkeyNames key is present, possibly with an empty value, while an F key is present only
    /// when it has a binding.
    /// </summary>
    public readonly Dictionary<string, string> Hotkeys = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each list holds the values of one INI section in key order, with blank values dropped; Save
    /// writes them back numbered from 1.
    /// </summary>
    public readonly List<string> ChineseWindows = [];
    public readonly List<string> ChineseEnglishWindows = [];
    public readonly List<string> EnglishWindows = [];
    public readonly List<string> NoSwitchWindows = [];
    public readonly List<string> NoTipWindows = [];
    public readonly List<string> FocusControlWindows = [];
    public readonly List<string> HotkeyBlockWindows = [];
    public readonly List<string> NoTwiceSwitchWindows = [];
    public readonly List<string> LeftClickImeWindows = [];
    public readonly List<CustomGroup> Groups = [];
    public readonly List<CustomAction> Actions = [];
    public readonly List<string> DisabledPlugins = [];

    /// <summary>
    /// These serve both as INI key names and as keys of Hotkeys; Load and Save walk this array, so
    /// a name added here is loaded and saved with the rest.
    /// </summary>
    public static readonly string[] HotkeyNames =
    {
        "添加到中文窗口", "添加到英文中文窗口", "添加到英文输入法窗口",
        "从所有窗口移除", "切换中文", "切换英文中文", "切换英文输入法",
        "切换中英文(中文)", "切换中英文输入法", "显示当前输入法",
        "重置当前输入法", "暂停自动切换", "获取输入法代码"
    };

    /// <summary>
    /// A missing or unreadable file yields an empty IniFile, so every setting then takes Load's
    /// fallback.
    /// </summary>
    public AppConfig(string path)
    {
        Path = path;
        Load(new IniFile(path));
    }

    /// <summary>
    /// Called only from the constructor; the lists are appended to, so this relies on them starting
    /// empty.
    /// </summary>
    private void Load(IniFile ini)
    {
        AutoSwitch = ini.GetBool("基本设置", "自动切换", true);
        // The file stores modes 1-based: 1 gives ModeChinese and 3 gives ModeEnglish, while
        // out-of-range values such as 0 or 9 clamp to 0 or 2.
        DefaultMode = Math.Clamp(ini.GetInt("基本设置", "默认输入法", 1) - 1, ModeChinese, ModeEnglish);
        EnglishKeyboard = ini.GetBool("基本设置", "英文输入法用系统键盘", false);
        ImeToggleKey = Math.Clamp(ini.GetInt("基本设置", "备用切换键", 2), 0, 2);
        AutoStart = ini.GetBool("基本设置", "开机自启", false);
        LaunchAdmin = ini.GetBool("基本设置", "管理员启动", false);
        ShowTip = ini.GetBool("基本设置", "切换提示", true);
        // Clamps keep the choice-style settings in range; plain numbers such as TipMs or
        // TipOpacity are taken as written.
        TipStyle = Math.Clamp(ini.GetInt("基本设置", "提示样式", 1), 0, 3);
        TipMs = ini.GetInt("基本设置", "提示时间", 1200);
        TipFontSize = ini.GetInt("基本设置", "提示字号", 30);
        TipAnchor = Math.Clamp(ini.GetInt("基本设置", "提示固定位置", 3), 0, 5);
        // Both numbers must parse or the defaults 50,30 stay; values like 60 or a,5 are ignored as
        // a whole.
        var pos = ini.Get("基本设置", "提示位置", "50,30").Split(',');
        if (pos.Length == 2 && int.TryParse(pos[0], out var px) && int.TryParse(pos[1], out var py)) { TipX = px; TipY = py; }
        var off = ini.Get("基本设置", "提示偏移", "0,0").Split(',');
        // Each half is parsed on its own, and a failed TryParse writes 0 into its field, so x,5
        // gives an offset of 0,5.
        if (off.Length == 2) { _ = int.TryParse(off[0], out TipOffsetX); _ = int.TryParse(off[1], out TipOffsetY); }
        TipOpacity = ini.GetInt("基本设置", "提示透明度", 235);
        // An empty value splits into one element, so anything with fewer than three colors keeps
        // the default colors.
        var colors = ini.Get("基本设置", "提示颜色", "").Split('|');
        if (colors.Length >= 3) { TipColorCn = colors[0]; TipColorCnEn = colors[1]; TipColorEn = colors[2]; }
        TrayShow = ini.GetBool("基本设置", "托盘图标显示", true);
        TrayDoubleClick = ini.GetInt("基本设置", "托盘双击", 0);
        TrayIconStyle = ini.Get("基本设置", "托盘图标样式", "");
        // Passing the current field as the fallback keeps the built-in template when the key is
        // missing.
        TrayTipTemplate = ini.Get("基本设置", "托盘提示", TrayTipTemplate);
        CursorStyle = ini.Get("基本设置", "指针样式", "");
        CursorResolution = ini.Get("基本设置", "指针分辨率", "1080");
        IdleResetSec = ini.GetInt("高级设置", "定时重置秒", 0);
        CapsMode = ini.GetInt("高级设置", "切换时大小写", 0);
        EnterInputContent = ini.GetInt("高级设置", "切英文时上屏字符", 0);
        HotkeyCompatible = ini.GetBool("高级设置", "快捷键兼容", true);
        HotkeyListenOnly = ini.GetBool("高级设置", "热键不独占", true);
        LeftClickShowIme = ini.GetBool("高级设置", "左键显示输入法", false);
        LeftShiftAction = ini.GetInt("特殊热键", "左Shift", 1);
        RightShiftAction = ini.GetInt("特殊热键", "右Shift", 0);
        LeftCtrlAction = ini.GetInt("特殊热键", "左Ctrl", 0);
        RightCtrlAction = ini.GetInt("特殊热键", "右Ctrl", 0);
        LeftAltAction = ini.GetInt("特殊热键", "左Alt", 0);
        RightAltAction = ini.GetInt("特殊热键", "右Alt", 0);
        // Every name gets an entry, as an empty string when unbound.
        foreach (var k in HotkeyNames) Hotkeys[k] = ini.Get("热键设置", k, "");
        // Function-key bindings are added only when non-empty.
        for (int i = 1; i <= 12; i++)
        {
            var v = ini.Get("热键设置", "F" + i, "");
            if (v.Length > 0) Hotkeys["F" + i] = v;
        }
        ChineseWindows.AddRange(ini.GetItems("中文窗口"));
        ChineseEnglishWindows.AddRange(ini.GetItems("英文中文窗口"));
        EnglishWindows.AddRange(ini.GetItems("英文输入法窗口"));
        NoSwitchWindows.AddRange(ini.GetItems("切换屏蔽窗口"));
        NoTipWindows.AddRange(ini.GetItems("提示屏蔽窗口"));
        FocusControlWindows.AddRange(ini.GetItems("焦点控件窗口"));
        HotkeyBlockWindows.AddRange(ini.GetItems("热键屏蔽窗口"));
        NoTwiceSwitchWindows.AddRange(ini.GetItems("二次切换屏蔽窗口"));
        LeftClickImeWindows.AddRange(ini.GetItems("左键提示窗口"));
        DisabledPlugins.AddRange(ini.GetItems("插件"));
        foreach (var s in ini.GetItems("自定义操作"))
        {
            var p = s.Split('=');
            // Entries with fewer than three fields are dropped, and a non-numeric group or mode
            // becomes 0; a trigger containing '=' would shift the fields, and a note containing
            // '=' keeps only its first piece.
            if (p.Length >= 3)
                Actions.Add(new CustomAction { Group = int.TryParse(p[0], out var g) ? g : 0, Trigger = p[1].Trim(), Mode = Math.Clamp(int.TryParse(p[2], out var m) ? m - 1 : 0, 0, 4), Note = p.Length > 3 ? p[3].Trim() : "" });
        }

        // Sections 自定义窗口组1 to 30 are probed; any without 规则 is skipped, so gaps close up:
        // sections 1 and 3 become Groups[0] and Groups[1].
        for (int i = 1; i <= 30; i++)
        {
            var sec = "自定义窗口组" + i;
            var rules = ini.Get(sec, "规则", "");
            if (rules.Length == 0) continue;
            // Group modes are 1-based in the file and clamped to the three input modes.
            Groups.Add(new CustomGroup { Name = ini.Get(sec, "名称", "组" + i), Rules = rules, Mode = Math.Clamp(ini.GetInt(sec, "输入法", 1) - 1, ModeChinese, ModeEnglish) });
        }
    }

    /// <summary>
    /// Copies every setting except Path. The collections are cleared and refilled, and groups and
    /// actions are rebuilt as new objects, so later edits to either config do not reach the other.
    /// </summary>
    public void CopyFrom(AppConfig o)
    {
        AutoSwitch = o.AutoSwitch; DefaultMode = o.DefaultMode; AutoStart = o.AutoStart;
        LaunchAdmin = o.LaunchAdmin; EnglishKeyboard = o.EnglishKeyboard; ImeToggleKey = o.ImeToggleKey; ShowTip = o.ShowTip;
        TipStyle = o.TipStyle; TipMs = o.TipMs; TipFontSize = o.TipFontSize; TipAnchor = o.TipAnchor; TipX = o.TipX; TipY = o.TipY;
        TipOffsetX = o.TipOffsetX; TipOffsetY = o.TipOffsetY; TipOpacity = o.TipOpacity;
        TipColorCn = o.TipColorCn; TipColorCnEn = o.TipColorCnEn; TipColorEn = o.TipColorEn;
        TrayShow = o.TrayShow; TrayDoubleClick = o.TrayDoubleClick; TrayIconStyle = o.TrayIconStyle;
        TrayTipTemplate = o.TrayTipTemplate; CursorStyle = o.CursorStyle; CursorResolution = o.CursorResolution;
        IdleResetSec = o.IdleResetSec; CapsMode = o.CapsMode; EnterInputContent = o.EnterInputContent;
        HotkeyCompatible = o.HotkeyCompatible; HotkeyListenOnly = o.HotkeyListenOnly;
        LeftClickShowIme = o.LeftClickShowIme;
        LeftShiftAction = o.LeftShiftAction; RightShiftAction = o.RightShiftAction;
        LeftCtrlAction = o.LeftCtrlAction; RightCtrlAction = o.RightCtrlAction;
        LeftAltAction = o.LeftAltAction; RightAltAction = o.RightAltAction;
        Hotkeys.Clear(); foreach (var (k, v) in o.Hotkeys) Hotkeys[k] = v;
        Copy(o.ChineseWindows, ChineseWindows); Copy(o.ChineseEnglishWindows, ChineseEnglishWindows);
        Copy(o.EnglishWindows, EnglishWindows); Copy(o.NoSwitchWindows, NoSwitchWindows);
        Copy(o.NoTipWindows, NoTipWindows); Copy(o.FocusControlWindows, FocusControlWindows);
        Copy(o.HotkeyBlockWindows, HotkeyBlockWindows); Copy(o.NoTwiceSwitchWindows, NoTwiceSwitchWindows);
        Copy(o.LeftClickImeWindows, LeftClickImeWindows); Copy(o.DisabledPlugins, DisabledPlugins);
        Groups.Clear(); foreach (var g in o.Groups) Groups.Add(new CustomGroup { Name = g.Name, Rules = g.Rules, Mode = g.Mode });
        Actions.Clear(); foreach (var a in o.Actions) Actions.Add(new CustomAction { Group = a.Group, Trigger = a.Trigger, Mode = a.Mode, Note = a.Note });
    }

    private static void Copy(List<string> from, List<string> to) { to.Clear(); to.AddRange(from); }

    /// <summary>
    /// The constructor rereads the file, then CopyFrom replaces all of it, so the clone carries
    /// this instance's unsaved values rather than what is on disk.
    /// </summary>
    public AppConfig Clone() { var c = new AppConfig(Path); c.CopyFrom(this); return c; }

    /// <summary>
    /// Starts from the current file, so sections and keys not written here keep their values;
    /// comment lines are not kept, because IniFile drops them while parsing.
    /// </summary>
    public void Save()
    {
        var ini = new IniFile(Path);
        ini.SetBool("基本设置", "自动切换", AutoSwitch);
        // Modes are written back 1-based, the inverse of Load: DefaultMode 0 is stored as 1.
        ini.Set("基本设置", "默认输入法", (DefaultMode + 1).ToString());
        ini.SetBool("基本设置", "英文输入法用系统键盘", EnglishKeyboard);
        ini.Set("基本设置", "备用切换键", ImeToggleKey.ToString());
        ini.SetBool("基本设置", "开机自启", AutoStart);
        ini.SetBool("基本设置", "管理员启动", LaunchAdmin);
        ini.SetBool("基本设置", "切换提示", ShowTip);
        ini.Set("基本设置", "提示样式", TipStyle.ToString());
        ini.Set("基本设置", "提示时间", TipMs.ToString());
        ini.Set("基本设置", "提示字号", TipFontSize.ToString());
        ini.Set("基本设置", "提示固定位置", TipAnchor.ToString());
        // Written as x,y to match the split in Load.
        ini.Set("基本设置", "提示位置", $"{TipX},{TipY}");
        ini.Set("基本设置", "提示偏移", $"{TipOffsetX},{TipOffsetY}");
        ini.Set("基本设置", "提示透明度", TipOpacity.ToString());
        ini.Set("基本设置", "提示颜色", $"{TipColorCn}|{TipColorCnEn}|{TipColorEn}");
        ini.SetBool("基本设置", "托盘图标显示", TrayShow);
        ini.Set("基本设置", "托盘双击", TrayDoubleClick.ToString());
        ini.Set("基本设置", "托盘图标样式", TrayIconStyle);
        ini.Set("基本设置", "托盘提示", TrayTipTemplate);
        ini.Set("基本设置", "指针样式", CursorStyle);
        ini.Set("基本设置", "指针分辨率", CursorResolution);
        ini.Set("高级设置", "定时重置秒", IdleResetSec.ToString());
        ini.Set("高级设置", "切换时大小写", CapsMode.ToString());
        ini.Set("高级设置", "切英文时上屏字符", EnterInputContent.ToString());
        ini.SetBool("高级设置", "快捷键兼容", HotkeyCompatible);
        ini.SetBool("高级设置", "热键不独占", HotkeyListenOnly);
        ini.SetBool("高级设置", "左键显示输入法", LeftClickShowIme);
        ini.Set("特殊热键", "左Shift", LeftShiftAction.ToString());
        ini.Set("特殊热键", "右Shift", RightShiftAction.ToString());
        ini.Set("特殊热键", "左Ctrl", LeftCtrlAction.ToString());
        ini.Set("特殊热键", "右Ctrl", RightCtrlAction.ToString());
        ini.Set("特殊热键", "左Alt", LeftAltAction.ToString());
        ini.Set("特殊热键", "右Alt", RightAltAction.ToString());
        // Unbound names are written with empty values so each key stays in the file; F1..F12 are
        // written the same way.
        foreach (var k in HotkeyNames) ini.Set("热键设置", k, Hotkeys.GetValueOrDefault(k, ""));
        for (int i = 1; i <= 12; i++) ini.Set("热键设置", "F" + i, Hotkeys.GetValueOrDefault("F" + i, ""));
        // SetItems replaces each section and numbers its entries from 1, dropping blank ones.
        ini.SetItems("中文窗口", ChineseWindows);
        ini.SetItems("英文中文窗口", ChineseEnglishWindows);
        ini.SetItems("英文输入法窗口", EnglishWindows);
        ini.SetItems("切换屏蔽窗口", NoSwitchWindows);
        ini.SetItems("提示屏蔽窗口", NoTipWindows);
        ini.SetItems("焦点控件窗口", FocusControlWindows);
        ini.SetItems("热键屏蔽窗口", HotkeyBlockWindows);
        ini.SetItems("二次切换屏蔽窗口", NoTwiceSwitchWindows);
        ini.SetItems("左键提示窗口", LeftClickImeWindows);
        ini.SetItems("插件", DisabledPlugins);
        // Mode is written back plus one, so an action loaded from 2=^!q=3=note is written in that
        // same form under a fresh numeric key.
        ini.SetItems("自定义操作", Actions.Select(a => $"{a.Group}={a.Trigger}={a.Mode + 1}={a.Note}"));
        // Groups go to sections numbered 1 to Count in list order, whatever section number they
        // were read from; sections numbered above Count, up to 30, are removed.
        for (int i = 1; i <= Groups.Count; i++)
        {
            var sec = "自定义窗口组" + i;
            ini.Set(sec, "名称", Groups[i - 1].Name);
            ini.Set(sec, "规则", Groups[i - 1].Rules);
            ini.Set(sec, "输入法", (Groups[i - 1].Mode + 1).ToString());
        }
        for (int i = Groups.Count + 1; i <= 30; i++) ini.Remove("自定义窗口组" + i);
        ini.Save(Path);
    }

    /// <summary>
    /// Writes a starter configuration in the file's own 1-based format and saves it. It then builds
    /// the AppConfig by loading that file, so the defaults pass through the same parsing as a user
    /// file. Sections already in an existing file that are not written here are kept. Keys not
    /// written here, such as 提示固定位置 and 热键不独占, get Load's fallbacks.
    /// </summary>
    public static AppConfig CreateDefault(string path)
    {
        var ini = new IniFile(path);
        ini.SetBool("基本设置", "自动切换", true);
        ini.Set("基本设置", "默认输入法", "1");
        ini.SetBool("基本设置", "英文输入法用系统键盘", false);
        ini.Set("基本设置", "备用切换键", "0");
        ini.SetBool("基本设置", "开机自启", false);
        ini.SetBool("基本设置", "管理员启动", false);
        ini.SetBool("基本设置", "切换提示", true);
        ini.Set("基本设置", "提示样式", "1");
        ini.Set("基本设置", "提示时间", "1200");
        ini.Set("基本设置", "提示字号", "30");
        ini.Set("基本设置", "提示位置", "50,30");
        ini.Set("基本设置", "提示偏移", "0,0");
        ini.Set("基本设置", "提示透明度", "235");
        ini.Set("基本设置", "提示颜色", "E8473D|2F7DE1|606978");
        ini.SetBool("基本设置", "托盘图标显示", true);
        ini.Set("基本设置", "托盘双击", "0");
        ini.Set("基本设置", "托盘图标样式", "");
        ini.Set("基本设置", "托盘提示", "%名称%`n状态：%状态%`n自动切换：%自动切换%`n切换次数：%次数%");
        ini.Set("基本设置", "指针样式", "");
        ini.Set("基本设置", "指针分辨率", "1080");
        ini.Set("高级设置", "定时重置秒", "0");
        ini.Set("高级设置", "切换时大小写", "0");
        ini.Set("高级设置", "切英文时上屏字符", "0");
        ini.SetBool("高级设置", "快捷键兼容", true);
        ini.SetBool("高级设置", "左键显示输入法", false);
        ini.Set("特殊热键", "左Shift", "1");
        ini.Set("特殊热键", "右Shift", "0");
        ini.Set("特殊热键", "左Ctrl", "0");
        ini.Set("特殊热键", "右Ctrl", "0");
        ini.Set("特殊热键", "左Alt", "0");
        ini.Set("特殊热键", "右Alt", "0");
        ini.Set("热键设置", "添加到中文窗口", "^!1");
        ini.Set("热键设置", "添加到英文中文窗口", "^!2");
        ini.Set("热键设置", "添加到英文输入法窗口", "^!3");
        ini.Set("热键设置", "从所有窗口移除", "^!4");
        ini.Set("热键设置", "切换中文", "^!5");
        ini.Set("热键设置", "切换英文中文", "^!6");
        ini.Set("热键设置", "切换英文输入法", "^!7");
        ini.Set("热键设置", "切换中英文(中文)", "^!8");
        ini.Set("热键设置", "切换中英文输入法", "");
        ini.Set("热键设置", "显示当前输入法", "^!9");
        ini.Set("热键设置", "重置当前输入法", "^!0");
        ini.Set("热键设置", "暂停自动切换", "");
        ini.Set("热键设置", "获取输入法代码", "");
        // Each array element becomes one numbered entry of its section.
        ini.SetItems("中文窗口", ["exe:Weixin", "exe:WeChat", "exe:QQ", "exe:DingTalk", "exe:Feishu", "exe:wps", "exe:WINWORD"]);
        ini.SetItems("英文中文窗口", Array.Empty<string>());
        ini.SetItems("英文输入法窗口", ["exe:explorer", "exe:cmd", "exe:powershell", "exe:WindowsTerminal", "exe:taskmgr", "exe:Rhino", "exe:acad", "exe:ZWCAD", "exe:Code"]);
        ini.SetItems("切换屏蔽窗口", ["exe:Xshell", "exe:YoudaoDict", "class:MultitaskingViewFrame"]);
        ini.SetItems("提示屏蔽窗口", ["class:MultitaskingViewFrame"]);
        ini.SetItems("焦点控件窗口", ["exe:Xshell", "exe:Steam"]);
        ini.SetItems("热键屏蔽窗口", Array.Empty<string>());
        ini.SetItems("二次切换屏蔽窗口", Array.Empty<string>());
        ini.SetItems("左键提示窗口", Array.Empty<string>());
        ini.SetItems("插件", Array.Empty<string>());
        ini.SetItems("自定义操作", Array.Empty<string>());
        ini.Save(path);
        return new AppConfig(path);
    }
}
