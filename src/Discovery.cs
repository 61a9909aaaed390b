/*
 * Finds devices on the local network with one UDP discover probe and the offers that answer it.
 * SearchAsync sends a JSON probe with a fresh random nonce to each distinct address from
 * Broadcasts. It then listens on the same socket for about 1.8 seconds and keeps replies that echo
 * the nonce and pass field, size and range checks. Outside test mode, a reply must also come from
 * a private IPv4 source.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraneRa;

public static class Discovery
{
    public static IEnumerable<IPAddress> Broadcasts()
    {
        yield return IPAddress.Broadcast;
        foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up && (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet || n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)))
            foreach (var unicast in adapter.GetIPProperties().UnicastAddresses.Where(u => u.Address.AddressFamily == AddressFamily.InterNetwork))
            {
                var address = unicast.Address.GetAddressBytes();
                var mask = unicast.IPv4Mask.GetAddressBytes();
                yield return new(address.Zip(mask, (a, m) => (byte)(a | ~m)).ToArray());
            }
    }

    public static async Task<IReadOnlyList<Device>> SearchAsync(CancellationToken token, IPAddress? testTarget = null)
    {
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };
        // Replies must echo this nonce, so offers that answer an earlier search are dropped.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { app = "dranera", version = 1, type = "discover", nonce });
        // A failed send to one address is ignored so the remaining targets are still tried.
        foreach (var target in (testTarget is null ? Broadcasts() : [testTarget]).Distinct())
            try { await udp.SendAsync(payload, new IPEndPoint(target, 8764), token); }
            catch (SocketException) { }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The linked source stops the listen loop after 1800 ms or when the caller cancels,
        // whichever comes first, and the devices collected so far are returned.
        deadline.CancelAfter(1800);
        var devices = new Dictionary<string, Device>();
        while (!deadline.IsCancellationRequested)
        {
            try
            {
                var result = await udp.ReceiveAsync(deadline.Token);
                if (result.Buffer.Length > 2048)
                    continue;

                // Bad JSON, missing properties or wrong value kinds throw, and the catches below
                // drop only this packet.
                using var document = JsonDocument.Parse(result.Buffer);
                var root = document.RootElement;
                if (root.GetProperty("app").GetString() != "dranera" || root.GetProperty("version").GetInt32() != 1 ||
                    root.GetProperty("type").GetString() != "offer" || root.GetProperty("nonce").GetString() != nonce)
                    continue;
                var id = root.GetProperty("deviceId").GetString()!;
                var port = root.GetProperty("port").GetInt32();
                if (!Guid.TryParse(id, out _) || port is < 1024 or > 65535)
                    continue;
                var alias = root.GetProperty("alias").GetString();
                var model = root.GetProperty("model").GetString();
                if (alias is null || model is null || alias.Length is < 1 or > 40 || model.Length > 128)
                    continue;
                var source = result.RemoteEndPoint.Address;
                var bytes = source.GetAddressBytes();
                // Accepts the private ranges 10/8, 172.16/12 and 192.168/16, so a 172.20.x.x
                // source passes and a 172.32.x.x source does not.
                var local = bytes[0] == 10 || (bytes[0] == 192 && bytes[1] == 168) || (bytes[0] == 172 && bytes[1] is >= 16 and <= 31);
                if (testTarget is null && !local)
                    continue;
                // Entries are keyed by device id, so a device that answers on several interfaces
                // keeps only its last offer.
                devices[id] = new(id, alias, model, source.ToString(), port);
            }
            catch (OperationCanceledException) { break; }
            catch (JsonException) { }
            catch (KeyNotFoundException) { }
            catch (InvalidOperationException) { }
            catch (FormatException) { }
        }
        return devices.Values.ToList();
    }
}
