/*
 * Builds a themed verification-code notification card as a WPF Grid, and runs a UDP listener that
 * reports LAN devices announcing themselves. The card constructor puts a decorative canvas under a
 * three-row content grid. It picks decorations, fonts, alignment and colours by the theme's Id,
 * and exposes its copy button, close button and feedback text so the owner can attach handlers and
 * change the message. The listener binds a shared UDP port, filters each datagram through Valid,
 * throttles repeats per sender and awaits the callback once per accepted announcement, rebinding
 * after socket errors until cancelled.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

using Brushes = System.Windows.Media.Brushes;

namespace DraneRa;

internal sealed class NotificationCard : Grid
{
    public Button CopyButton { get; }
    public Button CloseButton { get; }
    public TextBlock Feedback { get; }
    public NotificationTheme Theme { get; }
    private static Brush B(string value) => NotificationThemes.Brush(value);
    /// <summary>
    /// Text blocks trim with an ellipsis and centre vertically, so long text is cut short instead
    /// of wrapping out of its fixed-height row.
    /// </summary>
    private static TextBlock Text(string value, double size, Brush ink, string font = "Microsoft YaHei UI") =>
        new() { Text = value, FontSize = size, Foreground = ink, FontFamily = new FontFamily(font), TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Swaps the default button chrome for a bare Border plus ContentPresenter, so the button shows
    /// only its content and its own Background.
    /// </summary>
    internal static Button PlainButton(object content, string name)
    {
        var button = new Button { Content = content, Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0), Cursor = Cursors.Hand };
        var border = new FrameworkElementFactory(typeof(Border));
        // The binding lets the button's Background reach the template's Border; without it,
        // setting Background on the button would show nothing.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = new(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Stretch); presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter); button.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        button.MouseEnter += (_, _) => button.Opacity = .8; button.MouseLeave += (_, _) => button.Opacity = 1;
        // The automation name gives screen readers a label, since the visible content may be an
        // image or a single symbol.
        System.Windows.Automation.AutomationProperties.SetName(button, name); return button;
    }
    public NotificationCard(NotificationTheme theme, string phone, string source, string code)
    {
        Theme = theme; MinHeight = 180; ClipToBounds = true; UseLayoutRounding = true;
        // Pixel and industrial themes get a 3 px edge; every other theme gets 1 px.
        var outer = new Border { Background = B(theme.Background), BorderBrush = B(theme.Edge), BorderThickness = new(theme.Id is "pixel" or "industrial" ? 3 : 1), CornerRadius = new(theme.Radius) };
        Children.Add(outer);
        var layers = new Grid { ClipToBounds = true, Margin = new(3) }; outer.Child = layers;
        // Clips the layers to a rounded rectangle once layout has produced ActualWidth and
        // ActualHeight. Math.Max keeps the corner radius from going negative, so a theme Radius of
        // 2 gives square corners.
        layers.SizeChanged += (_, _) => layers.Clip = new RectangleGeometry(new(0, 0, layers.ActualWidth, layers.ActualHeight), Math.Max(0, theme.Radius - 4), Math.Max(0, theme.Radius - 4));
        var decoration = new Canvas { IsHitTestVisible = false, ClipToBounds = true }; layers.Children.Add(decoration);
        void rect(double x, double y, double rectWidth, double rectHeight, string color, double opacity = 1)
        { var shape = new Rectangle { Width = rectWidth, Height = rectHeight, Fill = B(color), Opacity = opacity }; Canvas.SetLeft(shape, x); Canvas.SetTop(shape, y); decoration.Children.Add(shape); }
        void circle(double x, double y, double size, string color, double opacity)
        { var ellipse = new Ellipse { Width = size, Height = size, Fill = B(color), Opacity = opacity }; Canvas.SetLeft(ellipse, x); Canvas.SetTop(ellipse, y); decoration.Children.Add(ellipse); }
        // Decorations use fixed coordinates up to 400 by 180; anything past the card's real size
        // is clipped. Ids with no case here get no decoration.
        switch (theme.Id)
        {
            // Eight squares 14 px apart from x 234, so the last sits at 332, alternating opacity
            // .5 and .16.
            case "pixel": for (var i = 0; i < 8; i++) rect(234 + i * 14, 145, 8, 8, theme.Accent, i % 2 == 0 ? .5 : .16); rect(9, 12, 6, 6, theme.Accent); rect(9, 21, 6, 6, theme.Accent); break;
            case "coral": circle(260, 54, 122, "#F7BCAE", .65); circle(290, 80, 70, "#E88B7D", .45); break;
            // Draws a 24 px grid: 17 vertical lines from x 0 to 384 and 8 horizontal lines from y
            // 0 to 168, plus accent corner marks.
            case "cyber": for (var x = 0; x < 400; x += 24) rect(x, 0, 1, 180, "#76C5E4", .07); for (var y = 0; y < 180; y += 24) rect(0, y, 400, 1, "#76C5E4", .07); rect(12, 12, 32, 2, theme.Accent); rect(12, 12, 2, 18, theme.Accent); rect(310, 160, 32, 2, theme.Accent); break;
            // Aurora overwrites the theme's Background with a 25-degree gradient set after the
            // Border was created.
            case "aurora": outer.Background = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#342A57"), (Color)ColorConverter.ConvertFromString("#173C40"), 25); circle(236, -66, 210, "#C5A6FF", .1); circle(270, 60, 150, "#8CE3C5", .12); break;
            case "paper": rect(18, 47, 318, 1, "#CCC5B3"); rect(18, 133, 318, 1, "#CCC5B3"); break;
            case "mint": circle(275, -26, 110, "#C8E9D6", .65); circle(-28, 126, 80, "#C8E9D6", .65); break;
            case "neon": var frame = new Border { Width = 338, Height = 150, BorderThickness = new(1), BorderBrush = B("#AF76EC"), CornerRadius = new(8), Opacity = .55 }; Canvas.SetLeft(frame, 7); Canvas.SetTop(frame, 7); decoration.Children.Add(frame); break;
            case "terminal": rect(0, 0, 400, 43, "#24312A"); for (var i = 0; i < 3; i++) circle(16 + i * 13, 16, 5, "#A9C6B2", .8); break;
            case "industrial": rect(0, 0, 400, 44, "#F5D34C"); for (var i = 0; i < 16; i++) rect(i * 25, 164, 12, 8, "#25281F"); break;
        }
        // Rows hold the header (32 px), the code (the remaining space) and the feedback line (24
        // px).
        var content = new Grid { Margin = new Thickness(theme.Id == "pixel" ? 24 : 18, 9, 16, 14) }; content.RowDefinitions.Add(new() { Height = new(32) }); content.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) }); content.RowDefinitions.Add(new() { Height = new(24) });
        layers.Children.Add(content);
        var header = new Grid(); header.ColumnDefinitions.Add(new()); header.ColumnDefinitions.Add(new() { Width = new(30) }); content.Children.Add(header);
        // The tooltip repeats the full text because the trimmed label may cut it off.
        var sourceText = Text($"{phone} · {source}", 12, B(theme.Id == "industrial" ? "#34372A" : theme.Muted), "Microsoft YaHei UI"); sourceText.ToolTip = $"{phone} · {source}";
        if (theme.Id == "terminal") sourceText.Margin = new(44, 0, 0, 0);
        header.Children.Add(sourceText);
        CloseButton = PlainButton(Text("×", 21, B(theme.Id == "industrial" ? "#34372A" : theme.Muted), "Segoe UI"), "关闭验证码通知"); CloseButton.Width = 30; CloseButton.Height = 30; CloseButton.ToolTip = "关闭通知"; Grid.SetColumn(CloseButton, 1); header.Children.Add(CloseButton);
        var codeText = Text(code, theme.Id == "paper" ? 38 : 40, B(theme.Accent), theme.Typeface); codeText.FontWeight = theme.Id is "classic" or "coral" or "industrial" ? FontWeights.SemiBold : FontWeights.Normal;
        // Bitmap digits are used only when every character is an ASCII digit; any other code falls
        // back to the text block in the theme typeface.
        var row = theme.Id == "pixel" && code.All(char.IsAsciiDigit) ? PixelDigits(code, theme.Accent) : codeText;
        // The glow goes on codeText, which is the element shown for neon because only pixel swaps
        // in bitmap digits.
        if (theme.Id == "neon") codeText.Effect = new DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString(theme.Accent), BlurRadius = 12, ShadowDepth = 0, Opacity = .3 };
        // DownOnly lets a long code shrink to fit the row but never enlarges a short one.
        var codeHost = new Viewbox { Child = row, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = theme.Id is "aurora" or "paper" or "mint" ? HorizontalAlignment.Center : HorizontalAlignment.Left, Margin = new(0, 3, 0, 3) };
        CopyButton = PlainButton(codeHost, "复制验证码 " + code); CopyButton.ToolTip = "点击复制验证码"; Grid.SetRow(CopyButton, 1); content.Children.Add(CopyButton);
        // CopyButton must leave the grid before becoming the pill's Child, since an element can
        // have only one parent. The pill then takes row 1 in its place.
        if (theme.Id == "mint")
        {
            content.Children.Remove(CopyButton);
            var pill = new Border { Background = B("#197553"), CornerRadius = new(18), Padding = new(12, 0, 12, 0), Margin = new(0, 7, 0, 7), Child = CopyButton };
            codeText.Foreground = Brushes.White; Grid.SetRow(pill, 1); content.Children.Add(pill);
        }
        // The prompt symbol sits over the left of the code row, and the 22 px margin moves the
        // code past it. Turning off hit testing lets clicks on the symbol reach the copy button
        // under it.
        if (theme.Id == "terminal") { codeHost.Margin = new(22, 3, 0, 3); var cursor = Text(">", 22, B(theme.Accent), "Consolas"); Grid.SetRow(cursor, 1); cursor.IsHitTestVisible = false; content.Children.Add(cursor); }
        // Feedback starts with the copy hint, and the owner can replace its text after a copy.
        Feedback = Text("点击复制验证码", 12, B(theme.Muted), "Microsoft YaHei UI"); Feedback.HorizontalAlignment = theme.Id is "aurora" or "paper" or "mint" ? HorizontalAlignment.Center : HorizontalAlignment.Left; if (theme.Id == "paper") Feedback.FontStyle = FontStyles.Italic; Grid.SetRow(Feedback, 2); content.Children.Add(Feedback);
    }
    /// <summary>
    /// Draws digits as 6 px squares on a 7 px grid, 32 px per digit. The caller must pass only
    /// ASCII digits, because each character is used as an index into the font table.
    /// </summary>
    private static FrameworkElement PixelDigits(string value, string color)
    {
        // Each entry is a 15-character mask read three cells per row over five rows; a '1' fills a
        // cell.
        string[] font = ["111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001", "111100111001111", "111100111101111", "111001001001001", "111101111101111", "111101111001111"];
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
        {
            // Cell i of digit index goes to x = index*32 + (i%3)*7 and y = (i/3)*7. For example,
            // cell 7 of the second digit lands at (39, 14).
            for (var index = 0; index < value.Length; index++) for (var i = 0; i < 15; i++) if (font[value[index] - '0'][i] == '1') dc.DrawRectangle(B(color), null, new Rect(index * 32 + i % 3 * 7, i / 3 * 7, 6, 6));
        }
        // Height 34 covers five rows (4*7+6); the width for six digits is 6*32-11 = 181.
        return new Image { Source = new DrawingImage(drawing), Width = value.Length * 32 - 11, Height = 34, Stretch = Stretch.None, SnapsToDevicePixels = true };
    }
}

public static class OnlineListener
{
    /// <summary>
    /// Cancellation while receiving makes RunAsync return. A SocketException drops the socket and
    /// rebinds after a 5-second delay, with a fresh throttle table.
    /// </summary>
    public static async Task RunAsync(Func<System.Net.IPAddress, Task> found, CancellationToken ct, int port = 8766)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Turning off exclusive use and enabling ReuseAddress lets other sockets bind the
                // same port.
                using var udp = new System.Net.Sockets.UdpClient(System.Net.Sockets.AddressFamily.InterNetwork); udp.Client.ExclusiveAddressUse = false;
                udp.Client.SetSocketOption(System.Net.Sockets.SocketOptionLevel.Socket, System.Net.Sockets.SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Any, port));
                // Maps each sender address to the tick count of its last accepted announcement.
                var recent = new Dictionary<string, long>();
                while (!ct.IsCancellationRequested)
                {
                    var message = await udp.ReceiveAsync(ct);
                    if (!Valid(message.Buffer, message.RemoteEndPoint.Address)) continue;
                    var key = message.RemoteEndPoint.Address.ToString(); var now = Environment.TickCount64;
                    // Repeats within 900 ms are dropped without updating the time. With an entry
                    // at 1000, a packet at 1500 is ignored and one at 2000 is accepted.
                    if (recent.TryGetValue(key, out var previous) && now - previous < 900) continue;
                    // Entries older than 60 s are pruned before the cap check, so expired senders
                    // free room.
                    foreach (var stale in recent.Where(x => now - x.Value > 60_000).Select(x => x.Key).ToArray()) recent.Remove(stale);
                    // After 256 tracked senders, new addresses are ignored until old entries
                    // expire; known ones still update.
                    if (recent.Count >= 256 && !recent.ContainsKey(key)) continue; recent[key] = now;
                    // The callback is awaited before the next receive, so a slow handler delays
                    // later packets.
                    await found(message.RemoteEndPoint.Address);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (System.Net.Sockets.SocketException) { } await Task.Delay(5000, ct);
        }
    }
    /// <summary>
    /// Accepts only small IPv4 datagrams from private ranges that carry the expected JSON
    /// announcement.
    /// </summary>
    internal static bool Valid(byte[] bytes, System.Net.IPAddress address)
    {
        if (bytes.Length > 2048 || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
        var ip = address.GetAddressBytes(); if (ip[0] != 10 && !(ip[0] == 192 && ip[1] == 168) && !(ip[0] == 172 && ip[1] is >= 16 and <= 31)) return false;
        // A missing property, a wrong JSON kind, a version that does not fit Int32, or a
        // non-object root throws one of the caught exceptions and yields false. A null deviceId
        // fails Guid.TryParse.
        try { using var json = System.Text.Json.JsonDocument.Parse(bytes); var root = json.RootElement; return root.GetProperty("app").GetString() == "dranera" && root.GetProperty("version").GetInt32() == 1 && root.GetProperty("type").GetString() == "online" && Guid.TryParse(root.GetProperty("deviceId").GetString(), out _); }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { return false; }
    }
}
