/*
 * The first test runs the update self-check on the signed manifest copied to the test output's
 * data folder. The second checks that Verify gives one message for every malformed envelope. The
 * third checks that Extract unpacks a valid zip, and that it refuses a zip with an entry escaping
 * the target without writing anything.
 */
using System.IO.Compression;

namespace DraneRa.Tests;

public class UpdateTests
{
    [Fact]
    public void UpdateSelfCheckPassesOnTheSignedManifest() =>
        Assert.Equal(0, Program.SelfCheck(["--smoke-update", Path.Combine(AppContext.BaseDirectory, "data", "update-manifest.json")]));

    [Fact]
    public void MalformedEnvelopesFailVerification()
    {
        // The inputs are non-JSON text, an object without a signature, a body that is not base64,
        // and a JSON array.
        foreach (var raw in new[] { "not json", "{\"body\":\"e30=\"}", "{\"body\":\"%%\",\"signature\":\"AA==\"}", "[]" })
            Assert.Equal("更新签名验证失败", Assert.Throws<Exception>(() => AppUpdates.Verify(System.Text.Encoding.UTF8.GetBytes(raw))).Message);
    }

    [Fact]
    public void ExtractUnpacksAGoodPackageAndWritesNothingOfABadOne()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string Package(params string[] names)
            {
                string path = Path.Combine(folder, Guid.NewGuid() + ".zip");
                using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
                // Each entry's content is its own name, so reading it back checks both where it
                // landed and what it holds.
                foreach (string name in names) using (var stream = new StreamWriter(zip.CreateEntry(name).Open())) stream.Write(name);
                return path;
            }
            // The bad zip puts a harmless entry before the escaping one, so the test shows that
            // even valid earlier entries are not written.
            string good = Package("app/DraneRa.dll"), bad = Package("first.dll", "app/../../escape.dll");
            AppUpdates.Extract(good, Path.Combine(folder, "good"));
            Assert.Equal("app/DraneRa.dll", File.ReadAllText(Path.Combine(folder, "good", "app", "DraneRa.dll")));
            Assert.Equal("更新包结构无效", Assert.Throws<Exception>(() => AppUpdates.Extract(bad, Path.Combine(folder, "bad"))).Message);
            // The bad target may be missing or empty, but it must not hold files.
            Assert.False(Directory.Exists(Path.Combine(folder, "bad")) && Directory.EnumerateFileSystemEntries(Path.Combine(folder, "bad")).Any());
            Assert.False(File.Exists(Path.Combine(folder, "escape.dll")));
        }
        finally { Directory.Delete(folder, true); }
    }
}
