using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraneRa;

/// <summary>
/// Desktop-initiated link to a paired phone relay: verified device identity, pairing,
/// a WebSocket stream of messages, and REST calls for sending text and finding the phone.
/// </summary>
public sealed class RelayConnection : IDisposable
{
    public Device Device { get; }
    public string Token { get; }
    public event Action<RelayConnection, IReadOnlyList<RelayMessage>>? Snapshot;
    public event Action<RelayConnection>? Disconnected;

    private static StringContent Json(object value) =>
        new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    // REST calls go directly to the relay, without proxy, cookies or redirects.
    private readonly HttpClientHandler handler = new() { UseProxy = false, UseCookies = false, AllowAutoRedirect = false };
    private readonly HttpClient http;
    private readonly Func<DesktopSender> sender;
    private readonly CancellationTokenSource lifetime = new();
    private ClientWebSocket? socket;
    private long lastReceived;
    private int disposed;
    /// <summary>
    /// Live means not disposed, the socket is open, and a frame arrived within the last 25 seconds.
    /// This matches the receive deadline, so a silent relay reads as offline before the reader
    /// gives up.
    /// </summary>
    public bool Connected =>
        disposed == 0 && socket?.State == WebSocketState.Open &&
        Environment.TickCount64 - Interlocked.Read(ref lastReceived) < 25_000;
    /// <summary>
    /// When no sender factory is given, messages carry the OS name and an empty alias, which
    /// callers replace with the machine name.
    /// </summary>
    public RelayConnection(Device device, string token, Func<DesktopSender>? sender = null)
    {
        Device = device;
        Token = token;
        this.sender = sender ?? (() => new DesktopSender(DesktopSender.OperatingSystemName, ""));
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
    }

    public static async Task<string> PairAsync(Device device, string code, CancellationToken ct)
    {
        if (code.Length != 6 || code.Any(c => c is < '0' or > '9')) throw new Exception("请输入六位数字");
        using HttpClient http = new(new HttpClientHandler { UseProxy = false, UseCookies = false }) { Timeout = TimeSpan.FromSeconds(5) };
        // Pairing sends the verification code and the selected device's id to its relay.
        using HttpResponseMessage response = await http.PostAsync(new Uri(device.BaseUri, "/pair"),
            Json(new { code, deviceId = device.DeviceId }), ct);
        if (!response.IsSuccessStatusCode) throw new Exception(await response.Content.ReadAsStringAsync(ct));
        // Pairing succeeds only if the reply sets a cookie starting with "relay="; with no such
        // cookie the lookup throws instead of returning an empty token.
        string setCookie = response.Headers.GetValues("Set-Cookie").First(v => v.StartsWith("relay="));
        // Keeps only the name=value part before the first ';' and drops the six characters of
        // "relay=", so "relay=abc; Path=/" yields "abc".
        return setCookie.Split(';')[0][6..];
    }

