/*
 * Installs three process-wide exception hooks, then registers the custom window frame and icon
 * before normal startup runs. Each caught exception is appended to one crash file in the temp
 * folder, under a header with the timestamp and the hook's name. UI-thread exceptions are marked
 * handled so the app keeps running, and the main window shows a banner. Unobserved task exceptions
 * are marked observed. AppDomain exceptions are only logged.
 */
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Obvitia.Windows;

public partial class App : Application
{
    // 崩溃落盘路径：忙-退出偶发的「进程静默死掉、再启动却正常」——没有日志就只能猜。
    // %TEMP% 而非工作目录可写——MSIX 下工作目录在安装目录（WriteAllText 静默失败，日志吞了）。
    public static readonly string CrashLogPath = Path.Combine(Path.GetTempPath(), "obvitia-crash.txt");

    /// <summary>
    /// The hooks are attached before base.OnStartup, so exceptions raised by Startup handlers are
    /// already covered.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // 忙时的拉字/重绘在热路径里抛未处理异常，会直接杀进程且不留痕迹——
        // 落盘异常类型与堆栈，verdict 与 spec 分开，异常归因优先（见 Rust 侧
        // 热路径的同一条纪律）。
        DispatcherUnhandledException += (_, args) =>
        {
            LogCrash("DispatcherUnhandledException", args.Exception);
            args.Handled = true;   // UI 线程没崩就不杀进程；给用户看见代价
            if (MainWindow is MainWindow main)
            {
                main.ShowCrashBanner("界面异常（已记录到 " + CrashLogPath + "）：" + args.Exception.Message);
            }
        };
        // This event cannot stop the process from terminating; it only leaves a record.
        // ExceptionObject can be a non-Exception, which becomes null and logs an empty body.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            LogCrash("AppDomainUnhandledException", args.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            LogCrash("UnobservedTaskException", args.Exception);
            // Marking the exception observed keeps the unobserved-task policy from escalating it.
            args.SetObserved();
        };
        ObvitiaWindowFrame.Register();
        ObvitiaWindowIcon.Register();
        base.OnStartup(e);
    }

    private static void LogCrash(string kind, Exception? ex)
    {
        try
        {
            // Appending rather than overwriting lets several crashes accumulate in the same file.
            File.AppendAllText(
                CrashLogPath,
                $"\n===== {DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {kind} =====\n{ex}\n");
        }
        catch (IOException)
        {
            // 记日志失败死掉就连「记录器也坏了」都看不到了。
        }
    }
}
