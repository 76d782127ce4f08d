/*
 * Shows either a login form or a room view for a cloud client; Render switches between them based
 * on client.LoggedIn. Every element is built once in the constructor, and Render refills the
 * device cards, the recipient picker and the message history from client state. Render is queued
 * by the client's Changed event and also called after login, logout and finder requests. Buttons
 * share one wrapper that disables them while their async action runs and shows any exception. A
 * tray icon keeps the app running after the window closes, a timer polls ringing phones, and
 * incoming items appear as tray balloons or, for one-time codes, a separate popup.
 */
using System.Drawing.Imaging;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Threading;
using NotifyIcon = System.Windows.Forms.NotifyIcon;

namespace GalraLio;

public sealed class CloudWindow : Window
{
    /// <summary>
    /// Releases the native handle that Bitmap.GetHicon returns, because Icon.FromHandle does not
    /// take ownership of it.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(nint handle);

    /// <summary>
    /// Last state object from FindPhoneAsync for each device id. Its "ringing" flag drives polling
    /// and the enabled state of the buttons, and its "error" field feeds the hint. The entry is
    /// dropped when a request fails.
    /// </summary>
    private readonly Dictionary<string, JsonObject> finderStates = new();
    /// <summary>
    /// Exception message from the last failed finder request for each device. It is cleared when a
    /// new request starts for that id.
    /// </summary>
    private readonly Dictionary<string, string> finderErrors = new();
    /// <summary>
    /// Ids with a finder request in flight. Every finder call passes through Find, which uses this
    /// set as a per-device lock, so start, stop and status requests never overlap for one phone.
    /// </summary>
    private readonly HashSet<string> finderBusy = [];
    /// <summary>
    /// DispatcherTimer ticks on the UI thread, so the finder dictionaries are only touched from
    /// that thread and need no locking.
    /// </summary>
    private readonly DispatcherTimer finderTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Every tick asks for "status" on each phone whose stored state reports ringing. Polling for a
    /// phone continues until a response stops reporting ringing or a request fails. The timer stops
    /// when the window closes.
    /// </summary>
    private void SetupFinder()
    {
        finderTimer.Tick += async (_, _) =>
        {
            // While offline no polls are sent, and stored states stay as they are until an online
            // tick.
            if (!client.Online) { return; }
            // ToArray takes a snapshot of the ids, because awaiting Find writes to finderStates,
            // and enumerating the live dictionary would throw after that modification.
            foreach (var id in finderStates.Where(p => p.Value["ringing"]?.GetValue<bool>() == true).Select(p => p.Key).ToArray())
            {
                // The async tick handler can overlap with a later tick if a request takes longer
                // than two seconds; the busy check here and in Find keeps both from contacting the
                // same phone.
                if (!finderBusy.Contains(id)) { await Find(id, "status"); }
            }
        };
        finderTimer.Start();
        Closed += (_, _) => finderTimer.Stop();
    }

    /// <summary>
    /// Sends one finder action and stores the returned state. Render runs before the request so the
    /// start button shows its waiting label, and runs again in finally so the buttons are
    /// re-enabled. On failure the old state is removed and the message is kept, which also ends
    /// status polling for that phone.
    /// </summary>
    private async Task Find(string id, string action)
    {
        // HashSet.Add returns false when this id already has a request running, so a repeated
        // click or tick does nothing.
        if (!finderBusy.Add(id)) { return; }
        finderErrors.Remove(id);
        Render();
        try { finderStates[id] = await client.FindPhoneAsync(id, action); }
        catch (Exception error) { finderErrors[id] = error.Message; finderStates.Remove(id); }
        finally { finderBusy.Remove(id); Render(); }
    }

