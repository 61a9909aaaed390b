/*
 * Drives a WPF application through a visual and behavioral check of the notification themes. Each
 * of the ten themes is rendered to PNG alone, with long text, and on a shared contact sheet; the
 * style picker is then exercised through select, cancel, save, reopen, failed save and random, and
 * stored settings are checked for fallback. Real notifications are then shown for every theme and
 * for random over three rounds. All work runs in the Startup handler; any exception sets the exit
 * code to 1, and the clipboard is restored before shutdown.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DraneRa;

internal static class NotificationStyleSmoke
{
    /// <summary>
    /// Throws so the first failed check jumps to the catch in Run, which prints it and sets the
    /// result to 1.
    /// </summary>
    static void Assert(bool value, string message)
    { if (!value) throw new Exception(message); }
    /// <summary>
    /// Measure, Arrange and UpdateLayout give a view that is not in any window a real size before
    /// rendering. Scale multiplies both pixel size and DPI, so layout is unchanged but sharper: 368
    /// by 180 at scale 2 becomes a 736 by 360 bitmap at 192 DPI.
    /// </summary>
    internal static void Capture(FrameworkElement view, string path, double width, double height, double scale = 1)
    {
        view.Measure(new Size(width, height));
        view.Arrange(new Rect(0, 0, width, height));
        view.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)(width * scale), (int)(height * scale), 96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(view);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Uses the window's current ActualWidth and ActualHeight at 96 DPI, so the window must already
    /// be shown and laid out.
    /// </summary>
    static void CaptureWindow(Window window, string path)
    {
        window.UpdateLayout();
        var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Places the window far off screen, out of the taskbar and without activation, so Show can lay
    /// it out for capture without it appearing or taking focus; call it before Show.
    /// </summary>
    static void Hide(Window window)
    {
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = -20000; window.Top = -20000; window.ShowActivated = false;
    }

    public static int Run(string directory)
    {
        Directory.CreateDirectory(directory);
        // Closing picker windows must not end the app; only the Shutdown call in the finally block
        // does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var result = 0;
        app.Startup += async (_, _) =>
        {
            IDataObject? clipboard = null;
            try
            {
                // The copy buttons overwrite the clipboard, so its prior content is kept here and
                // put back in finally.
                clipboard = Clipboard.GetDataObject();
                OtpNotificationWindow.TestOffscreen = true;
                Assert(NotificationThemes.All.Length == 10 && NotificationThemes.All.Select(t => t.Id).Distinct().Count() == 10, "Ten unique themes");
                Assert(new StateStore(Path.Combine(directory, Guid.NewGuid() + ".json")).NotificationStyle == "random", "Fresh settings default to random");
                // A fixed seed makes the thousand draws repeatable, so the check that every theme
                // appears cannot fail by chance.
                var smokeRandom = new Random(516);
                Assert(Enumerable.Range(0, 1_000).Select(_ => NotificationThemes.Resolve("random", smokeRandom).Id).ToHashSet().SetEquals(NotificationThemes.All.Select(t => t.Id)), "Random must reach all ten themes");
                var peers = Path.Combine(directory, "peers.json");
                var state = new StateStore(peers);
                state.NotificationStyle = "classic";
                var sheet = new System.Windows.Media.DrawingVisual();
                using (var context = sheet.RenderOpen())
                {
                    context.DrawRectangle(NotificationThemes.Brush("#E9EDF3"), null, new Rect(0, 0, 800, 1150));
                    for (int i = 0; i < 10; i++)
                    {
                        var theme = NotificationThemes.All[i];
                        var view = new NotificationCard(theme, "我的手机", "短信验证码", "482916") { Width = 368, Height = 180 };
                        Capture(view, Path.Combine(directory, theme.Id + ".png"), 368, 180, 2);
                        // Two columns 392 px apart and five rows 224 px apart: for i = 3, ox = 416
                        // and oy = 246, with the card 28 px below its title; the last row ends at
                        // 1126, inside the 1150-high sheet.
                        int ox = 24 + i % 2 * 392, oy = 22 + i / 2 * 224;
                        context.DrawText(new FormattedText(theme.Name, CultureInfo.GetCultureInfo("zh-CN"), System.Windows.FlowDirection.LeftToRight, new Typeface("Microsoft YaHei UI"), 15, NotificationThemes.Brush("#17243B"), 1), new System.Windows.Point(ox, oy));
                        // The VisualBrush reuses the view that Capture already laid out at 368 by
                        // 180.
                        context.DrawRectangle(new VisualBrush(view), null, new Rect(ox, oy + 28, 368, 180));
                        // A 60-character name and an 8-digit code test overflow; these go only to
                        // their own files, not onto the sheet.
                        Capture(new NotificationCard(theme, new string('长', 60), "短信验证码", "00123456"), Path.Combine(directory, theme.Id + "-long.png"), 368, 180, 2);
                    }
                }
                var sheetBitmap = new RenderTargetBitmap(800, 1150, 96, 96, PixelFormats.Pbgra32);
                sheetBitmap.Render(sheet);
                var sheetEncoder = new PngBitmapEncoder();
                sheetEncoder.Frames.Add(BitmapFrame.Create(sheetBitmap));
                using (var sheetFile = File.Create(Path.Combine(directory, "all-styles.png"))) sheetEncoder.Save(sheetFile);
                var picker = new NotificationStyleWindow(state); Hide(picker); picker.Show(); picker.UpdateLayout(); CaptureWindow(picker, Path.Combine(directory, "picker.png"));
                // Clicking a choice only changes the draft; the stored style stays classic until
                // Save.
                picker.Choices["coral"].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                Assert(state.NotificationStyle == "classic", "Selecting must not save");
                picker.Close();
                // Reopening after closing without saving must show the stored style, not the
                // discarded draft.
                picker = new NotificationStyleWindow(state); Hide(picker); picker.Show();
                Assert(picker.SelectedStyle == "classic", "Cancel must preserve choice");
                picker.Choices["pixel"].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                picker.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // A fresh StateStore reads from disk, proving the save was written and not just
                // held in memory.
                Assert(picker.Saved && new StateStore(peers).NotificationStyle == "pixel", "Save/reload failed");
                picker = new NotificationStyleWindow(new StateStore(peers)); Hide(picker); picker.Show(); Assert(picker.SelectedStyle == "pixel", "Reopen selected theme");
                picker.Gallery.ScrollToEnd(); picker.UpdateLayout(); CaptureWindow(picker, Path.Combine(directory, "picker-bottom.png"));
                picker.Width = 720; picker.Height = 500; picker.UpdateLayout(); CaptureWindow(picker, Path.Combine(directory, "picker-compact.png"));
                picker.Close();
                picker = new NotificationStyleWindow(state); Hide(picker); picker.Show(); picker.Select("neon");
                // ChangeExtension turns peers.json into peers.settings.json in the same directory.
                var settingsFile = Path.ChangeExtension(peers, "settings.json");
                // Holding the file with FileShare.None during the click makes the save fail; the
                // handle closes before the retry below, which must succeed.
                using (new FileStream(settingsFile, FileMode.Open, FileAccess.Read, FileShare.None)) picker.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                Assert(!picker.Saved && picker.IsVisible && picker.Error.Text.Length > 0 && picker.SelectedStyle == "neon" && state.NotificationStyle == "pixel", "Save failure must retain draft and saved theme");
                picker.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                Assert(new StateStore(peers).NotificationStyle == "neon", "Retry save failed");
                picker = new NotificationStyleWindow(state); Hide(picker); picker.Show();
                // Random behaves like any other choice: a draft until saved, then stored and
                // restored as the literal value random.
                picker.Choices["random"].RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                Assert(state.NotificationStyle == "neon", "Random selection must remain draft");
                picker.SaveButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                Assert(new StateStore(peers).NotificationStyle == "random", "Random selection persistence");
                picker = new NotificationStyleWindow(new StateStore(peers)); Hide(picker); picker.Show();
                Assert(picker.SelectedStyle == "random", "Random selection restored");
                CaptureWindow(picker, Path.Combine(directory, "picker-random.png"));
                picker.Width = 720; picker.Height = 500; picker.UpdateLayout(); CaptureWindow(picker, Path.Combine(directory, "random-compact.png"));
                picker.Close();
                // An unknown style id and a file with no style key must both load as random.
                File.WriteAllText(settingsFile, "{\"notifications\":false,\"notificationStyle\":\"future-style\"}");
                Assert(new StateStore(peers).NotificationStyle == "random", "Unknown theme fallback");
                File.WriteAllText(settingsFile, "{\"notifications\":true}");
                Assert(new StateStore(peers).NotificationStyle == "random", "Older settings migration");
                for (int round = 0; round < 3; round++)
                {
                    // Presenting with random must settle on one concrete theme and keep it after
                    // copying.
                    var randomNotice = OtpNotificationWindow.Present("我的手机", "验证码", "00123456", "random");
                    var chosen = randomNotice.Card.Theme.Id;
                    Assert(NotificationThemes.All.Any(t => t.Id == chosen), "Actual random notice must use concrete theme");
                    randomNotice.Card.CopyButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    await randomNotice.AssertCopiedAsync("00123456");
                    Assert(randomNotice.Card.Theme.Id == chosen, "Visible notice must retain its chosen style");
                    randomNotice.Close();
                    foreach (var theme in NotificationThemes.All)
                    {
                        var notice = OtpNotificationWindow.Present("我的手机", "验证码", "00123456", theme.Id);
                        await Task.Delay(30);
                        Assert(notice.Card.Theme.Id == theme.Id, "Applied theme mismatch");
                        notice.Card.CopyButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        await notice.AssertCopiedAsync("00123456");
                        notice.Close();
                    }
                    await OtpNotificationWindow.SmokeAsync(Path.Combine(directory, $"stack-{round}.png"));
                    Console.WriteLine($"PASS round {round + 1}: 10 styled real notifications, immutable copy, stacking and auto-close");
                }
                Console.WriteLine("PASS: 10 native renders + 8-digit/long names; select/cancel/save/reopen; failed-save retry; legacy/unknown style fallback");
                // Returning inside try still runs finally, which restores the clipboard and shuts
                // down with result 0.
                return;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); result = 1; }
            finally
            {
                // Restore errors are swallowed so Shutdown always runs; passing true keeps the
                // data on the clipboard after the process exits.
                try { if (clipboard is not null) Clipboard.SetDataObject(clipboard, true); } catch { }
                app.Shutdown(result);
            }
        };
        // Run blocks on the dispatcher loop until Shutdown, and only then is the result set by the
        // handler returned.
        app.Run();
        return result;
    }
}
