/*
 * Runs an end-to-end smoke test of the main window against two in-process fake phones. Each
 * FinderFixture serves a device HTTP API on loopback, with an unauthenticated proof endpoint, a
 * cookie-gated WebSocket and a find-phone endpoint whose state, counters, delay and error status
 * the test controls. Run registers both fixtures in a StateStore and gives MainWindow a search
 * function that returns them directly. After the first search it runs one of two exercise routines
 * and writes PASS or the exception to result.txt.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;

namespace DraneRa;

internal sealed class FinderFixture : IDisposable
{
    public Device Device { get; }
    /// <summary>
    /// Both the proof key (its SHA-256) and the required relay cookie value come from this token.
    /// </summary>
    public string Token { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// A nonzero Error is returned as the find-phone status code, Delay is the number of
    /// milliseconds to wait before answering, and Starts and Stops count accepted POST actions.
    /// </summary>
    public int Error, Delay, Starts, Stops;
    public bool Ringing;

    private readonly HttpListener listener = new();
    private readonly CancellationTokenSource lifetime = new();

    public FinderFixture(string id, string alias)
    {
        // Binds an ephemeral loopback port, reads its number, then releases it so HttpListener can
        // claim the same port.
        using var allocator = new TcpListener(IPAddress.Loopback, 0);
        allocator.Start();
        var port = ((IPEndPoint)allocator.LocalEndpoint).Port;
        allocator.Stop();
        Device = new(id, alias, "Android", "127.0.0.1", port);
        listener.Prefixes.Add(Device.BaseUri.ToString());
        listener.Start();
        _ = LoopAsync();
    }

    private async Task LoopAsync()
    {
        // Each request runs on its own task so a long-lived WebSocket does not block later
        // requests. After Dispose, the exception from the closed listener ends the loop quietly.
        try { while (!lifetime.IsCancellationRequested) _ = ReplyAsync(await listener.GetContextAsync()); }
        catch when (lifetime.IsCancellationRequested) { }
    }

    private async Task ReplyAsync(HttpListenerContext context)
    {
        try
        {
            var request = context.Request;
            using var reader = new StreamReader(request.InputStream);
            var body = await reader.ReadToEndAsync();
            object reply;
            // This path is checked before the cookie test, so the proof is served without
            // authentication.
            if (request.Url!.AbsolutePath == "/api/verify-device")
            {
                using var document = JsonDocument.Parse(body);
                var challenge = document.RootElement.GetProperty("challenge").GetString()!;
                var key = SHA256.HashData(Encoding.UTF8.GetBytes(Token));
                // The proof is an HMAC keyed with the SHA-256 of the token over "dranera/v1:",
                // the device id and the caller's challenge, so a client can check the device holds
                // the paired token.
                var mac = HMACSHA256.HashData(key, Encoding.UTF8.GetBytes($"dranera/v1:{Device.DeviceId}:{challenge}"));
                reply = new { deviceId = Device.DeviceId, proof = Convert.ToHexString(mac).ToLowerInvariant() };
            }
            else if (request.Headers["Cookie"] != $"relay={Token}") { context.Response.StatusCode = 401; reply = new { error = "cookie" }; }
            else if (request.IsWebSocketRequest)
            {
                // Repeats the empty snapshot every 500 ms until the socket closes or the fixture
                // is disposed. Returning here skips the JSON reply below.
                using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
                var snapshot = Encoding.UTF8.GetBytes("{\"messages\":[]}");
                while (!lifetime.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    await socket.SendAsync(snapshot, WebSocketMessageType.Text, true, lifetime.Token);
                    await Task.Delay(500, lifetime.Token);
                }
                return;
            }
            else if (request.Url!.AbsolutePath == "/api/find-phone")
            {
                // The delay comes before the error check, so a test can keep a request in flight
                // and then make it fail.
                if (Delay > 0) await Task.Delay(Delay, lifetime.Token);
                if (Error != 0) { context.Response.StatusCode = Error; reply = new { error = "fixture" }; }
                else
                {
                    // A GET only reports the current state. A POST with an action other than start
                    // or stop throws, and the catch aborts the response.
                    if (request.HttpMethod == "POST")
                    {
                        using var posted = JsonDocument.Parse(body);
                        var action = posted.RootElement.GetProperty("action").GetString();
                        if (action == "start") { Starts++; Ringing = true; }
                        else if (action == "stop") { Stops++; Ringing = false; }
                        else throw new Exception("Unexpected action");
                    }
                    // While ringing, expiresAt is 30 seconds past now in Unix milliseconds;
                    // otherwise it is zero.
                    reply = new { ringing = Ringing, sound = Ringing, vibrating = Ringing,
                        expiresAt = Ringing ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 30000 : 0L };
                }
            }
            else { context.Response.StatusCode = 404; reply = new { }; }
            var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
        catch { context.Response.Abort(); }
    }

    public void Dispose()
    {
        // Cancelling before closing lets the accept loop treat the closed-listener exception as
        // shutdown, and it also ends WebSocket and delayed replies.
        lifetime.Cancel();
        listener.Close();
    }
}

internal static class FinderSmoke
{
    public static int Run(string directory, bool trayOnly = false)
    {
        directory = Path.GetFullPath(directory);
        Directory.CreateDirectory(directory);
        using var first = new FinderFixture("finder-a", "工作手机");
        using var second = new FinderFixture("finder-b", "个人手机");
        var store = new StateStore(Path.Combine(directory, "peers.json"));
        store.Remember(first.Device, first.Token);
        store.Remember(second.Device, second.Token);
        // In explicit shutdown mode, closing windows does not by itself end app.Run.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var exitCode = 1;
        // The window is placed far off screen and kept out of the taskbar so the test runs unseen.
        var window = new MainWindow(store, _ => Task.FromResult((IReadOnlyList<Device>)[first.Device, second.Device]))
        { ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual, Left = -20000, Top = -20000 };
        window.Loaded += async (_, _) =>
        {
            try
            {
                // Throws a timeout if the window's first search has not finished within 10
                // seconds.
                await window.FirstSearch.Task.WaitAsync(TimeSpan.FromSeconds(10));
                if (trayOnly) await window.ExerciseTrayAsync(first, second, directory);
                else await window.ExerciseFinderAsync(first, second, directory);
                File.WriteAllText(Path.Combine(directory, "result.txt"), trayOnly
                    ? "PASS: hidden-window tray start/stop; multiple-phone selection; repeated-click guard; stale menu isolation; 503/401 recovery; reconnect; pairing/add navigation; single-phone and offline menus"
                    : "PASS: repeated start/stop; authenticated HTTP; remote stop; selected-device isolation; stale response; 503 recovery; failed start/stop recovery; 401; offline; compact screenshot");
                exitCode = 0;
            }
            catch (Exception error) { File.WriteAllText(Path.Combine(directory, "result.txt"), error.ToString()); }
            finally { window.Quit(); }
        };
        // Blocks until the application shuts down, so the returned code is 0 only if the Loaded
        // handler passed.
        app.Run(window);
        return exitCode;
    }
}
