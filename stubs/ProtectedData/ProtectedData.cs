// Stand-in for Windows DPAPI, which this Linux machine lacks. It encrypts for real: AES-GCM under a
// random 256-bit key kept in the user's profile, in a file that user alone may read.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    /// <summary>
    /// The scope argument is ignored: data is always sealed with this user's key file, whereas
    /// Windows DPAPI with LocalMachine lets any account on that machine unprotect it.
    /// </summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] output = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(output, 0);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static readonly object Gate = new();

    private static byte[] Key()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-standin");
        string file = Path.Combine(folder, "key");
        lock (Gate)
        {
            if (File.Exists(file)) return File.ReadAllBytes(file);
            Directory.CreateDirectory(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            byte[] key = RandomNumberGenerator.GetBytes(32);
            using (var stream = new FileStream(file, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                stream.Write(key);
            return key;
        }
    }
}
