using System.Windows;
using Fenrevel.Frontend;
using Microsoft.Web.WebView2.Wpf;

namespace beldedor.Views;

/// <summary>
/// WebView2 壳窗口（无 XAML）：承载 Fenrevel SPA（exe 旁 frontend/），经 FenrevelWebViewBridge 接
/// FenrevelBackend；后端事件 → Publish，影像根变更 → RemapImageRoot。
/// </summary>
public sealed class WebShellWindow : Window
{
    private readonly WebView2 _view = new();
    private FenrevelWebViewBridge? _bridge;

    public WebShellWindow()
    {
        Title = "BeldeDor";
        Width = 1280;
        Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = (System.Windows.Media.ImageSource)Application.Current.FindResource("FenrevelDeviceRender");
        Content = _view;
        // _bridge stays null until InitializeAsync runs, so closing a window that was never
        // initialized disposes nothing.
        Closed += (_, _) => _bridge?.Dispose();
    }

    /// <summary>WebView2 runtime 缺失时抛出，由 App 回退经典窗口。</summary>
    public async Task InitializeAsync(IFenrevelBackend backend, string frontendDirectory)
    {
        _bridge = new FenrevelWebViewBridge(_view, backend);
        backend.EventRaised += _bridge.Publish;
        backend.ImageRootChanged += _bridge.RemapImageRoot;
        // Only the starting image root is passed here. Later changes reach the bridge through the
        // RemapImageRoot handler attached above.
        await _bridge.InitializeAsync(frontendDirectory, backend.ImageRootDirectory);
    }
}
