using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace DraneRa;

/// A borderless, topmost notice outside the taskbar that holds one verification-code card.
internal sealed partial class OtpNotificationWindow : Window
{
    public static bool TestOffscreen { get; set; }
    // Read when a notice is made; the smoke lowers it to watch notices close themselves.
    internal static TimeSpan Lifetime = TimeSpan.FromSeconds(20);
    private const double Gap = 10;
    private static readonly Random random = new();
    // Open notices, oldest first: each one sits above the one before it.
    private static readonly List<OtpNotificationWindow> open = [];
    private readonly string code;
    private readonly DispatcherTimer timer;

    public NotificationCard Card { get; }

    private OtpNotificationWindow(NotificationTheme theme, string phone, string source, string code)
    {
        this.code = code;
        Title = "验证码"; Width = 368; Height = 180; ResizeMode = ResizeMode.NoResize;
        // Transparent, so the card's rounded corners show the desktop behind them.
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false; WindowStartupLocation = WindowStartupLocation.Manual;
        Card = new NotificationCard(theme, phone, source, code); Content = Card;
        Card.CopyButton.Click += async (_, _) => await CopyAsync();
        Card.CloseButton.Click += (_, _) => Close();
        timer = new DispatcherTimer { Interval = Lifetime };
        timer.Tick += (_, _) => Close();
        Closed += (_, _) => { timer.Stop(); open.Remove(this); Restack(); };
    }

    /// Shows a notice at the bottom right of the work area, above those already open. "random"
    /// is resolved here once, so the notice keeps one concrete theme.
    public static OtpNotificationWindow Present(string phone, string source, string code, string style)
    {
        var notice = new OtpNotificationWindow(NotificationThemes.Resolve(style, random), phone, source, code);
        open.Add(notice); Restack();
        notice.Show(); notice.timer.Start();
        return notice;
    }

    /// Puts every open notice in its place, so a closed one leaves no gap.
    private static void Restack()
    {
        var area = SystemParameters.WorkArea;
        for (var i = 0; i < open.Count; i++)
        {
            open[i].Left = TestOffscreen ? -20000 : area.Right - open[i].Width - Gap;
            open[i].Top = area.Bottom - (i + 1) * (open[i].Height + Gap);
        }
    }

    private async Task CopyAsync()
    {
        for (var attempt = 1; ; attempt++)
        {
            try { Clipboard.SetText(code); Card.Feedback.Text = "已复制验证码"; return; }
            // Another program may hold the clipboard open for a moment.
            catch (System.Runtime.InteropServices.ExternalException) when (attempt < 5) { await Task.Delay(100); }
            catch (System.Runtime.InteropServices.ExternalException) { Card.Feedback.Text = "剪贴板被占用，请再点一次"; return; }
        }
    }
}
