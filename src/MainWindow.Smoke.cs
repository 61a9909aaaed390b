using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DraneRa;

/// Find-my-phone checks for FinderSmoke: each throws at the first PASS item that does not hold.
internal sealed partial class MainWindow
{
    public async Task ExerciseFinderAsync(FinderFixture first, FinderFixture second, string directory)
    {
        await Until(() => Live(first) && Live(second), "both phones linked", 10000);
        Select(first);
        for (int round = 1; round <= 3; round++)
        {
            findButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check(!findButton.IsEnabled, "repeated start/stop");
            await Settled("repeated start/stop");
            Check(first.Starts == round && first.Ringing && Label == "停止响铃", "repeated start/stop");
            await Press("repeated start/stop");
            Check(first.Stops == round && !first.Ringing && Label == "寻找手机", "repeated start/stop");
        }
        // The fixture counts a start or stop only past its cookie check.
        Check(first.Starts == 3 && first.Stops == 3 && findStatus.Text == "", "authenticated HTTP");
        await Press("remote stop");
        first.Ringing = false;
        await Until(() => Label == "寻找手机" && first.Stops == 3, "remote stop");
        Select(second);
        await Press("selected-device isolation");
        Check(second.Starts == 1 && second.Ringing && first.Starts == 4 && !first.Ringing, "selected-device isolation");
        await Press("selected-device isolation");
        Check(second.Stops == 1 && !second.Ringing && first.Stops == 3, "selected-device isolation");
        // A slow start on the first phone answers while the second one is selected.
        Select(first);
        first.Delay = 1500;
        findButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        Select(second);
        Check(findButton.IsEnabled && Label == "寻找手机", "stale response");
        await Settled("stale response");
        first.Delay = 0;
        Check(first.Ringing && Label == "寻找手机" && findStatus.Text == "" && findButton.IsEnabled, "stale response");
        Select(first);
        Check(Label == "停止响铃", "stale response");
        await Press("stale response");
        await Recover(first, 503, "0.6.8", "503 recovery");
        await Recover(first, 500, "500", "failed start/stop recovery");
        await Recover(first, 500, "500", "failed start/stop recovery");
        await Press("failed start/stop recovery");
        await Recover(first, 401, "授权已失效", "401");
        await Press("401");
        Check(!first.Ringing && !second.Ringing, "401");
        links[first.Device.DeviceId].Dispose();
        await Press("offline");
        Check(findStatus.Text.Contains("离线") && findButton.IsEnabled && Label == "寻找手机", "offline");
        PrepareCapture("home", true);
        await Task.Delay(200);
        UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)ActualWidth, (int)ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(this);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        string png = Path.Combine(directory, "finder-compact.png");
        using (var file = File.Create(png)) encoder.Save(file);
        Check(Math.Abs(ActualWidth - MinWidth) < 1 && Math.Abs(ActualHeight - MinHeight) < 1 && new FileInfo(png).Length > 0, "compact screenshot");
    }

    public async Task ExerciseTrayAsync(FinderFixture first, FinderFixture second, string directory)
    {
        await Until(() => Live(first) && Live(second), "both phones linked", 10000);
        string one = first.Device.Alias, two = second.Device.Alias;
        Hide();
        await Tray(one, "hidden-window tray start/stop");
        Check(!IsVisible && first.Starts == 1 && first.Ringing, "hidden-window tray start/stop");
        await Tray(one, "hidden-window tray start/stop");
        Check(!IsVisible && first.Stops == 1 && !first.Ringing, "hidden-window tray start/stop");
        BuildTrayFind();
        Check(trayFind.DropDownItems.Count == 2, "multiple-phone selection");
        await Tray(two, "multiple-phone selection");
        Check(second.Starts == 1 && second.Ringing && first.Starts == 1 && !first.Ringing, "multiple-phone selection");
        await Tray(two, "multiple-phone selection");
        Check(second.Stops == 1 && !second.Ringing, "multiple-phone selection");
        first.Delay = 800;
        var item = TrayEntry(one);
        item.PerformClick();
        item.PerformClick();
        await Settled("repeated-click guard");
        first.Delay = 0;
        Check(first.Starts == 2 && first.Ringing, "repeated-click guard");
        await Tray(one, "repeated-click guard");
        // An item of an older menu starts the second phone after a newer menu started the first.
        var stale = TrayEntry(two);
        await Tray(one, "stale menu isolation");
        stale.PerformClick();
        await Settled("stale menu isolation");
        Check(second.Starts == 2 && second.Ringing && first.Ringing && first.Stops == 2, "stale menu isolation");
        await Tray(one, "stale menu isolation");
        await Tray(two, "stale menu isolation");
        Check(!first.Ringing && !second.Ringing, "stale menu isolation");
        foreach (var (error, message) in new[] { (503, "0.6.8"), (401, "授权已失效") })
        {
            first.Error = error;
            await Tray(one, "503/401 recovery");
            first.Error = 0;
            Check(tray.BalloonTipText.Contains(message) && !first.Ringing, "503/401 recovery");
            await Tray(one, "503/401 recovery");
            Check(first.Ringing, "503/401 recovery");
            await Tray(one, "503/401 recovery");
        }
        var dropped = links[first.Device.DeviceId];
        dropped.Dispose();
        await Until(() => links.GetValueOrDefault(first.Device.DeviceId) is { } link && link != dropped && link.Connected, "reconnect", 15000);
        int starts = first.Starts;
        await Tray(one, "reconnect");
        Check(first.Starts == starts + 1 && first.Ringing, "reconnect");
        await Tray(one, "reconnect");
        trayMenu.Items.Cast<System.Windows.Forms.ToolStripItem>().First(i => i.Text == "添加手机").PerformClick();
        Check(IsVisible && addPage.Visibility == Visibility.Visible && homePage.Visibility != Visibility.Visible, "pairing/add navigation");
        Hide();
        // Checked before the relink a drop schedules three seconds later.
        links[second.Device.DeviceId].Dispose();
        await Until(() => !links.ContainsKey(second.Device.DeviceId), "single-phone and offline menus");
        BuildTrayFind();
        Check(trayFind.DropDownItems.Count == 0 && trayFind.Enabled && trayFind.Text == "寻找手机", "single-phone and offline menus");
        trayFind.PerformClick();
        await Settled("single-phone and offline menus");
        BuildTrayFind();
        Check(first.Ringing && trayFind.Text == "停止响铃", "single-phone and offline menus");
        trayFind.PerformClick();
        await Settled("single-phone and offline menus");
        links[first.Device.DeviceId].Dispose();
        await Until(() => !Live(first) && !Live(second), "single-phone and offline menus");
        BuildTrayFind();
        Check(!first.Ringing && !trayFind.Enabled && trayFind.Text!.Contains("离线"), "single-phone and offline menus");
    }

    private string Label => findButton.Content as string ?? "";

    private bool Live(FinderFixture phone) => links.TryGetValue(phone.Device.DeviceId, out var link) && link.Connected;

    private void Select(FinderFixture phone) =>
        deviceList.SelectedItem = deviceList.Items.Cast<DeviceRow>().First(r => r.Id == phone.Device.DeviceId);

    private static void Check(bool condition, string item)
    {
        if (!condition) throw new Exception("FAIL " + item);
    }

    private static async Task Until(Func<bool> done, string item, int milliseconds = 8000)
    {
        var watch = Stopwatch.StartNew();
        while (!done())
        {
            if (watch.ElapsedMilliseconds > milliseconds) throw new Exception("FAIL " + item + " (timed out)");
            await Task.Delay(20);
        }
    }

    private Task Settled(string item) => Until(() => findBusy.Count == 0, item);

    private Task Press(string item)
    {
        findButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        return Settled(item);
    }

    /// A request the phone refuses shows its message and changes nothing; the next click works.
    private async Task Recover(FinderFixture phone, int error, string message, string item)
    {
        bool before = phone.Ringing;
        phone.Error = error;
        await Press(item);
        phone.Error = 0;
        Check(findStatus.Text.Contains(message) && findButton.IsEnabled && phone.Ringing == before && Label == (before ? "停止响铃" : "寻找手机"), item);
        await Press(item);
        Check(findStatus.Text == "" && phone.Ringing != before, item);
    }

    private System.Windows.Forms.ToolStripItem TrayEntry(string alias)
    {
        BuildTrayFind();
        return trayFind.DropDownItems.Cast<System.Windows.Forms.ToolStripItem>().First(i => i.Text!.StartsWith(alias));
    }

    private Task Tray(string alias, string item)
    {
        TrayEntry(alias).PerformClick();
        return Settled(item);
    }
}
