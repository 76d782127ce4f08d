/*
 * Shows a borderless, topmost popup near the lower-right corner of the work area, with a
 * sender-and-source line and a large one-time code. Clicking the code copies it and closes the
 * popup, while the × button only closes it. Each Present call creates and shows a new instance at
 * the same spot, so several popups overlap.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GalraLio;

public sealed class OtpNotificationWindow : Window
{
    private OtpNotificationWindow(string sender, string source, string code)
    {
        Width = 360;
        Height = 160;
        WindowStyle = WindowStyle.None;
        // Transparency together with WindowStyle None lets the rounded borders show without a
        // window frame.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        var area = SystemParameters.WorkArea;
        // Sits 16 px in from the right and bottom edges of the work area. For a 1920×1040 work
        // area, that gives Left 1544 and Top 864.
        Left = area.Right - Width - 16;
        Top = area.Bottom - Height - 16;
        var panel = new DockPanel { Margin = new Thickness(12), Background = Brushes.White };
        var body = new Border { Child = panel, Padding = new Thickness(20), Background = Brushes.White, CornerRadius = new CornerRadius(18), BorderBrush = new SolidColorBrush(Color.FromRgb(215, 225, 240)), BorderThickness = new Thickness(1) };
        Content = new Border { Child = body, BorderBrush = new SolidColorBrush(Color.FromRgb(195, 210, 235)), BorderThickness = new Thickness(1), Background = new SolidColorBrush(Color.FromRgb(246, 248, 252)), CornerRadius = new CornerRadius(18) };

        var close = new Button { Content = "×", Width = 26, Height = 26, Padding = new Thickness(0), FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(200, 214, 236)), Background = Brushes.Transparent, BorderThickness = new Thickness(0), Cursor = System.Windows.Input.Cursors.Hand };
        DockPanel.SetDock(close, Dock.Right);
        panel.Children.Add(close);
        var title = new TextBlock { Text = sender + " · " + source, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), FontSize = 12, FontFamily = new FontFamily("Microsoft YaHei UI") };
        DockPanel.SetDock(title, Dock.Top);
        panel.Children.Add(title);
        var button = new Button
        {
            Content = code,
            FontSize = 38,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Height = 72,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontFamily = new FontFamily("Consolas"),
            Margin = new Thickness(0, 6, 0, 4)
        };
        // This template replaces the default button chrome, so only the code text shows, with no
        // hover or pressed background.
        button.Template = (ControlTemplate)XamlReader.Parse("<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='Button'><Border Background='{TemplateBinding Background}' Padding='0,6'><ContentPresenter/></Border></ControlTemplate>");
        panel.Children.Add(button);

        var animation = new DoubleAnimation(Height, 160, TimeSpan.FromMilliseconds(220)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } };
        BeginAnimation(HeightProperty, animation);
        // A COMException from the clipboard is swallowed and the popup stays open, so the user can
        // click again.
        button.Click += (_, _) => { try { Clipboard.SetText(code); Close(); } catch (System.Runtime.InteropServices.COMException) { } };
        close.Click += (_, _) => Close();
        // Focusing the code button on load lets the keyboard activate it.
        Loaded += (_, _) => button.Focus();
    }

    /// <summary>
    /// Builds and shows a non-modal popup and returns at once; nothing keeps a reference to it.
    /// </summary>
    public static void Present(string sender, string source, string code) => new OtpNotificationWindow(sender, source, code).Show();
}
