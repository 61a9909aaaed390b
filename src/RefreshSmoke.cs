/*
 * Drives an off-screen MainWindow through five manual refresh rounds and a shutdown, checking
 * button state, search counts, icon animation, timing and hint text, saving PNG snapshots and
 * returning 0 on success or 1 on any failed check. A loopback UDP responder answers each discovery
 * packet with a fixed offer, except in "empty" mode. The Session's mode field, read by both the
 * responder and SearchAsync, decides how each round behaves. The window's first search is held on
 * a never-completed task, so every manual refresh runs while that search is still in flight.
 * Shutdown cancels the token and releases that task, and Run waits for the responder before
 * returning Result.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DraneRa;

internal static class RefreshSmoke
{
    public static int Run(string output)
    {
        Directory.CreateDirectory(output);
        using var stop = new CancellationTokenSource();
        // Binding a fixed loopback port throws a SocketException if another process already holds
        // it.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 8764));
        var session = new Session(output, stop, udp);
        // Started before the window exists so that the first discovery packet already gets a
        // reply.
        Task responder = Task.Run(session.AnswerDiscoveryAsync);
        // With explicit shutdown, closing the window does not end app.Run; only a shutdown request
        // such as the one OnLoaded triggers through Window.Quit does.
        var app = new System.Windows.Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // The far negative coordinates keep the window off every screen while it still lays out
        // and renders normally for capture.
        session.Window = new MainWindow(new StateStore(Path.Combine(output, "isolated-peers.json")), session.SearchAsync, false)
        {
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000,
            Top = -20000
        };
        session.Window.Loaded += session.OnLoaded;
        // Blocks on the dispatcher loop; all checks run inside OnLoaded on the UI thread.
        app.Run(session.Window);
        stop.Cancel();
        // Waits for the responder to notice cancellation so the UdpClient is not disposed while a
        // receive is pending.
        responder.GetAwaiter().GetResult();
        return session.Result;
    }

    internal static void Check(bool condition, string message)
    {
        if (!condition) throw new Exception(message);
    }

    private sealed class Session
    {
        private readonly string output;
        private readonly CancellationTokenSource stop;
        private readonly UdpClient udp;
        /// <summary>
        /// Stays pending until shutdown, which keeps the window's automatic first search in flight.
        /// </summary>
        private readonly TaskCompletionSource<IReadOnlyList<Device>> first = new();
        /// <summary>
        /// Incremented on the responder's thread, hence Interlocked; the UI thread reads it for
        /// before and after deltas.
        /// </summary>
        private int packets;
        private int searches;
        /// <summary>
        /// Takes the values "offers", "failure" or "empty"; OnLoaded sets it at the start of each
        /// round.
        /// </summary>
        private string mode = "offers";

        public MainWindow Window = null!;
        public int Result;

        public Session(string output, CancellationTokenSource stop, UdpClient udp)
        {
            this.output = output;
            this.stop = stop;
            this.udp = udp;
        }

        public async Task AnswerDiscoveryAsync()
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    // Cancelling the token throws OperationCanceledException, which ends the loop
                    // quietly.
                    UdpReceiveResult packet = await udp.ReceiveAsync(stop.Token);
                    Interlocked.Increment(ref packets);
                    // Empty mode still counts the packet but sends no reply, so the search finds
                    // no devices.
                    if (mode == "empty") continue;
                    using var json = JsonDocument.Parse(packet.Buffer);
                    // The reply echoes the request's nonce.
                    byte[] reply = JsonSerializer.SerializeToUtf8Bytes(new
                    {
                        app = "dranera",
                        version = 1,
                        type = "offer",
                        nonce = json.RootElement.GetProperty("nonce").GetString(),
                        deviceId = "8c4493fc-cb43-4eb8-9256-123456789abc",
                        alias = "我的小米手机",
                        model = "Xiaomi 14 Pro",
                        port = 8765
                    });
                    await udp.SendAsync(reply, packet.RemoteEndPoint, stop.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public Task<IReadOnlyList<Device>> SearchAsync(CancellationToken ct)
        {
            Interlocked.Increment(ref searches);
            // The first call is the window's automatic search, which receives the held-back task.
            if (searches == 1) return first.Task;
            // Thrown synchronously, so the failure reaches the caller before any task exists.
            if (mode == "failure") throw new IOException("simulated offline network");
            return Discovery.SearchAsync(ct, IPAddress.Loopback);
        }

        /// <summary>
        /// The null-forgiving operators mean a renamed private field surfaces as a
        /// NullReferenceException, which OnLoaded reports as a failure.
        /// </summary>
        private T Field<T>(string name) =>
            (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Window)!;

        private void Capture(string name)
        {
            Window.UpdateLayout();
            // The snapshot size comes from the laid-out window at 96 DPI, one pixel per
            // device-independent unit.
            var bitmap = new RenderTargetBitmap((int)Window.ActualWidth, (int)Window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(Window);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var file = File.Create(Path.Combine(output, name + ".png"));
            encoder.Save(file);
        }

        /// <summary>
        /// async void, so every exception is caught here; anything escaping would surface on the
        /// dispatcher.
        /// </summary>
        public async void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                Window.PrepareCapture("home", true);
                await Task.Delay(200);
                Capture("refresh-home");
                var button = Field<System.Windows.Controls.Button>("refreshControl");
                var menu = Field<System.Windows.Controls.MenuItem>("rescan");
                for (int round = 0; round < 5; round++)
                {
                    // Rounds 0 to 2 return offers, round 3 fails and round 4 finds nothing, so
                    // round 4 checks that the earlier single device survives an empty retry.
                    mode = round == 3 ? "failure" : round == 4 ? "empty" : "offers";
                    Window.PrepareCapture("add", true);
                    var started = Stopwatch.StartNew();
                    int beforeSearches = searches;
                    int beforePackets = packets;
                    button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                    Check(!button.IsEnabled && !menu.IsEnabled, "Refresh entry points must disable immediately");
                    // The count must rise by exactly one even though the automatic search has not
                    // finished.
                    Check(searches == beforeSearches + 1, "Manual discovery must start during an in-flight automatic search");
                    // A second entry point clicked mid-refresh must not start another search.
                    menu.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.MenuItem.ClickEvent));
                    Check(searches == beforeSearches + 1, "Duplicate manual request started another search");
                    var rotation = Field<RotateTransform>("refreshRotation");
                    double angle = rotation.Angle;
                    await Task.Delay(180);
                    // After 180 ms the icon must have turned by more than one degree.
                    Check(Math.Abs(rotation.Angle - angle) > 1, "Refresh icon did not animate");
                    await Task.Delay(800);
                    // About 980 ms have passed, so the two-second cycle must still hold the button
                    // disabled.
                    Check(!button.IsEnabled, "Button enabled before the two-second cycle ended");
                    if (mode == "offers" && round == 0) Capture("refresh-searching");
                    while (!button.IsEnabled && started.Elapsed.TotalSeconds < 4) await Task.Delay(30);
                    double elapsed = started.Elapsed.TotalSeconds;
                    // Completion must fall within 1.9 s and 3 s, for example 2.05 s passes while
                    // 1.5 s or 3.2 s fails.
                    Check(button.IsEnabled && menu.IsEnabled && elapsed >= 1.9 && elapsed < 3, "Two-second refresh/retry timing failed");
                    Check(!rotation.HasAnimatedProperties, "Animation remained active after refresh");
                    string hint = Field<System.Windows.Controls.TextBlock>("pageHint").Text;
                    var deviceList = Field<System.Windows.Controls.ListBox>("deviceList");
                    if (mode == "offers")
                        Check(packets - beforePackets >= 1 && hint.Contains("1 台") && deviceList.Items.Count == 1,
                            "Refresh did not send UDP discovery or display the result");
                    if (mode == "failure")
                        Check(hint.Contains("搜索失败"), "Failure was not visible");
                    if (mode == "empty")
                        Check(hint.Contains("暂未发现") && deviceList.Items.Count == 1, "Empty retry must retain the existing list");
                    Console.WriteLine($"PASS refresh {round + 1}: {mode}, {started.Elapsed.TotalSeconds:F2}s, packets={packets - beforePackets}");
                    if (round == 0) Capture("refresh-complete");
                }
                mode = "offers";
                // Starts a refresh and then tears everything down, so the cleanup check runs
                // mid-cycle.
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                stop.Cancel();
                first.TrySetResult(Array.Empty<Device>());
                // Cancels the window's private lifetime token, as a real shutdown would.
                Field<CancellationTokenSource>("lifetime").Cancel();
                await Task.Delay(100);
                Check(!Field<bool>("manualRefreshing"), "Refresh did not clean up on shutdown");
                Console.WriteLine("PASS shutdown cancellation");
                Window.Quit();
            }
            catch (Exception error)
            {
                Result = 1;
                Console.Error.WriteLine(error);
                stop.Cancel();
                // Releases the held search so nothing waits on it after quitting.
                first.TrySetResult(Array.Empty<Device>());
                Window.Quit();
            }
        }
    }
}
