/*
 * Runs an end-to-end check over loopback of discovery, pairing, token storage, relay routing,
 * IP-change rediscovery and impersonation rejection. Phone-side steps are triggered by writing a
 * command name to a file in the directory and then waiting for a matching done- marker, so they
 * run strictly in order. Any failed check throws; success prints PASS and returns 0.
 */
using System.IO;
using System.Net;
using System.Text.Json;

namespace DraneRa;

internal static class FixtureSmoke
{
    public static async Task<int> RunAsync(string directory)
    {
        // One 30-second token bounds the whole run, including every WaitFor poll, which has no
        // limit of its own.
        using var timeout = new CancellationTokenSource(30000);
        var ct = timeout.Token;
        await Command("reset");
        var found = await Discovery.SearchAsync(ct, IPAddress.Loopback);
        if (found.Count != 2) throw new Exception("Expected two distinct phones");
        var a = found.Single(d => d.Alias == "工作手机");
        var b = found.Single(d => d.Alias == "个人手机");
        var tokenA = await RelayConnection.PairAsync(a, "654321", ct);
        var tokenB = await RelayConnection.PairAsync(b, "654321", ct);
        // Pairing phone a a second time yields a separate token, which the independent desktop2A
        // connection uses later.
        var secondToken = await RelayConnection.PairAsync(a, "654321", ct);
        var state = new StateStore(Path.Combine(directory, "peers.json"));
        state.Remember(a, tokenA);
        state.Remember(b, tokenB);
        // Rebuilding the store forces a reload from peers.json; the token must come back intact
        // yet never appear as plain text in the file.
        state = new StateStore(Path.Combine(directory, "peers.json"));
        if (state.Token(a.DeviceId) != tokenA || File.ReadAllText(Path.Combine(directory, "peers.json")).Contains(tokenA)) throw new Exception("DPAPI persistence failed");
        state.DesktopAlias = "工作电脑";
        state.Notifications = false;
        state = new StateStore(Path.Combine(directory, "peers.json"));
        if (state.DesktopAlias != "工作电脑" || state.Notifications) throw new Exception("Desktop alias/settings did not persist");
        // Only this connection gets a callback reading state.Sender, and the report later expects
        // phone a to have received the stored alias with Windows as sender metadata.
        using var desktop1A = new RelayConnection(a, state.Token(a.DeviceId), () => state.Sender);
        using var desktop1B = new RelayConnection(b, state.Token(b.DeviceId));
        using var desktop2A = new RelayConnection(a, secondToken);
        // Each handler overwrites its key with the latest snapshot, so a Count of 3 means every
        // connection has reported at least once and the key lookups below cannot miss.
        var received = new System.Collections.Concurrent.ConcurrentDictionary<string, IReadOnlyList<RelayMessage>>();
        desktop1A.Snapshot += (_, items) => received["1a"] = items;
        desktop1B.Snapshot += (_, items) => received["1b"] = items;
        desktop2A.Snapshot += (_, items) => received["2a"] = items;
        await Task.WhenAll(desktop1A.ConnectAsync(ct), desktop1B.ConnectAsync(ct), desktop2A.ConnectAsync(ct));
        await WaitFor(() => received.Count == 3);
        await Command("push");
        await WaitFor(() => received["1a"].Any(m => m.Text == "工作手机发送的文本") && received["2a"].Any(m => m.Text == "工作手机发送的文本") && received["1b"].Any(m => m.Text == "个人手机发送的文本"));
        // The same text goes to both phones; the report must show each phone got it with no echo,
        // and no desktop snapshot may contain it.
        await Task.WhenAll(desktop1A.SendAsync("桌面定向发送", ct), desktop1B.SendAsync("桌面定向发送", ct));
        await Command("report");
        using var report = JsonDocument.Parse(File.ReadAllText(Path.Combine(directory, "report.json")));
        if (report.RootElement.GetProperty("aSource").GetString() != "工作电脑 · Windows" || report.RootElement.GetProperty("aSenderOs").GetString() != "Windows") throw new Exception("Desktop sender metadata was not transmitted");
        if (!report.RootElement.GetProperty("aReceivedDesktop").GetBoolean() || !report.RootElement.GetProperty("bReceivedDesktop").GetBoolean() || report.RootElement.GetProperty("aDesktopEcho").GetBoolean() || report.RootElement.GetProperty("bDesktopEcho").GetBoolean()) throw new Exception("Directional routing failed");
        if (received.Values.SelectMany(x => x).Any(m => m.Text == "桌面定向发送")) throw new Exception("Desktop-to-desktop leak");
        await Command("move");
        var foundAfterMove = await Discovery.SearchAsync(ct, IPAddress.Loopback);
        var rediscovered = foundAfterMove.Single(d => d.DeviceId == a.DeviceId);
        if (rediscovered.Address != "127.0.0.2") throw new Exception("IP change not discovered");
        using var resumed = new RelayConnection(rediscovered, state.Token(a.DeviceId));
        await resumed.ConnectAsync(ct);
        // Same address and token but a different device id; any exception from ConnectAsync counts
        // as rejection.
        using var impostor = new RelayConnection(rediscovered with { DeviceId = "33333333-3333-4333-8333-333333333333" }, tokenA);
        bool rejected = false;
        try { await impostor.ConnectAsync(ct); } catch { rejected = true; }
        if (!rejected) throw new Exception("Spoofed device identity accepted");
        Console.WriteLine("PASS: desktop alias persistence and actual HTTP sender metadata / two phones / two desktop clients / DPAPI persistence / directional routing / changed IP rediscovery / no-code reconnect / impersonation rejected");
        return 0;

        async Task WaitFor(Func<bool> condition)
        {
            while (!condition()) await Task.Delay(30, ct);
        }

        async Task Command(string command)
        {
            // Deleting a stale marker first means the wait can end only after this command is
            // acknowledged.
            var done = Path.Combine(directory, "done-" + command);
            File.Delete(done);
            File.WriteAllText(Path.Combine(directory, "command"), command);
            await WaitFor(() => File.Exists(done));
        }
    }
}
