/*
 * Names the three input modes and switches a window's input method to one of them: the Chinese
 * IME open in Chinese conversion (0), the Chinese IME open in alphanumeric conversion (1), or the
 * English keyboard layout (2).
 */
using System.Runtime.InteropServices;

namespace Luban4;

internal static class ImeEngine
{
    private const int WmInputLangChangeRequest = 0x50;
    private const int WmImeControl = 0x283;
    private const int ImcSetConversionMode = 2;
    private const int ImcSetOpenStatus = 6;
    private const int ImeCmodeChinese = 0x401;    // IME_CMODE_NATIVE | IME_CMODE_SYMBOL
    private const int ImeCmodeAlphanumeric = 0;
    private const uint KlfActivate = 1;

    [DllImport("imm32.dll")]
    private static extern nint ImmGetDefaultIMEWnd(nint hwnd);

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    private static extern nint SendMessage(nint hwnd, int msg, nint wParam, nint lParam);

    [DllImport("user32.dll", EntryPoint = "LoadKeyboardLayoutW", CharSet = CharSet.Unicode)]
    private static extern nint LoadKeyboardLayout(string layoutId, uint flags);

    public static string ModeText(int mode) => mode switch
    {
        AppConfig.ModeChinese => "中文",
        AppConfig.ModeChineseEnglish => "英文（中文输入法）",
        AppConfig.ModeEnglish => "英文输入法",
        _ => "未知",
    };

    public static void Apply(nint hwnd, int mode)
    {
        if (mode == AppConfig.ModeEnglish)
        {
            SendMessage(hwnd, WmInputLangChangeRequest, 0, LoadKeyboardLayout("00000409", KlfActivate));
            return;
        }
        // The Chinese layout comes back first, in case an earlier switch left the English one.
        SendMessage(hwnd, WmInputLangChangeRequest, 0, LoadKeyboardLayout("00000804", KlfActivate));
        var ime = ImmGetDefaultIMEWnd(hwnd);
        SendMessage(ime, WmImeControl, ImcSetOpenStatus, 1);
        SendMessage(ime, WmImeControl, ImcSetConversionMode,
            mode == AppConfig.ModeChinese ? ImeCmodeChinese : ImeCmodeAlphanumeric);
    }
}
