/*
 * WPF entry point. OnStartup builds the container once and stores it in the static Services.
 * Before any window opens it registers the UI-thread and process-wide crash handlers, both of
 * which depend on the TelemetryService taken from that container. It then prefers the web shell
 * and runs the classic modal flow only when the shell reports failure. MainWindow and ShutdownMode
 * are set only once a window has actually taken over, and the classic flow starts the session
 * services after its main window exists.
 */
using System.Windows;
using System.Windows.Threading;
using beldedor.Interfaces;
using beldedor.Models;
using beldedor.Resources;
using beldedor.Services;
using beldedor.Themes;
using beldedor.ViewModels;
using beldedor.Views;
using beldedor.WebUI;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace beldedor;

/// <summary>
/// 程序入口：AppStartup（非 WPF 步骤）→ 异常处理 → 皮肤 → WebShell（WebView2 SPA）；WebShell 起不来时
/// 回退经典窗口流程（激活 → 登录 → 必要时改密 → 主窗口）。任何启动失败：提示并以 1 退出。
/// </summary>
public partial class App : Application
{
    /// <summary>
    /// Null until AppStartup.Start returns in OnStartup; code that reads it earlier gets null.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// The container has to be built first, because both exception handlers and the theme step
    /// depend on services resolved from it.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            Services = AppStartup.Start();
            var telemetry = Services.GetRequiredService<TelemetryService>();
            DispatcherUnhandledException += (_, args) =>
            {
                Log.Error(args.Exception, "UI 线程未处理异常");
                telemetry.CaptureCrash(args.Exception);
                FenrevelDialog.Show(Messages.UnhandledException_Body, Messages.Caption_Error,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                // Marking the exception handled keeps the application running after the dialog
                // closes.
                args.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // ExceptionObject need not be an Exception, so it is wrapped to give logging and
                // crash capture an Exception in every case.
                var ex = args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString());
                Log.Fatal(ex, "未处理异常，程序即将退出");
                telemetry.CaptureCrash(ex);
                // The log is flushed before the blocking message box because the process ends once
                // this handler returns.
                Log.CloseAndFlush();
                MessageBox.Show(Messages.FatalException_Body, Messages.Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            };
            FenrevelTheme.Apply(false);
            telemetry.CaptureStartup();

            // A false result means no shell window is in use; the user gets a warning and the
            // classic flow continues in the same process.
            if (!await TryStartWebShellAsync())
            {
                FenrevelDialog.Show(Messages.WebShell_InitFailed_Body, Messages.Caption_Error,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                RunClassicFlow();
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "启动失败");
            Log.CloseAndFlush();
            MessageBox.Show($"{Messages.StartupFailed_Body}\n{ex.Message}", "BeldeDor", MessageBoxButton.OK, MessageBoxImage.Error);
            // Shutdown(1) ends the application with exit code 1.
            Shutdown(1);
        }
    }

    /// <summary>
    /// Returns false without creating a window when frontend/index.html is missing under the
    /// application directory. Otherwise it shows the shell as MainWindow before awaiting its
    /// initialisation with the FenrevelBackend and that folder. If initialisation throws,
    /// MainWindow is cleared and the shell closed before returning false.
    /// </summary>
    private async Task<bool> TryStartWebShellAsync()
    {
        var frontend = Path.Combine(AppContext.BaseDirectory, "frontend");
        if (!File.Exists(Path.Combine(frontend, "index.html")))
        {
            Log.Warning("前端目录缺失：{Dir}", frontend);
            return false;
        }
        var shell = new WebShellWindow();
        try
        {
            MainWindow = shell;
            shell.Show();
            await shell.InitializeAsync(Services.GetRequiredService<FenrevelBackend>(), frontend);
            // Set only after initialisation succeeds, so closing this window ends the application
            // from then on.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "WebShell 初始化失败，回退经典界面");
            MainWindow = null;
            shell.Close();
            return false;
        }
    }

    /// <summary>经典流程：未激活先激活 → 登录 → 需改密则改密 → 主窗口 → 启动会话服务。</summary>
    private void RunClassicFlow()
    {
        // The activation dialog is shown only when the device is not yet activated; login follows
        // either way.
        if (!Services.GetRequiredService<ActivationService>().IsActivated)
            new ActivationWindow(Services.GetRequiredService<ActivationViewModel>()).ShowDialog();

        var login = Services.GetRequiredService<LoginViewModel>();
        bool loggedIn = false;
        User? mustChange = null;
        // View-model events raised while the modal dialogs run set these locals, which are read
        // after each ShowDialog returns.
        login.LoginSucceeded += () => loggedIn = true;
        login.ChangePasswordRequired += u => mustChange = u;
        new LoginWindow(login).ShowDialog();
        // When login reports that a password change is required, the change dialog runs for that
        // user's id, and its success also sets loggedIn.
        if (mustChange != null)
        {
            var change = Services.GetRequiredService<ChangePasswordViewModel>();
            change.UserId = mustChange.Id;
            change.Succeeded += () => loggedIn = true;
            new ChangePasswordWindow(change).ShowDialog();
        }
        // If no dialog reports success, the app shuts down without creating a main window.
        if (!loggedIn)
        {
            Shutdown();
            return;
        }

        // 先建主窗口（设置页 VM 订阅算法状态），再启会话服务，否则闸门拒绝事件无人收到。
        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        // 与网页端登录一致：会话级服务（各自幂等）。
        try
        {
            // All three starts share one try, so if one throws, the ones after it are skipped;
            // only a warning is logged and the main window still opens.
            Services.GetRequiredService<AlgorithmProcessService>().Start();
            Services.GetRequiredService<SyncService>().Start();
            Services.GetRequiredService<LicenseService>().StartReconcileTimer();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "登录后服务启动部分失败（不阻断会话）");
        }
        main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Flushes buffered log entries before the process ends.
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
