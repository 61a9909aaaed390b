// Stands in for the phone app's relay: two phones, 工作手机 at 127.0.0.1 and 个人手机 at 127.0.0.2,
// each with its own HTTP port, answering discovery on UDP 8764, pairing with code 654321, proving
// its identity, streaming messages over a WebSocket and taking text and find-phone requests.
// A file handshake in <folder> drives it (FixtureSmoke): the file "command" (reset, push, code,
// report, move) is carried out, then "done-<command>" is written. push sends each phone's linked
// desktops a text, code a fresh six-digit verification code.
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraneRa.Stubs;

internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: PhoneRelay <folder>"); return 2; }
        using var relay = PhoneRelay.Start(args[0]);
        Console.WriteLine("配对码：" + PhoneRelay.Code);
        foreach (var phone in relay.Phones) Console.WriteLine($"{phone.Alias} {phone.DeviceId} http://{phone.Address}:{phone.Port}/");
        using var quit = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; quit.Set(); };
        quit.Wait();
        return 0;
    }
}

internal record Message(string Id, string Kind, string Text, string Source, long CreatedAt);
internal record Received(string Text, string Source, string? SenderOs);

internal sealed class Phone(string alias, string model, string address)
{
    public readonly string DeviceId = Guid.NewGuid().ToString(), Alias = alias, Model = model;
    public string Address = address;
    public int Port;
    public bool Ringing;
    // Live tokens, each with the client {os, alias} that identified itself with it.
    public readonly Dictionary<string, (string Os, string Alias)?> Tokens = [];
    public readonly List<Message> Messages = [];
    public readonly List<Received> Received = [];
    public readonly List<Link> Links = [];
    public HttpListener? Listener;
}

internal sealed record Link(string Token, WebSocket Socket)
{
    // One frame at a time: snapshot, pushed messages and heartbeats share the socket.
    public SemaphoreSlim Turn { get; } = new(1, 1);
}

public sealed class PhoneRelay : IDisposable
{
    public const string Code = "654321";
    internal IReadOnlyList<Phone> Phones { get; } = [new("工作手机", "Pixel 8", "127.0.0.1"), new("个人手机", "Xiaomi 14", "127.0.0.2")];