    /// <summary>
    /// Adds start and stop buttons and a hint line to one mobile device's card. Start is disabled
    /// while the phone rings so it is not rung twice, but stop stays enabled while ringing.
    /// </summary>
    private void AddFinder(StackPanel panel, JsonObject device)
    {
        // Each device object needs "id" and "online" entries; if either is missing, the
        // null-forgiving reads throw.
        var id = device["id"]!.GetValue<string>();
        // A device counts as online only when the client itself is online as well.
        var online = client.Online && device["online"]!.GetValue<bool>();
        var busy = finderBusy.Contains(id);
        var ringing = finderStates.GetValueOrDefault(id)?["ringing"]?.GetValue<bool>() == true;
        var start = Button(busy ? "等待手机确认…" : "寻找手机", () => Find(id, "start"), true);
        start.IsEnabled = online && !busy && !ringing;
        panel.Children.Add(start);
        var stop = Button("停止响铃", () => Find(id, "stop"), true);
        stop.IsEnabled = online && !busy;
        panel.Children.Add(stop);
        var state = finderStates.GetValueOrDefault(id);
        // The hint is chosen in this order: offline, busy, last exception, the state's error
        // field, then the ringing or idle note. For example, an online phone that is not busy,
        // with no error and a state of {ringing:true}, shows the ringing note.
        var hint = Text(!online ? "手机离线后不可寻找" : busy ? "正在联系手机" : finderErrors.GetValueOrDefault(id)
            ?? state?["error"]?.GetValue<string>() ?? (ringing ? "正在响铃 · 30 秒自动停止" : "响铃与震动 · 30 秒自动停止"), 12);
        hint.Margin = new Thickness(0, 8, 0, 0);
        panel.Children.Add(hint);
    }


    /// <summary>
    /// Owned by this window and disposed only in Quit.
    /// </summary>
    private readonly CloudClient client = new(null, null);
    private readonly StackPanel login = new();
    private readonly StackPanel list = new();
    private readonly StackPanel messages = new();
    private readonly Grid host = new();
    private readonly TextBox username = new();
    private readonly TextBox alias = new() { Text = Environment.MachineName };
    private readonly TextBox compose = new() { AcceptsReturn = true, MinHeight = 80, MaxHeight = 160, TextWrapping = TextWrapping.Wrap, MaxLength = 8000 };
    private readonly PasswordBox password = new();
    private readonly TextBlock status = Text("未登录", 13);
    /// <summary>
    /// Shown only on the login form. Button writes every caught exception here and to status.
    /// </summary>
    private readonly TextBlock error = Text("", 13);
    private readonly TextBlock historyStatus = Text("", 12);
    /// <summary>
    /// Shows each Target's Label and yields its Id as the selected value. An empty Id is the
    /// all-phones entry.
    /// </summary>
    private readonly ComboBox target = new() { MinWidth = 160, MinHeight = 40, DisplayMemberPath = "Label", SelectedValuePath = "Id" };
    private readonly DockPanel room = new();
    private readonly NotifyIcon tray;
    private readonly CheckBox notify = new() { Content = "消息提醒", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Set only by Quit, so the Closing handler lets the window really close instead of hiding it.
    /// </summary>
    private bool quitting;
    /// <summary>
    /// Comma-joined message ids from the last history rebuild, which lets Render skip rebuilding
    /// when nothing changed. Logout clears it so the next session always redraws.
    /// </summary>
    private string historySignature = "";
    /// <summary>
    /// The login panel and the room panel both sit in host, and Render toggles them by visibility.
    /// The args are used only for the capture mode handled in Loaded.
    /// </summary>
    public CloudWindow(string[] args)
    {
        SetupFinder();
        Title = "fennotra-notify · 云端版";
        Width = 850;
        Height = 720;
        MinWidth = 700;
        MinHeight = 580;
        Background = Brush("#f3f5f8");
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 14;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var logo = new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png"));
        Icon = logo;
        // Registers an implicit style for every Button in this window: a flat rounded border that
        // fades to half opacity when disabled and to 0.85 under the mouse.
        Resources.Add(typeof(Button), XamlReader.Parse("<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\"><Setter Property=\"Template\"><Setter.Value><ControlTemplate TargetType=\"Button\"><Border Background=\"{TemplateBinding Background}\" CornerRadius=\"8\" Padding=\"{TemplateBinding Padding}\"><ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\"/></Border><ControlTemplate.Triggers><Trigger Property=\"IsEnabled\" Value=\"False\"><Setter Property=\"Opacity\" Value=\"0.5\"/></Trigger><Trigger Property=\"IsMouseOver\" Value=\"True\"><Setter Property=\"Opacity\" Value=\"0.85\"/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>") as Style);

        var root = new DockPanel { Margin = new Thickness(28) };
        Content = root;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 24) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new Image { Source = logo, Width = 32, Height = 32, Margin = new Thickness(0, 0, 12, 0) });
        header.Children.Add(Text("fennotra-notify  云端版", 21));
        var version = Text("1.2.0", 12);
        version.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(version);

