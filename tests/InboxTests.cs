/*
 * Runs the program's sync self-check and expects exit code zero.
 */
namespace DraneRa.Tests;

public class InboxTests
{
    [Fact]
    public void SyncSelfCheckPasses() => Assert.Equal(0, Program.SelfCheck(["--smoke-sync"]));
}
