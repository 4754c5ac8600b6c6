/*
 * Builds a modal message window entirely in code: an icon and a message in a grid, with a row of
 * buttons below, inside a bordered card. Show creates the window, runs it with ShowDialog, and
 * returns the result of the clicked button. If the window is closed without a click, it returns
 * DefaultResult instead. If building or showing the window throws, Show falls back to the standard
 * MessageBox. In every case, it then re-enables any application window that is still disabled.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;

namespace beldedor.Views;

/// <summary>
/// アプリの配色とアイコンで描画するメッセージダイアログ。
/// MessageBox と同じ呼び出し方で使え、表示に失敗した場合は MessageBox へフォールバックする。
/// </summary>
public class FenrevelDialog : Window
{
    /// <summary>
    /// Only a button click sets this. When _clicked is false, Show ignores it and uses
    /// DefaultResult.
    /// </summary>
    MessageBoxResult _result;
    bool _clicked;

    static readonly SolidColorBrush WarnSoft = new(Color.FromRgb(0xFC, 0xF1, 0xE3));  // bg.warnSoft
    static readonly SolidColorBrush WarnDeep = new(Color.FromRgb(0xB2, 0x5E, 0x09));  // state.warn
    static readonly SolidColorBrush ErrSoft = new(Color.FromRgb(0xFB, 0xE9, 0xE7));   // error アイコン面

    /// <summary>
    /// The constructor is private, so instances are created only through Show. FindResource throws
    /// if a key is missing, and Show's catch block turns that into the MessageBox fallback.
    /// </summary>
    FenrevelDialog(string message, string caption, MessageBoxButton buttons, MessageBoxImage image)
    {
        // TryFindResource returns null for a missing or non-string resource, so the literal name
        // is used in that case.
        Title = string.IsNullOrWhiteSpace(caption)
            ? TryFindResource("AppName") as string ?? "BeldeDor"
            : caption;
        Width = 440;
        MinWidth = 360;
        // The width is fixed and the height follows the content. The message area is capped at
        // 320, so a long message scrolls instead of stretching the window.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        // ウィンドウ全面をアプリ背景色にする
        Background = (Brush)FindResource("AppBgBrush");
        Icon = (ImageSource)FindResource("FenrevelDeviceRender");

        var ink = (Brush)FindResource("InkBrush");
        var accent = (Brush)FindResource("AccentDarkBrush");
        string icon;
        Brush iconBg, iconFg;
        // Stop and Hand share Error's enum value, and Exclamation shares Warning's, so they take
        // those cases. None, Information and Asterisk use the default case.
        switch (image)
        {
            case MessageBoxImage.Error:
                (icon, iconBg, iconFg) = ("\uEA39", ErrSoft, (Brush)FindResource("BadBrush"));
                break;
            case MessageBoxImage.Question:
                (icon, iconBg, iconFg) = ("\uE917", (Brush)FindResource("AccentSoftBrush"), accent);
                break;
            case MessageBoxImage.Warning:
                (icon, iconBg, iconFg) = ("\uE7BA", WarnSoft, WarnDeep);
                break;
            default:
                (icon, iconBg, iconFg) = ("\uE946", (Brush)FindResource("AccentSoftBrush"), accent);
                break;
        }

        var msgBlock = new TextBlock
        {
            Text = message,
            FontSize = 13.5,
            Foreground = ink,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetAutomationId(msgBlock, "FenrevelDialogMessage");
        var msgScroll = new ScrollViewer
        {
            Content = msgBlock,
            MaxHeight = 320,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalAlignment = VerticalAlignment.Center
        };

        // 角丸アイコン
        var iconBorder = new Border
        {
            Width = 38, Height = 38,
            CornerRadius = new CornerRadius(9),
            Background = iconBg,
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = icon,
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 18,
                Foreground = iconFg,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        var body = new Grid();
        // The auto column sizes to the 38-wide icon, and the star column takes the rest, so the
        // message wraps within the remaining width.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(msgScroll, 1);
        Grid.SetColumn(iconBorder, 0);
        body.Children.Add(msgScroll);
        body.Children.Add(iconBorder);

        var main = new StackPanel();
        main.Children.Add(body);

        // ボタン
        var specs = buttons switch
        {
            MessageBoxButton.OKCancel => new[] { (beldedor.Resources.Common.Dialog_Ok, MessageBoxResult.OK, true, false), (beldedor.Resources.Common.Dialog_Cancel, MessageBoxResult.Cancel, false, true) },
            MessageBoxButton.YesNo => new[] { (beldedor.Resources.Common.Dialog_Yes, MessageBoxResult.Yes, true, false), (beldedor.Resources.Common.Dialog_No, MessageBoxResult.No, false, true) },
            MessageBoxButton.YesNoCancel => new[] { (beldedor.Resources.Common.Dialog_Yes, MessageBoxResult.Yes, true, false), (beldedor.Resources.Common.Dialog_No, MessageBoxResult.No, false, false), (beldedor.Resources.Common.Dialog_Cancel, MessageBoxResult.Cancel, false, true) },
            _ => new[] { (beldedor.Resources.Common.Dialog_Ok, MessageBoxResult.OK, true, true) }
        };

        var btnPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0)
        };
        foreach (var (text, result, isDefault, isCancel) in specs)
        {
            var btn = new Button
            {
                Content = text,
                Width = 110,
                Height = 34,
                IsDefault = isDefault,
                IsCancel = isCancel,
                Margin = new Thickness(btnPanel.Children.Count == 0 ? 0 : 10, 0, 0, 0)
            };
            if (isDefault)
                btn.Style = (Style)FindResource("PriButtonStyle");
            // Each lambda captures its own result, because C# gives foreach variables a new
            // binding on every iteration.
            btn.Click += (_, _) =>
            {
                _clicked = true;
                _result = result;
                // Setting DialogResult closes the modal window, and ShowDialog then returns.
                // _clicked is set before this so Show sees it.
                DialogResult = true;
            };
            // Produces ids such as "FenrevelDialogOK" or "FenrevelDialogCancel" from the enum
            // name.
            AutomationProperties.SetAutomationId(btn, "FenrevelDialog" + result);
            btnPanel.Children.Add(btn);
        }
        main.Children.Add(btnPanel);

        var card = new Border
        {
            Background = (Brush)FindResource("PaperBrush"),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Margin = new Thickness(16),
            Padding = new Thickness(22, 22, 22, 22),
            Child = main
        };
        Content = card;
    }

    /// <summary>
    /// This is the result when the window closes without a button, for example from the close box
    /// or Alt+F4. YesNo gives No, OKCancel and YesNoCancel give Cancel, and anything else gives OK.
    /// </summary>
    static MessageBoxResult DefaultResult(MessageBoxButton buttons) => buttons switch
    {
        MessageBoxButton.YesNo => MessageBoxResult.No,
        MessageBoxButton.OKCancel or MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
        _ => MessageBoxResult.OK
    };

    /// <summary>System.Windows.MessageBox.Show と同シグネチャ・同語義のカスタム版</summary>
    public static MessageBoxResult Show(string message, string caption = "",
        MessageBoxButton buttons = MessageBoxButton.OK,
        MessageBoxImage image = MessageBoxImage.Information)
        => Show((Window?)null, message, caption, buttons, image);

    public static MessageBoxResult Show(Window? owner, string message, string caption,
        MessageBoxButton buttons, MessageBoxImage image)
    {
        // Null arguments are normalized so the constructor and the MessageBox fallback both
        // receive strings.
        message ??= "";
        caption ??= "";
        try
        {
            var dlg = new FenrevelDialog(message, caption, buttons, image) { Owner = owner };
            dlg.ShowDialog();
            // ShowDialog's own return value is ignored, and only a recorded button click decides
            // the result.
            return dlg._clicked ? dlg._result : DefaultResult(buttons);
        }
        catch
        {
            // The standard box gets the same arguments, and its result is returned in place of
            // this dialog's result.
            return MessageBox.Show(owner, message, caption, buttons, image);
        }
        finally
        {
            // This runs after both the dialog and the fallback. The empty catch absorbs anything
            // thrown here, such as Application.Current being null outside a running WPF
            // application.
            try
            {
                // 無効化されたまま残ったウィンドウを再有効化する
                foreach (Window w in Application.Current.Windows)
                    if (!w.IsEnabled)
                        w.IsEnabled = true;
            }
            catch { }
        }
    }
}