        status.Margin = new Thickness(0, 16, 0, 0);
        DockPanel.SetDock(status, Dock.Bottom);
        root.Children.Add(status);
        // host is added last so it fills the space left after the docked header and status bar.
        root.Children.Add(host);

        login.MaxWidth = 360;
        login.VerticalAlignment = VerticalAlignment.Center;
        login.HorizontalAlignment = HorizontalAlignment.Center;
        login.Width = 360;
        login.Children.Add(Text("登录你的私有房间", 25));
        var subtitle = Text("同一账号的手机与电脑，随时传递。", 14);
        subtitle.Margin = new Thickness(0, 10, 0, 24);
        login.Children.Add(subtitle);
        Field("账号", username);
        Field("密码", password);
        Field("设备名", alias);
        // Exceptions from LoginAsync reach Button, which shows them. The password is cleared only
        // after a successful login.
        login.Children.Add(Button("登录", async () =>
        {
            error.Text = "";
            await client.LoginAsync(username.Text, password.Password, alias.Text);
            password.Clear();
            Render();
            // History is loaded after Render so the room appears before the request finishes.
            await client.LoadHistoryAsync();
        }));
        error.Foreground = Brush("#b91c1c");
        error.Margin = new Thickness(0, 10, 0, 0);
        login.Children.Add(error);
        host.Children.Add(login);