    public async Task ConnectAsync(CancellationToken ct)
    {
        // Bound everything required before the link is usable, then hand the
        // established WebSocket to the reader/heartbeat loops with its own
        // keep-alive. A half-open peer must not wedge manual connections.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Six seconds covers the verify, identify and WebSocket steps together. The caller's token
        // can still cancel sooner.
        deadline.CancelAfter(TimeSpan.FromSeconds(6));
        ct = deadline.Token;
        // Have the selected peer prove that it already holds this token before the
        // token itself is sent, so a different relay cannot obtain the credential.
        byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(Token));
        // Only the first 16 hex characters (8 bytes) of the SHA-256 are sent, so the relay can
        // recognise the token without receiving it.
        string tokenHash = Convert.ToHexString(key).ToLowerInvariant()[..16];
        // A fresh 16-byte challenge for each attempt means a recorded proof cannot be replayed.
        string challenge = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        using HttpResponseMessage proofReply = await http.PostAsync(new Uri(Device.BaseUri, "/api/verify-device"),
            Json(new { tokenHash, challenge }), ct);
        if (proofReply.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("授权已失效，请重新配对");
        proofReply.EnsureSuccessStatusCode();
        using JsonDocument proof = JsonDocument.Parse(await proofReply.Content.ReadAsStringAsync(ct));
        var proofValue = proof.RootElement;
        // The expected proof uses the full 32-byte hash as the HMAC key over
        // "dranera/v1:<deviceId>:<challenge>". A relay must hold the token to compute it.
        byte[] expected = HMACSHA256.HashData(key,
            Encoding.UTF8.GetBytes("dranera/v1:" + Device.DeviceId + ":" + challenge));
        // Both the echoed device id and the proof must match before the cookie goes out. The proof
        // is compared in constant time.
        if (proofValue.GetProperty("deviceId").GetString() != Device.DeviceId ||
            !CryptographicOperations.FixedTimeEquals(expected,
                Convert.FromHexString(proofValue.GetProperty("proof").GetString()!)))
            throw new Exception("设备身份校验失败，未发送授权凭据");
        // The sender is read on every connect, so alias changes apply to the next link without
        // recreating the connection.
        DesktopSender outbound = sender();
        using HttpRequestMessage identify = new(HttpMethod.Post, new Uri(Device.BaseUri, "/api/client"))
        {
            Content = Json(new { client = new { os = outbound.Os, alias = outbound.Alias.Length > 0 ? outbound.Alias : Environment.MachineName } })
        };
        identify.Headers.Add("Cookie", "relay=" + Token);
        using (HttpResponseMessage identification = await http.SendAsync(identify, ct))
        {
            // Older relays did not persist or display client identity.
            if (identification.StatusCode is not HttpStatusCode.NotFound and not HttpStatusCode.MethodNotAllowed)
                identification.EnsureSuccessStatusCode();
        }
        // The token is sent only after the proof has been checked.
        socket = new ClientWebSocket();
        // Reuse the credential already proven with this selected device. Never
        // create a second authorized pairing/session for a plain status check.
        socket.Options.SetRequestHeader("Cookie", "relay=" + Token);
        // Five-second keep-alive pings with a five-second timeout drop a dead TCP peer well inside
        // the 25-second receive window.
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);
        socket.Options.KeepAliveTimeout = TimeSpan.FromSeconds(5);
        // A per-link UseProxy=false invoker owns the WebSocket lifecycle. Never let
        // a local proxy route this authenticated direct client-to-relay socket.
        var transport = new SocketsHttpHandler { UseProxy = false, UseCookies = false, ConnectTimeout = TimeSpan.FromSeconds(5) };
        var invoker = new HttpMessageInvoker(transport);
        // The invoker is disposed here only if connecting fails. After success, ReceiveAsync takes
        // ownership and disposes it when the link ends.
        try { await socket.ConnectAsync(new Uri($"ws://{Device.Address}:{Device.Port}/ws?stream=1"), invoker, ct); }
        catch { invoker.Dispose(); throw; }
        // Connecting counts as activity, so Connected is true right away instead of waiting for
        // the first frame.
        Interlocked.Exchange(ref lastReceived, Environment.TickCount64);
        // Both loops run detached on the lifetime token. Errors end the link through Disconnected
        // and are not seen by the caller.
        _ = ReceiveAsync(invoker);
        _ = HeartbeatAsync();
    }

    // Send a small keep-alive every ten seconds; abort the socket when sending fails.
    private async Task HeartbeatAsync()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await Task.Delay(10_000, lifetime.Token);
                // Stops quietly once the socket is no longer open; the reader handles cleanup.
                if (socket?.State != WebSocketState.Open) break;
                // Regular text traffic keeps the relay side from timing out an idle link.
                await socket.SendAsync(Encoding.UTF8.GetBytes("ping"), WebSocketMessageType.Text, true, lifetime.Token);
            }
        }
        catch (Exception) { socket?.Abort(); }
    }

    private async Task ReceiveAsync(HttpMessageInvoker invoker)
    {
        try
        {
            var buffer = new byte[8192];
            var inbox = new RelayInbox();
            while (!lifetime.IsCancellationRequested && socket?.State == WebSocketState.Open)
            {
                // A silently stopped relay must not keep the link open, so bound
                // how long one WebSocket receive may stay pending.
                using CancellationTokenSource receiveDeadline = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                // The deadline is renewed for each message, so any frame arriving within 25
                // seconds, including a heartbeat, keeps the link alive.
                receiveDeadline.CancelAfter(TimeSpan.FromSeconds(25));
                using MemoryStream message = new();
                WebSocketReceiveResult result;
                do
                {
                    result = await socket.ReceiveAsync(buffer, receiveDeadline.Token);
                    // A close frame ends the loop through the finally block, the same path as any
                    // failure.
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    message.Write(buffer, 0, result.Count);
                    // Fragments are joined into one message. More than 4,000,000 bytes ends the
                    // link rather than growing memory without bound.
                    if (message.Length > 4_000_000) throw new Exception("消息过大");
                }
                while (!result.EndOfMessage);

                using var document = JsonDocument.Parse(message.ToArray());
                // The activity time is updated only after a frame parses as JSON, so malformed
                // data does not count as liveness.
                Interlocked.Exchange(ref lastReceived, Environment.TickCount64);
                if (inbox.Accept(document.RootElement)) Snapshot?.Invoke(this, inbox.Messages);
            }
        }
        catch (Exception) { }
        finally
        {
            // Any exit, whether by close, timeout, parse error or dispose, aborts the socket,
            // releases the invoker and raises Disconnected exactly once from this loop.
            socket?.Abort();
            invoker.Dispose();
            Disconnected?.Invoke(this);
        }
    }

    public async Task SendAsync(string text, CancellationToken ct)
    {
        var outbound = sender();
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(Device.BaseUri, "/api/text"))
        {
            Content = Json(new { text, client = new { os = outbound.Os, alias = outbound.Alias.Length > 0 ? outbound.Alias : Environment.MachineName } })
        };
        request.Headers.Add("Cookie", "relay=" + Token);
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new Exception(await response.Content.ReadAsStringAsync(ct));
    }

    /// Start, stop or query the phone's ringing and vibration.
    public async Task<FinderState> FindPhoneAsync(string? action, CancellationToken ct)
    {
        // A null action only queries the state (GET). "start" and "stop" are posted.
        if (action is not (null or "start" or "stop")) throw new ArgumentException("无效的寻找手机操作", nameof(action));
        // Fails fast while offline instead of waiting for the five-second HTTP timeout.
        if (!Connected) throw new InvalidOperationException("手机已离线，请等待重新连接");
        // The link may close while an HTTP request is in flight; cancel that
        // request promptly.
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);

        using HttpRequestMessage request = new(
            action is null ? HttpMethod.Get : HttpMethod.Post,
            new Uri(Device.BaseUri, "/api/find-phone"));
        if (action is not null) request.Content = Json(new { action });
        request.Headers.Add("Cookie", "relay=" + Token);
        using HttpResponseMessage response = await http.SendAsync(request, linked.Token);
        if (response.StatusCode == HttpStatusCode.Unauthorized) throw new UnauthorizedAccessException("授权已失效，请重新配对");
        // These statuses mean the relay lacks the finder endpoint, so they are reported as
        // unsupported rather than as a generic failure.
        if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.ServiceUnavailable)
            throw new NotSupportedException("请将手机端更新至 0.6.8 或更高版本");
        response.EnsureSuccessStatusCode();
        using JsonDocument json = JsonDocument.Parse(await response.Content.ReadAsStringAsync(linked.Token));
        JsonElement root = json.RootElement;
        return new FinderState(
            root.GetProperty("ringing").GetBoolean(),
            root.GetProperty("sound").GetBoolean(),
            root.GetProperty("vibrating").GetBoolean(),
            root.GetProperty("expiresAt").GetInt64());
    }

    public async Task RevokeAsync(CancellationToken ct)
    {
        using HttpRequestMessage request = new(HttpMethod.Post, new Uri(Device.BaseUri, "/logout")) { Content = Json(new { }) };
        request.Headers.Add("Cookie", "relay=" + Token);
        using HttpResponseMessage response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // Only the first call cancels and releases resources; later calls return immediately.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Cancelling first stops the heartbeat and reader loops before the socket and client are
        // torn down.
        lifetime.Cancel();
        socket?.Abort(); socket?.Dispose(); http.Dispose();
    }
}

