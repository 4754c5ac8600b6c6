using System.Windows;
using Fenrevel.Frontend;
using Microsoft.Web.WebView2.Wpf;

namespace beldedor.Views;

/// <summary>
/// WebView2 殼窗口（無 XAML）：承載 Fenrevel SPA（exe 旁 frontend/），經 FenrevelWebViewBridge 接
/// FenrevelBackend；後端事件 → Publish，影像根變更 → RemapImageRoot。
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
        Closed += (_, _) => _bridge?.Dispose();
    }

    /// <summary>WebView2 runtime 缺失時拋出，由 App 回退經典窗口。</summary>
    public async Task InitializeAsync(IFenrevelBackend backend, string frontendDirectory)
    {
        _bridge = new FenrevelWebViewBridge(_view, backend);
        backend.EventRaised += _bridge.Publish;
        backend.ImageRootChanged += _bridge.RemapImageRoot;
        await _bridge.InitializeAsync(frontendDirectory, backend.ImageRootDirectory);
    }
}
