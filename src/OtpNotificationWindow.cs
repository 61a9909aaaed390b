using System.Windows;

namespace DraneRa;

/// A borderless, topmost notice outside the taskbar that holds one verification-code card.
internal sealed partial class OtpNotificationWindow : Window
{
    public static bool TestOffscreen { get; set; }
    public NotificationCard Card { get; } = null!;

    public static OtpNotificationWindow Present(string phone, string source, string code, string style) =>
        throw new NotImplementedException();
}
