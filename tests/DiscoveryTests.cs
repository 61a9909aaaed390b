/*
 * A fake phone binds loopback UDP 8764, reads the nonce from the search request and replies with
 * eight offers and a truncated JSON datagram. The offers are one good offer, a repeat from the
 * same device on port 9000, and six that are each broken in one way. Only the repeated device may
 * survive, and its later port wins.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace DraneRa.Tests;

/// <summary>
/// xUnit runs tests in one collection one after another, so only one of them holds port 8764 at a
/// time.
/// </summary>
[Collection("udp 8764")]
public class DiscoveryTests
{
    [Fact]
    public async Task SearchKeepsOnlyWellFormedOffersToItsOwnNonce()
    {
        using var phone = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8764));
        var answering = Task.Run(async () =>
        {
            var request = await phone.ReceiveAsync();
            string nonce = JsonDocument.Parse(request.Buffer).RootElement.GetProperty("nonce").GetString()!;
            string good = Guid.NewGuid().ToString();
            object Offer(string deviceId, string? alias = "工作手机", long port = 8765, string? ownNonce = null) =>
                new { app = "dranera", version = 1, type = "offer", nonce = ownNonce ?? nonce, deviceId, alias, model = "Pixel", port };
            // The rejected offers have a stale nonce, a non-GUID id, port 80, a 41-character
            // alias, a null alias, and a port of 2^40.
            foreach (var offer in new[] { Offer(good), Offer(good, port: 9000), Offer(Guid.NewGuid().ToString(), ownNonce: "stale"),
                Offer("not-a-guid"), Offer(Guid.NewGuid().ToString(), port: 80), Offer(Guid.NewGuid().ToString(), new string('长', 41)),
                Offer(Guid.NewGuid().ToString(), alias: null), Offer(Guid.NewGuid().ToString(), port: 1L << 40) })
                await phone.SendAsync(JsonSerializer.SerializeToUtf8Bytes(offer), request.RemoteEndPoint);
            // This datagram is malformed JSON, and the search must skip it rather than fail.
            await phone.SendAsync("{"u8.ToArray(), request.RemoteEndPoint);
        });
        var found = await Discovery.SearchAsync(CancellationToken.None, IPAddress.Loopback);
        // Awaiting the fake phone brings up any exception it threw.
        await answering;
        var device = Assert.Single(found);
        Assert.Equal(("127.0.0.1", 9000), (device.Address, device.Port));
    }
}
