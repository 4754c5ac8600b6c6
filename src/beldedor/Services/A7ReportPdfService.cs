/*
 * Turns report HTML into a PDF file. PrintAsync writes the HTML to a temporary UTF-8 file and
 * hosts WebView2 in a borderless off-screen window. RenderAsync navigates to that file and prints
 * it to PDF within a timeout. PrintAsync owns the window, the control and the temp file, and
 * releases them in finally. After cleanup it checks the output for its PDF header, so a missing or
 * truncated file also fails.
 */
using System.Text;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using beldedor.Resources;

namespace beldedor.Services;

/// <summary>
/// A7 报告 HTML → PDF：屏幕外隐藏窗口中的 WebView2 打开 HTML 临时文件，PrintToPdfAsync 落盘（A4，含背景）。
/// 失败抛 A7ReportData.A7ReportException（A7_* 文案）。须在 UI 线程调用；依赖 WPF 与 WebView2 运行时，
/// 服务层不经此路径。
/// </summary>
public static class A7ReportPdfService
{
    public static async Task PrintAsync(string html, string outputPath, Window? owner = null, int timeoutMs = 90_000)
    {
        // Probing the installed runtime version first turns a missing WebView2 runtime into a
        // localized report error before any window or file is created.
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (WebView2RuntimeNotFoundException) { throw new A7ReportData.A7ReportException(Messages.A7_NoRuntime); }

        // NavigateToString 限 2MB，内嵌字体的报告须走文件
        var tempHtml = Path.Combine(Path.GetTempPath(), $"a7-report-{Guid.NewGuid():N}.html");
        // UTF8Encoding(false) writes the file without a byte-order mark.
        File.WriteAllText(tempHtml, html, new UTF8Encoding(false));
        var view = new WebView2();
        var window = new Window
        {
            Owner = owner, Content = view, Width = 800, Height = 1100, Left = -20000, Top = -20000,
            WindowStyle = WindowStyle.None, ShowInTaskbar = false, ShowActivated = false,
        };
        try
        {
            // The window is shown so the hosted control lives in a real window. The -20000 offsets
            // keep it out of view, and it takes no focus or taskbar entry.
            window.Show();
            var work = RenderAsync(view, tempHtml, outputPath);
            // WhenAny races the render against the timer. With the default 90,000 ms, a render
            // still running after 90 s raises the timeout error. Otherwise awaiting work rethrows
            // any error from the render.
            if (await Task.WhenAny(work, Task.Delay(timeoutMs)) != work)
                throw new A7ReportData.A7ReportException(Messages.A7_Timeout);
            await work;
        }
        finally
        {
            window.Close();
            view.Dispose();
            try { File.Delete(tempHtml); } catch (IOException) { }
        }

        // 落盘自检：文件须存在且以 %PDF 开头
        var head = new byte[4];
        bool ok = File.Exists(outputPath);
        if (ok)
        {
            using var fs = File.OpenRead(outputPath);
            // Reading fewer than four bytes, or any other header, leaves ok false and raises the
            // QA error.
            ok = fs.Read(head, 0, 4) == 4 && Encoding.ASCII.GetString(head) == "%PDF";
        }
        if (!ok) throw new A7ReportData.A7ReportException(Messages.A7_QaFailed);
    }

    private static async Task RenderAsync(WebView2 view, string htmlPath, string outputPath)
    {
        // The browser environment keeps its user data in a "webview2" folder under the application
        // data path.
        var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(AppPaths.GetBaseDataPath(), "webview2"));
        await view.EnsureCoreWebView2Async(env);
        var navigated = new TaskCompletionSource<bool>();
        // The handler is attached before Navigate so the completion event cannot be missed. A
        // failed navigation reports false and raises the navigate error.
        view.CoreWebView2.NavigationCompleted += (_, e) => navigated.TrySetResult(e.IsSuccess);
        view.CoreWebView2.Navigate(new Uri(htmlPath).AbsoluteUri);
        if (!await navigated.Task)
            throw new A7ReportData.A7ReportException(Messages.A7_NavigateFailed);

        var settings = view.CoreWebView2.Environment.CreatePrintSettings();
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        settings.PageWidth = 8.27;   // A4（英寸）
        settings.PageHeight = 11.69;
        if (!await view.CoreWebView2.PrintToPdfAsync(outputPath, settings))
            throw new A7ReportData.A7ReportException(Messages.A7_PrintFailed);
    }
}