/// Merge policy: a snapshot replaces the history, later messages are merged by id
/// (keeping the last 100), and heartbeats or unknown frame types are ignored.
internal sealed class RelayInbox
{
    public IReadOnlyList<RelayMessage> Messages { get; private set; } = [];

    public bool Accept(JsonElement frame)
    {
        // A frame without a "type" field is treated as a full snapshot.
        string type = frame.TryGetProperty("type", out var value) ? value.GetString() ?? "" : "snapshot";
        if (type == "heartbeat") return false;
        if (type is not ("snapshot" or "message")) return false;
        var incoming = frame.GetProperty("messages").EnumerateArray().Select(m => new RelayMessage(
            m.GetProperty("id").GetString()!,
            m.GetProperty("kind").GetString()!,
            m.GetProperty("text").GetString()!,
            m.GetProperty("source").GetString()!,
            m.GetProperty("createdAt").GetInt64())).ToList();
        Messages = type == "snapshot"
            ? incoming
            : Messages.Concat(incoming).DistinctBy(m => m.Id).TakeLast(100).ToList();
        return true;
    }
}

/// One remembered phone. Secret holds the user-protected link token.
public record SavedPeer(string DeviceId, string Alias, string Model, string Secret);

/// Per-user peer memory only. The platform protects the link secret and no message body is persisted.
public sealed class StateStore
{
    private readonly string file;
    private readonly string settingsFile;

    /// Active notification-theme selection persisted with desktop preferences.
    public string NotificationStyle
    {
        get => notificationStyle;
        set
        {
            string previous = notificationStyle;
            // On a failed save the previous selection is restored, so memory never disagrees with
            // the file.
            notificationStyle = NotificationThemes.NormalizeSelection(value);
            try { SaveSettings(); }
            catch { notificationStyle = previous; throw; }
        }
    }

