/*
 * Setting DesktopAlias drops all whitespace, including tabs and newlines, and cuts the result to
 * 40 characters (4 plus 36). The alias persists across stores, and Sender pairs it with the
 * platform name Windows.
 */
namespace DraneRa.Tests;

public class SenderTests
{
    [Fact]
    public void DesktopAliasIsCleanedStoredAndSent()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var store = new StateStore(Path.Combine(folder, "peers.json")) { DesktopAlias = "  工作\t电脑\n" + new string('长', 50) };
            var reloaded = new StateStore(Path.Combine(folder, "peers.json"));
            Assert.Equal("工作电脑" + new string('长', 36), reloaded.DesktopAlias);
            Assert.Equal(new DesktopSender("Windows", reloaded.DesktopAlias), reloaded.Sender);
        }
        finally { Directory.Delete(folder, true); }
    }
}
