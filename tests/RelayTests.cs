using System.Net;
using DraneRa.Stubs;

namespace DraneRa.Tests;

// The phone relay stand-in binds UDP 8764, as does every test in this collection.
[Collection("udp 8764")]
public class RelayTests
{
    [Fact]
    public async Task FixtureSmokePassesAgainstThePhoneRelay()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var relay = PhoneRelay.Start(folder);
        Assert.Equal(0, await Task.Run(() => Program.SelfCheck(["--smoke-fixture", folder])));
    }

    [Fact]
    public async Task PairingRefusesBadCodesAndUnpairingEndsTheTokenAndThePeer()
    {
        using var relay = PhoneRelay.Start(Directory.CreateTempSubdirectory().FullName);
        // After 20 seconds the token cancels, so a stuck network step fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(20_000);
        var ct = timeout.Token;
        var phone = (await Discovery.SearchAsync(ct, IPAddress.Loopback)).Single(d => d.Alias == "工作手机");
        // A five-digit code and a code with a trailing letter both get the six-digits message.
        foreach (var code in new[] { "65432", "65432x" })
            Assert.Equal("请输入六位数字", (await Assert.ThrowsAsync<Exception>(() => RelayConnection.PairAsync(phone, code, ct))).Message);
        Assert.Equal("配对码错误", (await Assert.ThrowsAsync<Exception>(() => RelayConnection.PairAsync(phone, "123456", ct))).Message);

        var token = await RelayConnection.PairAsync(phone, "654321", ct);
        var peers = Path.Combine(Directory.CreateTempSubdirectory().FullName, "peers.json");
        var store = new StateStore(peers);
        store.Remember(phone, token);
        using (var link = new RelayConnection(phone, store.Token(phone.DeviceId)))
        {
            await link.ConnectAsync(ct);
            await link.RevokeAsync(ct);
        }
        store.Forget(phone.DeviceId);
        // A new StateStore reads peers.json again, which shows that Forget was saved to disk.
        Assert.Empty(new StateStore(peers).Peers);
        using var again = new RelayConnection(phone, token);
        // Revocation ends the token at the relay, so reusing it fails at connect time.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => again.ConnectAsync(ct));
    }
}