    /// Whether desktop notifications are shown.
    public bool Notifications
    {
        get => notifications;
        set { notifications = value; SaveSettings(); }
    }

    /// Optional desktop name sent to the phone.
    public string DesktopAlias
    {
        get => desktopAlias;
        set { desktopAlias = DesktopSender.CleanAlias(value); SaveSettings(); }
    }

    /// OS-derived identity that accompanies each outbound message. Only the optional alias is local.
    public DesktopSender Sender => new(DesktopSender.OperatingSystemName, desktopAlias);
    public Dictionary<string, SavedPeer> Peers { get; } = [];

    private bool notifications = true;
    private string desktopAlias = "";
    // Default theme selection when none is stored.
    private string notificationStyle = "random";

    private void SaveSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(settingsFile)!);
        // Writing to a temp file and then moving it over the target means a crash never leaves a
        // half-written settings file.
        File.WriteAllText(settingsFile + ".tmp", JsonSerializer.Serialize(
            new { notifications, desktopAlias, notificationStyle }));
        File.Move(settingsFile + ".tmp", settingsFile, true);
    }

    public StateStore(string? path = null)
    {
        file = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "dranera", "peers.json");
        // ChangeExtension turns "peers.json" into "peers.settings.json" beside the peer list.
        settingsFile = Path.ChangeExtension(file, "settings.json");
        if (File.Exists(settingsFile))
        {
            using var settings = JsonDocument.Parse(File.ReadAllText(settingsFile));
            // "notifications" is required in a settings file. The other keys are optional and keep
            // their defaults when absent or not strings.
            notifications = settings.RootElement.GetProperty("notifications").GetBoolean();
            if (settings.RootElement.TryGetProperty("notificationStyle", out var style) &&
                style.ValueKind == JsonValueKind.String)
                notificationStyle = NotificationThemes.NormalizeSelection(style.GetString());
            if (settings.RootElement.TryGetProperty("desktopAlias", out var alias) &&
                alias.ValueKind == JsonValueKind.String)
                desktopAlias = DesktopSender.CleanAlias(alias.GetString() ?? "");
        }
        if (!File.Exists(file)) return;
        foreach (SavedPeer peer in JsonSerializer.Deserialize<List<SavedPeer>>(File.ReadAllText(file)) ?? [])
            Peers[peer.DeviceId] = peer;
    }

    /// <summary>
    /// Only the same Windows user can decrypt this. An unknown id throws KeyNotFoundException.
    /// </summary>
    public string Token(string deviceId) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Peers[deviceId].Secret), null, DataProtectionScope.CurrentUser));

    public void Remember(Device device, string token)
    {
        string secret = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser));
        // Pairing again with the same device replaces its saved entry and secret.
        Peers[device.DeviceId] = new SavedPeer(device.DeviceId, device.Alias, device.Model, secret);
        Save();
    }

    public void Forget(string id) { Peers.Remove(id); Save(); }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(Peers.Values));
        File.Move(file + ".tmp", file, true);
    }
}

/// No-network smoke test for the incremental policy. Reconnect snapshots must
/// replace the stored history; heartbeats and duplicates must not change it.
internal static class SyncSmoke
{
    public static int Run()
    {
        void Check(bool ok) { if (!ok) throw new Exception("Incremental inbox regression"); }
        var inbox = new RelayInbox();
        Frame("snapshot", 1, 2, 3, 4, 5);
        Frame("message", 6);
        Frame("message", 6);
        Check(inbox.Messages.Count == 6 && inbox.Messages[^1].Id == "6");
        using var heartbeat = JsonDocument.Parse("{\"type\":\"heartbeat\"}");
        Check(!inbox.Accept(heartbeat.RootElement));
        Check(inbox.Messages.Count == 6);
        Frame("snapshot", 2, 3, 4, 5, 6);
        Check(inbox.Messages.Count == 5 && inbox.Messages[0].Id == "2");
        // Ids 7 to 129 after five stored messages exceed the 100-message cap, so only the newest
        // 100, ending at "129", remain.
        for (int id = 7; id < 130; id++) Frame("message", id);
        Check(inbox.Messages.Count == 100 && inbox.Messages[^1].Id == "129");
        // An empty snapshot clears the history.
        Frame("snapshot");
        Check(inbox.Messages.Count == 0);
        Console.WriteLine("PASS: initial history, incremental merge, duplicate rejection, heartbeat, reconnect reset, retention, clear");
        return 0;
        bool Frame(string type, params int[] ids)
        {
            using var document = JsonDocument.Parse(JsonSerializer.Serialize(new
            {
                type,
                messages = ids.Select(id => new { id = id.ToString(), kind = "otp", text = (100000 + id).ToString(), source = "test", createdAt = id })
            }));
            return inbox.Accept(document.RootElement);
        }
    }
}
