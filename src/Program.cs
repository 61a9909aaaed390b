using System.Net;
using System.Runtime.CompilerServices;
using System.Windows;

namespace DraneRa;

internal static class Program
{
    /// No arguments starts the app; the --smoke-* arguments run one self-check and return its exit code.
    [STAThread]
    private static int Main(string[] args) => args.Length > 0 ? SelfCheck(args) : Start();

    internal static int SelfCheck(string[] args)
    {
        string Argument() => args.Length > 1 ? args[1] : throw new ArgumentException($"{args[0]} needs a path");
        return args[0] switch
        {
            "--smoke-sync" => SyncSmoke.Run(),
            "--smoke-update" => UpdateSmoke.Run(Argument()),
            "--smoke-fixture" => FixtureSmoke.RunAsync(Argument()).GetAwaiter().GetResult(),
            "--smoke-finder" => FinderSmoke.Run(Argument()),
            "--smoke-tray" => FinderSmoke.Run(Argument(), true),
            "--smoke-refresh" => RefreshSmoke.Run(Argument()),
            "--smoke-styles" => NotificationStyleSmoke.Run(Argument()),
            _ => throw new ArgumentException("未知参数：" + args[0]),
        };
    }

    // Kept out of SelfCheck, so the checks that touch no WPF type run without the desktop framework.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Start()
    {
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        // DRANERA_DISCOVERY points the search at one address instead of the LAN, e.g. 127.0.0.1 for the phone relay stand-in.
        var target = Environment.GetEnvironmentVariable("DRANERA_DISCOVERY") is { Length: > 0 } address ? IPAddress.Parse(address) : null;
        var window = new MainWindow(new StateStore(), ct => Discovery.SearchAsync(ct, target));
        window.Show();
        return app.Run();
    }
}
