/*
 * Runs a chain of update-handling self-checks that throws at the first broken expectation and
 * returns 0 only when every check passes. It covers reminder timing, a signed manifest whose
 * channel must be wifi, rejection of a swapped body, rejection of a zip entry that leaves the
 * target folder, and validation of an online announcement by sender address.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.Json;

namespace DraneRa;

static class UpdateSmoke
{
    public static int Run(string manifest)
    {
        var policy = new UpdatePolicy { RemindedVersion = "0.2.6", RemindedAt = 1000000 };
        // The same version 300000 after the last reminder must be refused, while a newer version,
        // or the same one at 87400000, must be allowed.
        if (policy.MayRemind(1300000, "0.2.6") || !policy.MayRemind(1300000, "0.2.7") || !policy.MayRemind(87400000, "0.2.6"))
        {
            throw new Exception("Release reminders failed");
        }
        var raw = File.ReadAllBytes(manifest);
        using (var doc = AppUpdates.Verify(raw))
        {
            if (doc.RootElement.GetProperty("channel").GetString() != "wifi")
            {
                throw new Exception("Wrong channel");
            }
        }
        using var document = JsonDocument.Parse(raw);
        var body = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"channel\":\"cloud\"}"));
        // The manifest's own signature is paired with a new body. The catch matches only the exact
        // failure message, so the "accepted" exception or any other error still escapes.
        var tampered = JsonSerializer.SerializeToUtf8Bytes(new { body, signature = document.RootElement.GetProperty("signature").GetString() });
        try
        {
            using var _ = AppUpdates.Verify(tampered);
            throw new InvalidOperationException("Tampered manifest accepted");
        }
        catch (Exception ex) when (ex.Message == "更新签名验证失败") { }

        // A fresh GUID folder keeps runs apart, and the finally block removes it even when a check
        // throws.
        var temp = Path.Combine(Path.GetTempPath(), "fennotra-update-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            var bad = Path.Combine(temp, "bad.zip");
            using (var zip = ZipFile.Open(bad, ZipArchiveMode.Create))
            {
                using var entry = zip.CreateEntry("../escape.dll").Open();
                entry.WriteByte(1);
            }
            try { AppUpdates.Extract(bad, temp); throw new InvalidOperationException("Traversal accepted"); }
            catch (Exception ex) when (ex.Message == "更新包结构无效") { }
        }
        finally
        {
            Directory.Delete(temp, true);
        }
        var announce = JsonSerializer.SerializeToUtf8Bytes(new { app = "dranera", version = 1, type = "online", deviceId = Guid.NewGuid().ToString() });
        if (!OnlineListener.Valid(announce, IPAddress.Parse("192.168.1.100")) ||
            OnlineListener.Valid(announce, IPAddress.Parse("8.8.8.8")) ||
            OnlineListener.Valid(Encoding.UTF8.GetBytes("{}"), IPAddress.Parse("192.168.1.100")))
        {
            throw new Exception("Announcement validation failed");
        }
        Console.WriteLine("PASS: signed Wi-Fi manifest / tamper rejection / zip traversal rejection / online hint validation");
        return 0;
    }
}
