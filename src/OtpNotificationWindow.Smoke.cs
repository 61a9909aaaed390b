using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DraneRa;

internal sealed partial class OtpNotificationWindow
{
    /// The copy retries a busy clipboard, so this waits up to two seconds.
    public async Task AssertCopiedAsync(string code)
    {
        for (var i = 0; i < 40; i++)
        {
            try { if (Card.Feedback.Text == "已复制验证码" && Clipboard.GetText() == code) return; }
            catch (System.Runtime.InteropServices.ExternalException) { }
            await Task.Delay(50);
        }
        throw new Exception("验证码未复制：" + Card.Feedback.Text);
    }

    /// Three notices stack without overlap, close the gap one leaves, and close by themselves.
    public static async Task SmokeAsync(string png)
    {
        var lifetime = Lifetime; Lifetime = TimeSpan.FromSeconds(2);
        try
        {
            var notices = NotificationThemes.All.Take(3).Select((t, i) => Present("我的手机", "短信验证码", $"48291{i}", t.Id)).ToArray();
            await Task.Delay(30);
            var boxes = notices.Select(n => new Rect(n.Left, n.Top, n.ActualWidth, n.ActualHeight)).ToArray();
            if (boxes.Any(b => b.Height < 180)) throw new Exception("通知未布局");
            for (var i = 0; i < boxes.Length; i++)
                for (var j = i + 1; j < boxes.Length; j++)
                    if (boxes[i].IntersectsWith(boxes[j])) throw new Exception("通知重叠");
            var top = boxes.Min(b => b.Top);
            var sheet = new DrawingVisual();
            using (var context = sheet.RenderOpen())
                foreach (var (notice, box) in notices.Zip(boxes))
                    context.DrawRectangle(new VisualBrush(notice.Card), null, new Rect(0, box.Top - top, box.Width, box.Height));
            var bitmap = new RenderTargetBitmap((int)boxes.Max(b => b.Width), (int)(boxes.Max(b => b.Bottom) - top), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(sheet);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var file = File.Create(png)) encoder.Save(file);
            notices[1].Close();
            if (notices[2].Top != boxes[1].Top) throw new Exception("关闭后其余通知未补位");
            for (var i = 0; i < 50 && notices.Any(n => n.IsVisible); i++) await Task.Delay(100);
            if (notices.Any(n => n.IsVisible)) throw new Exception("通知未自动关闭");
        }
        finally { Lifetime = lifetime; }
    }
}
