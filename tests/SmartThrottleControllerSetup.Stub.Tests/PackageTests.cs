/*
 * Exercises the static helpers of StubPackageDownloader and StubTokenVerifier on real files:
 * extraction over an existing file, hash checks in either letter case, and refusal of a signature
 * from another key. xUnit makes a new instance for each test, so each test gets its own empty temp
 * folder, which Dispose removes with everything in it.
 */
using System.IO.Compression;
using SmartThrottleControllerSetup.Stub;

namespace SmartThrottleControllerSetup.Stub.Tests;

public sealed class PackageTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "stub-tests-" + Guid.NewGuid().ToString("N"));

    public PackageTests() => Directory.CreateDirectory(_dir);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string MakeZip(string entryName, string content)
    {
        var zipPath = Path.Combine(_dir, "setup.zip");
        // ZipFile.Open in Create mode fails if the file already exists, and every call uses the
        // same setup.zip path, so MakeZip can run only once per test.
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        using var writer = new StreamWriter(zip.CreateEntry(entryName).Open());
        writer.Write(content);
        // The using declarations dispose the writer and then the archive after this return value
        // is taken, so the caller gets a complete zip on disk.
        return zipPath;
    }

    [Fact]
    public void ExtractZip_puts_setup_exe_in_place_over_a_leftover()
    {
        var zipPath = MakeZip("setup.exe", "new");
        var destDir = Path.Combine(_dir, StubConfig.ExtractDirName);
        Directory.CreateDirectory(destDir);
        File.WriteAllText(Path.Combine(destDir, "setup.exe"), "old leftover");

        StubPackageDownloader.ExtractZip(zipPath, destDir, null);

        Assert.Equal("new", File.ReadAllText(Path.Combine(destDir, "setup.exe")));
    }

    [Fact]
    public void VerifySha256_takes_upper_case_and_refuses_a_wrong_hash()
    {
        var zipPath = MakeZip("setup.exe", "x");
        var hex = StubPackageDownloader.ComputeSha256Hex(zipPath);

        // Passing the upper-cased hex shows that the comparison ignores letter case; 64 zeros has
        // the right length but cannot match.
        StubPackageDownloader.VerifySha256(zipPath, hex.ToUpperInvariant(), null);
        Assert.Throws<StubVerificationException>(
            () => StubPackageDownloader.VerifySha256(zipPath, new string('0', 64), null));
    }

    [Fact]
    public void A_signature_not_made_by_the_release_key_is_refused()
    {
        var hex = new string('a', 64);
        var foreign = Convert.ToBase64String(Enumerable.Range(1, 64).Select(i => (byte)i).ToArray());

        Assert.False(StubTokenVerifier.VerifyPackageSignature(hex, foreign));
        Assert.Throws<StubVerificationException>(() => StubPackageDownloader.VerifySignature(hex, foreign, null));
        // Text that is not Base64 throws FormatException out of VerifyPackageSignature instead of
        // giving false.
        Assert.Throws<FormatException>(() => StubTokenVerifier.VerifyPackageSignature(hex, "not base64!"));
    }
}
