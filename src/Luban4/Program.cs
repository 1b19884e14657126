/*
 * Starts the tray application. It logs unhandled exceptions, allows only one instance through a
 * named mutex, and creates the ini file beside the executable if it is missing. It relaunches
 * elevated when the config asks for admin rights, and opens settings soon after startup when given
 * --tab= or --settings.
 */
using System.Diagnostics;
using System.Security.Principal;

namespace Luban4;

internal static class Program
{
    private static Mutex? _mutex;

    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.ThreadException += (_, e) => WriteCrash(e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e)
            => WriteCrash(e.ExceptionObject as Exception);

        // The first instance creates and owns the mutex; a later instance sees createdNew as
        // false, shows the notice and exits.
        _mutex = new Mutex(true, "Luban4_ImeSwitch_5C1E7A", out bool createdNew);
        if (!createdNew)
        {
            MessageBox.Show("鲁班4号 已在运行。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        var basePath = AppContext.BaseDirectory;
        var configPath = Path.Combine(basePath, "鲁班4号.ini");
        if (!File.Exists(configPath)) AppConfig.CreateDefault(configPath);

        var config = new AppConfig(configPath);
        // The mutex is released first, and the elevated copy is started with the runas verb and the
        // same arguments; this process then exits whether or not the start succeeded; a declined
        // prompt throws, and the exception is swallowed.
        if (config.LaunchAdmin && !IsAdministrator())
        {
            _mutex.ReleaseMutex();
            _mutex.Dispose();
            try
            {
                Process.Start(new ProcessStartInfo(Path.Combine(basePath, "鲁班4号.exe"))
                {
                    Arguments = string.Join(" ", args.Select(a => "\"" + a + "\"")),
                    UseShellExecute = true,
                    Verb = "runas",
                });
            }
            catch
            {
            }
            return;
        }

        // "--tab=Rules" gives "Rules", because [6..] drops the six-character prefix.
        var tab = args.FirstOrDefault(a => a.StartsWith("--tab=", StringComparison.OrdinalIgnoreCase))?[6..];
        var app = new TrayApp(configPath);
        if (tab is not null || args.Any(a => a == "--settings" || a == "/settings"))
        {
            // A one-shot 700 ms timer opens settings only once the message loop is running; the
            // timer stops and disposes itself on its first tick.
            var kick = new System.Windows.Forms.Timer { Interval = 700 };
            kick.Tick += (_, _) =>
            {
                kick.Stop();
                kick.Dispose();
                app.OpenSettingsNow(tab);
            };
            kick.Start();
        }
        Application.Run(app);
        // Keeps the mutex reachable, and so held, until the message loop ends.
        GC.KeepAlive(_mutex);
    }

    internal static bool IsAdministrator()
    {
        try
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent())
                .IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure to query the identity counts as not administrator.
            return false;
        }
    }

    private static void WriteCrash(Exception? ex)
    {
        // Thrown objects that are not Exceptions arrive as null and are not logged.
        if (ex is null) return;
        try
        {
            // Appends one timestamped entry to a log file beside the executable.
            File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "鲁班4号.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] 异常：{ex}{Environment.NewLine}");
        }
        catch
        {
            // 排障日志不能成为崩溃二级原因。
        }
    }
}