    private readonly UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 8764));
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();
    private readonly string folder;

    public static PhoneRelay Start(string folder) => new(folder);

    private PhoneRelay(string folder)
    {
        this.folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(this.folder);
        foreach (var phone in Phones) Listen(phone, phone.Address);
        _ = DiscoverAsync();
        _ = WatchAsync();
    }

    // A phone serves HTTP on a free port of its current address; a move closes the old listener.
    private void Listen(Phone phone, string address)
    {
        using (var allocator = new TcpListener(IPAddress.Parse(address), 0))
        {
            allocator.Start();
            phone.Port = ((IPEndPoint)allocator.LocalEndpoint).Port;
        }
        phone.Listener?.Close();
        phone.Address = address;
        var listener = phone.Listener = new HttpListener();
        listener.Prefixes.Add($"http://{address}:{phone.Port}/");
        listener.Start();
        _ = ServeAsync(phone, listener);
    }

    private async Task ServeAsync(Phone phone, HttpListener listener)
    {
        // Ends when the listener is closed by a move or Dispose.
        try { while (true) _ = ReplyAsync(phone, await listener.GetContextAsync()); }
        catch (Exception) when (!listener.IsListening) { }
    }

    private async Task DiscoverAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                var packet = await udp.ReceiveAsync(stop.Token);
                using var json = JsonDocument.Parse(packet.Buffer);
                var root = json.RootElement;
                if (root.GetProperty("app").GetString() != "dranera" || root.GetProperty("version").GetInt32() != 1 ||
                    root.GetProperty("type").GetString() != "discover") continue;
                var nonce = root.GetProperty("nonce").GetString();
                foreach (var phone in Phones)
                {
                    // Each offer leaves from the phone's own address, as from a phone of its own on the LAN.
                    using var sender = new UdpClient(new IPEndPoint(IPAddress.Parse(phone.Address), 0));
                    await sender.SendAsync(JsonSerializer.SerializeToUtf8Bytes(new { app = "dranera", version = 1, type = "offer", nonce,
                        deviceId = phone.DeviceId, alias = phone.Alias, model = phone.Model, port = phone.Port }), packet.RemoteEndPoint);
                }
            }
            catch (Exception) { } // not a discover request, or the relay stopped
        }
    }

    private static byte[] Key(string token) => SHA256.HashData(Encoding.UTF8.GetBytes(token));

    private async Task ReplyAsync(Phone phone, HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            using var body = request.HasEntityBody ? JsonDocument.Parse(request.InputStream) : null;
            var json = body?.RootElement ?? default;
            var path = request.Url!.AbsolutePath;
            var token = request.Cookies["relay"]?.Value ?? "";
            if (path == "/pair")
            {
                if (json.GetProperty("code").GetString() != Code) { Reply(context, 403, "配对码错误"); return; }
                if (json.GetProperty("deviceId").GetString() != phone.DeviceId) { Reply(context, 403, "设备标识不符"); return; }
                // Every pairing gets a token of its own, so two desktops hold independent links.
                token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
                lock (gate) phone.Tokens[token] = null;
                context.Response.Headers.Add("Set-Cookie", $"relay={token}; Path=/");
                Reply(context, 200, new { });
                return;
            }
            if (path == "/api/verify-device")
            {
                // The desktop names the token by the first 16 hex characters of its SHA-256; the phone
                // proves it holds that token with an HMAC keyed by the full hash over its id and the challenge.
                var hash = json.GetProperty("tokenHash").GetString();
                string? known;
                lock (gate) known = phone.Tokens.Keys.FirstOrDefault(t => Convert.ToHexStringLower(Key(t))[..16] == hash);
                if (known is null) { Reply(context, 401, "授权已失效"); return; }
                var mac = HMACSHA256.HashData(Key(known), Encoding.UTF8.GetBytes($"dranera/v1:{phone.DeviceId}:{json.GetProperty("challenge").GetString()}"));
                Reply(context, 200, new { deviceId = phone.DeviceId, proof = Convert.ToHexStringLower(mac) });
                return;
            }
            bool live;
            lock (gate) live = phone.Tokens.ContainsKey(token);
            if (!live) { Reply(context, 401, "授权已失效"); return; }
            switch (path)
            {
                case "/api/client":
                    var client = json.GetProperty("client");
                    lock (gate) phone.Tokens[token] = (client.GetProperty("os").GetString()!, client.GetProperty("alias").GetString()!);
                    Reply(context, 200, new { });
                    break;
                case "/ws" when request.IsWebSocketRequest:
                    await StreamAsync(phone, token, context);
                    break;
                case "/api/text":
                    // Kept as received by this phone; nothing a desktop sends goes on to another desktop.
                    var from = json.GetProperty("client");
                    lock (gate) phone.Received.Add(new(json.GetProperty("text").GetString()!,
                        $"{from.GetProperty("alias").GetString()} · {from.GetProperty("os").GetString()}", phone.Tokens[token]?.Os));
                    Reply(context, 200, new { });
                    break;
                case "/api/find-phone":
                    if (request.HttpMethod == "POST")
                        phone.Ringing = json.GetProperty("action").GetString() switch
                        {
                            "start" => true,
                            "stop" => false,
                            _ => throw new ArgumentException("无效的寻找手机操作"),
                        };
                    // The expiry is 30 seconds from now while ringing and 0 otherwise.
                    var ringing = phone.Ringing;
                    Reply(context, 200, new { ringing, sound = ringing, vibrating = ringing,
                        expiresAt = ringing ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 30_000 : 0L });
                    break;
                case "/logout":
                    lock (gate) phone.Tokens.Remove(token);
                    DropRevokedLinks();
                    Reply(context, 200, new { });
                    break;
                default:
                    Reply(context, 404, "未找到");
                    break;
            }
        }
        catch (Exception error)
        {
            try { Reply(context, 400, error.Message); } catch (Exception) { context.Response.Abort(); }
        }
    }

    // Errors go out as plain text: the desktop shows the body as the message.
    private static void Reply(HttpListenerContext context, int status, object body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = body is string ? "text/plain; charset=utf-8" : "application/json";
        context.Response.Close(body is string text ? Encoding.UTF8.GetBytes(text) : JsonSerializer.SerializeToUtf8Bytes(body), false);
    }

    private async Task StreamAsync(Phone phone, string token, HttpListenerContext context)
    {
        var link = new Link(token, (await context.AcceptWebSocketAsync(null)).WebSocket);
        // The link's turn is taken before it joins the phone, so the snapshot goes out before any pushed message.
        await link.Turn.WaitAsync();
        Message[] history;
        lock (gate) { phone.Links.Add(link); history = [.. phone.Messages]; }
        try
        {
            try { await Frame(link.Socket, new { type = "snapshot", messages = history }); }
            finally { link.Turn.Release(); }
            _ = HeartbeatAsync(link);
            // The desktop's "ping" frames are read and dropped; a close frame or an error ends the link.
            var buffer = new byte[4096];
            while ((await link.Socket.ReceiveAsync(buffer, stop.Token)).MessageType != WebSocketMessageType.Close) { }
        }
        catch (Exception) { }
        finally
        {
            lock (gate) phone.Links.Remove(link);
            link.Socket.Abort();
        }
    }

    private static Task Frame(WebSocket socket, object frame) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame, JsonSerializerOptions.Web), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task Send(Link link, object frame)
    {
        await link.Turn.WaitAsync();
        try { await Frame(link.Socket, frame); }
        catch (Exception) { link.Socket.Abort(); }
        finally { link.Turn.Release(); }
    }

    // Ten seconds of quiet at most, well inside the desktop's 25-second receive deadline.
    private async Task HeartbeatAsync(Link link)
    {
        try
        {
            while (link.Socket.State == WebSocketState.Open)
            {
                await Task.Delay(10_000, stop.Token);
                await Send(link, new { type = "heartbeat" });
            }
        }
        catch (OperationCanceledException) { }
    }

    private void DropRevokedLinks()
    {
        lock (gate)
            foreach (var phone in Phones)
                foreach (var link in phone.Links.Where(l => !phone.Tokens.ContainsKey(l.Token)))
                    link.Socket.Abort();
    }

    private async Task WatchAsync()
    {
        var file = Path.Combine(folder, "command");
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(50, stop.Token); } catch (OperationCanceledException) { return; }
            string command;
            try { command = File.ReadAllText(file).Trim(); } catch (IOException) { continue; }
            // Empty is a command file caught between its creation and its write.
            if (command.Length == 0) continue;
            File.Delete(file);
            try
            {
                await RunAsync(command);
                File.WriteAllText(Path.Combine(folder, "done-" + command), "");
            }
            catch (Exception error) { Console.Error.WriteLine($"{command}: {error.Message}"); }
        }
    }

    private async Task RunAsync(string command)
    {
        var (a, b) = (Phones[0], Phones[1]);
        switch (command)
        {
            case "reset":
                lock (gate)
                    foreach (var phone in Phones) { phone.Tokens.Clear(); phone.Messages.Clear(); phone.Received.Clear(); phone.Ringing = false; }
                DropRevokedLinks();
                break;
            case "push":
            case "code":
                foreach (var phone in Phones)
                {
                    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    var message = command == "push"
                        ? new Message(Guid.NewGuid().ToString(), "text", phone.Alias + "发送的文本", phone.Alias, now)
                        : new Message(Guid.NewGuid().ToString(), "otp", RandomNumberGenerator.GetInt32(1_000_000).ToString("D6"), "短信验证码", now);
                    Link[] links;
                    lock (gate) { phone.Messages.Add(message); links = [.. phone.Links]; }
                    foreach (var link in links) await Send(link, new { type = "message", messages = new[] { message } });
                }
                break;
            case "report":
                lock (gate)
                    File.WriteAllText(Path.Combine(folder, "report.json"), JsonSerializer.Serialize(new
                    {
                        aSource = a.Received.LastOrDefault()?.Source,
                        aSenderOs = a.Received.LastOrDefault()?.SenderOs,
                        aReceivedDesktop = a.Received.Count > 0,
                        bReceivedDesktop = b.Received.Count > 0,
                        aDesktopEcho = Echoed(a),
                        bDesktopEcho = Echoed(b),
                    }));
                break;
            case "move":
                Listen(a, "127.0.0.2");
                break;
            default:
                throw new ArgumentException("未知命令");
        }
    }

    // A desktop's text came back out if a message the phone sent to its desktops carries it.
    private static bool Echoed(Phone phone) => phone.Messages.Any(m => phone.Received.Any(r => r.Text == m.Text));

    public void Dispose()
    {
        stop.Cancel();
        udp.Dispose();
        foreach (var phone in Phones) phone.Listener?.Close();
    }
}
