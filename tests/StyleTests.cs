/*
 * NotificationStyle defaults to random, and a style that is set persists through new StateStore
 * instances. A stored style that is unknown or missing reads back as random.
 */
namespace DraneRa.Tests;

public class StyleTests
{
    [Fact]
    public void StoredStyleIsAKnownThemeOrRandom()
    {
        var folder = Directory.CreateTempSubdirectory();
        try
        {
            var peers = Path.Combine(folder.FullName, "peers.json");
            Assert.Equal("random", new StateStore(peers).NotificationStyle);
            new StateStore(peers).NotificationStyle = "terminal";
            Assert.Equal("terminal", new StateStore(peers).NotificationStyle);
            // For example, Path.ChangeExtension turns peers.json into peers.settings.json, the
            // settings file beside the peer list.
            var settings = Path.ChangeExtension(peers, "settings.json");
            File.WriteAllText(settings, """{"notifications":false,"notificationStyle":"future-style"}""");
            Assert.Equal("random", new StateStore(peers).NotificationStyle);
            File.WriteAllText(settings, """{"notifications":true}""");
            Assert.Equal("random", new StateStore(peers).NotificationStyle);
        }
        finally { folder.Delete(true); }
    }
}
