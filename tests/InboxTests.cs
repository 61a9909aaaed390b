namespace DraneRa.Tests;

public class InboxTests
{
    [Fact]
    public void SyncSmokePasses() => Assert.Equal(0, SyncSmoke.Run());
}