        host.Children.Add(room);
        var side = new DockPanel { Width = 210, Margin = new Thickness(0, 0, 22, 0) };
        DockPanel.SetDock(side, Dock.Left);
        room.Children.Add(side);
        var sideTop = new StackPanel();
        sideTop.Children.Add(Text("房间里的设备", 20));
        sideTop.Children.Add(Button("退出登录", async () => { await client.LogoutAsync(); historySignature = ""; Render(); }, true));
        sideTop.Margin = new Thickness(0, 0, 0, 18);
        DockPanel.SetDock(sideTop, Dock.Top);
        side.Children.Add(sideTop);
        side.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var chat = new DockPanel();
        room.Children.Add(chat);
        var tools = new DockPanel();
        DockPanel.SetDock(tools, Dock.Top);
        chat.Children.Add(tools);
        DockPanel.SetDock(notify, Dock.Right);
        tools.Children.Add(notify);
        tools.Children.Add(Text("会话记录", 23));
        var historyPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(historyPanel, Dock.Top);
        chat.Children.Add(historyPanel);
        var historyButtons = new StackPanel { Orientation = Orientation.Horizontal };
        historyButtons.Children.Add(Button("刷新历史", () => client.LoadHistoryAsync(true), true));
        var older = Button("更早记录", () => client.LoadHistoryAsync(false), true);
        older.Margin = new Thickness(8, 8, 0, 0);
        historyButtons.Children.Add(older);
        historyPanel.Children.Add(historyButtons);
        historyPanel.Children.Add(historyStatus);
        var composer = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        DockPanel.SetDock(composer, Dock.Bottom);
        chat.Children.Add(composer);
        composer.Children.Add(Text("发送到", 13));
        target.Margin = new Thickness(0, 7, 0, 10);
        composer.Children.Add(target);
        compose.Padding = new Thickness(12);
        composer.Children.Add(compose);
        composer.Children.Add(Button("发送文本", async () =>
        {
            // A null selection is sent as an empty id, the same value as the all-phones entry.
            await client.SendAsync(compose.Text, target.SelectedValue as string ?? "");
            compose.Clear();
            await client.LoadHistoryAsync(true);
            // Pending is read after the send; a non-zero count selects the saved-for-later message
            // instead of the sent one.
            status.Text = client.Pending > 0 ? "已保存，联网后自动发送" : "已发送到云端";
        }));
        chat.Children.Add(new ScrollViewer { Content = messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 18, 0, 0) });

        tray = new NotifyIcon { Text = "fennotra-notify 云端版", Visible = true };
        // The WinForms NotifyIcon needs a System.Drawing icon, so the same resource is decoded
        // again as a bitmap and converted through a native handle.
        using (var stream = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/logo.png")).Stream)
        using (var bitmap = new System.Drawing.Bitmap(stream))
        {
            var hicon = bitmap.GetHicon();
            using var icon = System.Drawing.Icon.FromHandle(hicon);
            // The tray gets a clone because icon is disposed at the end of the block and the
            // handle is destroyed right after.
            tray.Icon = (System.Drawing.Icon)icon.Clone();
            DestroyIcon(hicon);
        }
        var menu = new System.Windows.Forms.ContextMenuStrip();
        // Dispatcher.Invoke runs Restore and Quit on the window's thread whichever thread raises
        // the menu event.
        menu.Items.Add("打开云端版", null, (_, _) => Dispatcher.Invoke(Restore));
        menu.Items.Add("退出", null, (_, _) => Dispatcher.Invoke(Quit));
        tray.ContextMenuStrip = menu;
        tray.DoubleClick += (_, _) => Dispatcher.Invoke(Restore);
        tray.BalloonTipClicked += (_, _) => Dispatcher.Invoke(Restore);
        // InvokeAsync queues Render on the UI thread instead of running it on whatever thread
        // raises Changed.
        client.Changed += () => Dispatcher.InvokeAsync(Render);
        client.DeviceConnected += name => Dispatcher.InvokeAsync(() =>
        {
            // Unchecking the reminder box silences both this balloon and the notices for received
            // items.
            if (notify.IsChecked != true) { return; }
            tray.BalloonTipTitle = "手机已上线";
            tray.BalloonTipText = name + " · 最近 5 分钟内最多 5 条验证码会补入会话";
            tray.ShowBalloonTip(4000);
        });
        client.Received += item => Dispatcher.InvokeAsync(() =>
        {
            if (notify.IsChecked != true) { return; }
            // Items of kind "otp" open the code popup instead of a balloon. The "alias", "source"
            // and "text" fields must exist or the reads throw.
            if (item["kind"]!.GetValue<string>() == "otp")
            {
                OtpNotificationWindow.Present(item["alias"]!.GetValue<string>(), item["source"]!.GetValue<string>(), item["text"]!.GetValue<string>());
                return;
            }
            tray.BalloonTipTitle = item["alias"]!.GetValue<string>();
            var text = item["text"]!.GetValue<string>();
            // Keeps at most 180 characters: a 500-character text shows characters 0 to 179, and a
            // 20-character text shows in full.
            tray.BalloonTipText = text[..Math.Min(180, text.Length)];
            tray.ShowBalloonTip(5000);
        });
        // Closing only hides the window to the tray; the app keeps running until Quit sets
        // quitting.
        Closing += (_, e) => { if (!quitting) { e.Cancel = true; Hide(); } };
        // Render runs before client.Start so the correct panel is visible at once, and history
        // loads only if the client already reports a login. With the arguments "--capture <path>",
        // the 350 ms wait outlasts the 180 ms fade-in before the screenshot is saved and the app
        // quits.
        Loaded += async (_, _) =>
        {
            Render();
            client.Start();
            if (client.LoggedIn) { await client.LoadHistoryAsync(); }
            host.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            if (args.Length == 2 && args[0] == "--capture")
            {
                await Task.Delay(350);
                Capture(args[1]);
                Quit();
            }
        };
    }

    /// <summary>
    /// Adds a caption and its input to the login panel in call order, so the order of the Field
    /// calls sets the form layout.
    /// </summary>
    private void Field(string label, FrameworkElement field)
    {
        login.Children.Add(Text(label, 13));
        field.Margin = new Thickness(0, 6, 0, 16);
        if (field is TextBox box) { box.Padding = new Thickness(12); }
        if (field is PasswordBox passwordBox) { passwordBox.Padding = new Thickness(12); }
        login.Children.Add(field);
    }

    /// <summary>
    /// The click handler disables the button, awaits action and re-enables it in finally, so one
    /// button cannot start a second run while the first is pending. Exceptions are caught here and
    /// shown in both error and status. quiet selects the light variant.
    /// </summary>
    private Button Button(string text, Func<Task> action, bool quiet = false)
    {
        var button = new Button { Content = text, Padding = new Thickness(16, 11, 16, 11), MinHeight = 44, Margin = new Thickness(0, 8, 0, 0), Background = Brush(quiet ? "#e9eef7" : "#2563eb"), Foreground = quiet ? Brush("#2563eb") : Brushes.White, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try { await action(); }
            catch (Exception exception) { error.Text = exception.Message; status.Text = exception.Message; }
            finally { button.IsEnabled = true; }
        };
        return button;
    }

    /// <summary>
    /// Parses a hex colour such as "#2563eb". A malformed string makes ColorConverter throw.
    /// </summary>
    private static Brush Brush(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    private static TextBlock Text(string s, double size = 15) => new() { Text = s, FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#1e293b") };
    private void Restore() { Show(); WindowState = WindowState.Normal; Activate(); }
    /// <summary>
    /// quitting must be set before Close or the Closing handler would cancel. Disposing the tray
    /// removes its icon from the notification area.
    /// </summary>
    private void Quit() { quitting = true; client.Dispose(); tray.Dispose(); Close(); }

    /// <summary>
    /// The status lines are updated on every call. When logged in, every device card and the
    /// recipient list are recreated on each call, but messages are rebuilt only when the ordered id
    /// list changes.
    /// </summary>
    private void Render()
    {
        login.Visibility = client.LoggedIn ? Visibility.Collapsed : Visibility.Visible;
        room.Visibility = client.LoggedIn ? Visibility.Visible : Visibility.Collapsed;
        // For example, username u, status s and two pending items produce "u 的房间 · s · 2 条待发送".
        status.Text = (client.LoggedIn ? client.Username + " 的房间 · " : "") + client.Status + (client.Pending > 0 ? $" · {client.Pending} 条待发送" : "");
        historyStatus.Text = client.HistoryStatus;
        if (!client.LoggedIn) { return; }
        list.Children.Clear();
        // The all-phones entry is always first, so a send with no other choice goes to every
        // phone.
        var targets = new List<Target> { new("", "全部手机") };
        // The selection is read before ItemsSource is replaced. Below, it is restored if that id
        // is still listed, otherwise it falls back to all phones.
        var selected = target.SelectedValue as string ?? "";
        foreach (var node in client.Devices)
        {
            var device = node!.AsObject();
            var panel = new StackPanel();
            panel.Children.Add(Text(device["alias"]!.GetValue<string>(), 15));
            panel.Children.Add(Text($"{device["model"]!.GetValue<string>()} · {(device["online"]!.GetValue<bool>() ? "在线" : "离线")}", 12));
            // Only devices with role "mobile" get finder controls and appear as send targets.
            if (device["role"]!.GetValue<string>() == "mobile")
            {
                AddFinder(panel, device);
                targets.Add(new(device["id"]!.GetValue<string>(), device["alias"]!.GetValue<string>()));
            }
            list.Children.Add(new Border { Child = panel, Background = Brushes.White, CornerRadius = new CornerRadius(10), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 10) });
        }
        target.ItemsSource = targets;
        target.SelectedValue = targets.Any(t => t.Id == selected) ? selected : "";
        var history = client.History();
        // For example, ids a, b, c give "a,b,c"; an added or reordered message changes it. The
        // Count check forces the first build even when both signatures are empty.
        var signature = string.Join(',', history.Select(m => m["id"]!.GetValue<string>()));
        if (signature == historySignature && messages.Children.Count > 0) { return; }
        historySignature = signature;
        messages.Children.Clear();
        if (history.Count == 0)
        {
            var empty = Text("还没有收到消息\n在手机云端版登录同一个账号，\n收到的验证码会显示在这里。", 15);
            empty.Margin = new Thickness(12, 55, 12, 0);
            messages.Children.Add(empty);
        }
        // Reversed, so the last element of client.History() is shown at the top.
        foreach (var item in history.AsEnumerable().Reverse())
        {
            var text = item["text"]!.GetValue<string>();
            var panel = new StackPanel();
            panel.Children.Add(Text($"{item["alias"]!.GetValue<string>()} · {item["source"]!.GetValue<string>()}", 12));
            // "created" is Unix milliseconds, shown as local time.
            panel.Children.Add(Text(DateTimeOffset.FromUnixTimeMilliseconds(item["created"]!.GetValue<long>()).ToLocalTime().ToString("yyyy-MM-dd HH:mm"), 12));
            // A code is labelled historical when the item is flagged or its "expires" time in Unix
            // milliseconds has passed. The check runs only on a rebuild, so a code that expires
            // later keeps its old label until the history changes.
            if (item["kind"]!.GetValue<string>() == "otp" && (item["historical"]?.GetValue<bool>() == true || item["expires"]!.GetValue<long>() < DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            {
                panel.Children.Add(Text("历史验证码 · 请留意原短信有效期", 12));
            }
            if (item["kind"]!.GetValue<string>() == "otp")
            {
                // The code itself is a large copy button. If the clipboard call throws, Button
                // shows the message.
                var code = Button(text, () => { Clipboard.SetText(text); status.Text = "已复制验证码"; return Task.CompletedTask; }, true);
                code.FontSize = 30;
                panel.Children.Add(code);
            }
            else
            {
                var body = Text(text, 15);
                body.Margin = new Thickness(0, 10, 0, 0);
                panel.Children.Add(body);
            }
            panel.Children.Add(Button("复制", () => { Clipboard.SetText(text); status.Text = "已复制"; return Task.CompletedTask; }, true));
            var border = new Border { Child = panel, Padding = new Thickness(18), CornerRadius = new CornerRadius(12), Background = Brushes.White, Margin = new Thickness(0, 0, 0, 12) };
            messages.Children.Add(border);
            border.BeginAnimation(OpacityProperty, new DoubleAnimation(0.5, 1, TimeSpan.FromMilliseconds(150)));
        }
    }

    /// <summary>
    /// UpdateLayout first so ActualWidth and ActualHeight are current. The window is rendered at 96
    /// DPI into a bitmap of that size and written as a PNG, and File.Create overwrites any existing
    /// file at path.
    /// </summary>
    private void Capture(string path)
    {
        UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(path);
        encoder.Save(file);
    }

    /// <summary>
    /// Recipient choice for the target picker; an empty Id stands for all phones.
    /// </summary>
    private record Target(string Id, string Label);
}
