/*
 * Stand-in for Application.SetHighDpiMode and the HighDpiMode value it is given, which Windows
 * Forms has only from .NET Core 3.0 on; net48 and Mono lack them. The call changes nothing and
 * reports false, as the real one does when the mode cannot be set.
 */
namespace System.Windows.Forms;

public enum HighDpiMode
{
    PerMonitorV2 = 3,
}

internal static class HighDpiModeShim
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
