using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraneRa;

/// Signed update manifests and update packages.
internal static class AppUpdates
{
    /// The manifest signer's ECDSA P-256 public key (SubjectPublicKeyInfo).
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQ3nZYcv1ckobd0duyv1xDJsHPi/WotguCaiejFB1MX1PztFeXTq+YMWqZpMQ1csTzOu1FvnRMZFEL7JTlHvr6g==";

    /// Reads {"body": base64 manifest JSON, "signature": base64 IEEE P1363 ECDSA-SHA256 over the body's bytes}
    /// and returns the manifest once the signature verifies.
    public static JsonDocument Verify(byte[] raw)
    {
        byte[] body;
        try
        {
            using var envelope = JsonDocument.Parse(raw);
            body = Convert.FromBase64String(envelope.RootElement.GetProperty("body").GetString()!);
            byte[] signature = Convert.FromBase64String(envelope.RootElement.GetProperty("signature").GetString()!);
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!key.VerifyData(body, signature, HashAlgorithmName.SHA256)) throw new CryptographicException();
            return JsonDocument.Parse(body);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or CryptographicException or ArgumentException)
        {
            throw new Exception("更新签名验证失败");
        }
    }

    /// Unpacks package into folder; refuses the whole package, before writing anything, when an entry would land outside folder.
    public static void Extract(string package, string folder)
    {
        string root = Path.GetFullPath(folder);
        string prefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        using ZipArchive zip = ZipFile.OpenRead(package);
        if (zip.Entries.Any(e => !Path.GetFullPath(Path.Combine(root, e.FullName)).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            throw new Exception("更新包结构无效");
        zip.ExtractToDirectory(root, true);
    }
}
