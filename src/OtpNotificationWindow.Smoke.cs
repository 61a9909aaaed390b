namespace DraneRa;

internal sealed partial class OtpNotificationWindow
{
    public Task AssertCopiedAsync(string code) => throw new NotImplementedException();

    public static Task SmokeAsync(string png) => throw new NotImplementedException();
}
