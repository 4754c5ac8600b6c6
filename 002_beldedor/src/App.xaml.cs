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
/// 程序入口：AppStartup（非 WPF 步驟）→ 異常處理 → 皮膚 → WebShell（WebView2 SPA）；WebShell 起不來時
/// 回退經典窗口流程（激活 → 登錄 → 必要時改密 → 主窗口）。任何啟動失敗：提示並以 1 退出。
/// </summary>
public partial class App : Application
{
    public static IServiceProvider Services { get; private set; } = null!;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            Services = AppStartup.Start();
            var telemetry = Services.GetRequiredService<TelemetryService>();
            DispatcherUnhandledException += (_, args) =>
            {
                Log.Error(args.Exception, "UI 線程未處理異常");
                telemetry.CaptureCrash(args.Exception);
                FenrevelDialog.Show(Messages.UnhandledException_Body, Messages.Caption_Error,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                args.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                var ex = args.ExceptionObject as Exception ?? new Exception(args.ExceptionObject?.ToString());
                Log.Fatal(ex, "未處理異常，程序即將退出");
                telemetry.CaptureCrash(ex);
                Log.CloseAndFlush();
                MessageBox.Show(Messages.FatalException_Body, Messages.Caption_Error, MessageBoxButton.OK, MessageBoxImage.Error);
            };
            TaskScheduler.UnobservedTaskException += (_, args) =>
            {
                Log.Warning(args.Exception, "未觀察的任務異常");
                args.SetObserved();
            };
            FenrevelTheme.Apply(false);
            telemetry.CaptureStartup();

            if (!await TryStartWebShellAsync())
            {
                FenrevelDialog.Show(Messages.WebShell_InitFailed_Body, Messages.Caption_Error,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                RunClassicFlow();
            }
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "啟動失敗");
            Log.CloseAndFlush();
            MessageBox.Show($"{Messages.StartupFailed_Body}\n{ex.Message}", "BeldeDor", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private async Task<bool> TryStartWebShellAsync()
    {
        var frontend = Path.Combine(AppContext.BaseDirectory, "frontend");
        if (!File.Exists(Path.Combine(frontend, "index.html")))
        {
            Log.Warning("前端目錄缺失：{Dir}", frontend);
            return false;
        }
        var shell = new WebShellWindow();
        try
        {
            MainWindow = shell;
            shell.Show();
            await shell.InitializeAsync(Services.GetRequiredService<FenrevelBackend>(), frontend);
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "WebShell 初始化失敗，回退經典界面");
            MainWindow = null;
            shell.Close();
            return false;
        }
    }

    /// <summary>經典流程：未激活先激活 → 登錄 → 需改密則改密 → 啟動會話服務 → 主窗口。</summary>
    private void RunClassicFlow()
    {
        if (!Services.GetRequiredService<ActivationService>().IsActivated)
            new ActivationWindow(Services.GetRequiredService<ActivationViewModel>()).ShowDialog();

        var login = Services.GetRequiredService<LoginViewModel>();
        bool loggedIn = false;
        User? mustChange = null;
        login.LoginSucceeded += () => loggedIn = true;
        login.ChangePasswordRequired += u => mustChange = u;
        new LoginWindow(login).ShowDialog();
        if (mustChange != null)
        {
            var change = Services.GetRequiredService<ChangePasswordViewModel>();
            change.UserId = mustChange.Id;
            change.Succeeded += () => loggedIn = true;
            new ChangePasswordWindow(change).ShowDialog();
        }
        if (!loggedIn)
        {
            Shutdown();
            return;
        }

        // 先建主窗口（設置頁 VM 訂閱算法狀態），再啟會話服務，否則閘門拒絕事件無人收到。
        var main = new MainWindow();
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;

        // 與網頁端登錄一致：會話級服務（各自冪等）。
        try
        {
            Services.GetRequiredService<AlgorithmProcessService>().Start();
            Services.GetRequiredService<SyncService>().Start();
            Services.GetRequiredService<LicenseService>().StartReconcileTimer();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "登錄後服務啟動部分失敗（不阻斷會話）");
        }
        main.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.CloseAndFlush();
        base.OnExit(e);
    }
}
