/*
 * Runs StubRunner and StubApiClient against TestServer, whose single static Handler decides every
 * response. The constructor resets Handler to a 404 for every path before each test, and Serve
 * then routes the manifest and zip paths. Failed runs are checked for their exception type and for
 * leaving neither setup.zip nor the extract folder in the test binary folder.
 */
using System.IO.Compression;
using System.Text;
using SmartThrottleControllerSetup.Stub;

namespace SmartThrottleControllerSetup.Stub.Tests;

/// <summary>The program's own classes against <see cref="TestServer"/>, one test at a time.</summary>
public sealed class ServerTests
{
    private sealed class Log : IProgress<string>
    {
        public readonly List<string> Lines = new();
        public void Report(string value) => Lines.Add(value);
    }

    private static readonly string OriginDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
    private static readonly string ExtractDir = Path.Combine(OriginDir, StubConfig.ExtractDirName);
    private static readonly string ZipPath = Path.Combine(OriginDir, StubConfig.SetupZipFileName);
    // Well-formed, but not made by the release key.
    private static readonly string ForeignSignature = Convert.ToBase64String(new byte[64]);

    public ServerTests() => TestServer.Handler = _ => (404, Array.Empty<byte>());

    private static byte[] MakeZip()
    {
        using var ms = new MemoryStream();
        // The inner block disposes the archive so its central directory is written to ms before
        // ToArray, and leaveOpen keeps ms usable after that.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            using var writer = new StreamWriter(zip.CreateEntry("setup.exe").Open());
            writer.Write("setup");
        }
        return ms.ToArray();
    }

    private static string Sha256Hex(byte[] bytes)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // BitConverter gives dash-separated upper-case pairs such as 0A-FF, so the dashes are
        // removed and the text is lowered to plain hex.
        return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    private static void Serve(string manifestJson, byte[] zip) => TestServer.Handler = path => path switch
    {
        "/api/setup/manifest" => (200, Encoding.UTF8.GetBytes(manifestJson)),
        "/files/setup.zip" => (200, zip),
        _ => (404, Array.Empty<byte>())
    };

    private static Task<StubVerificationException> RunExpectingVerificationFailure(Log log) =>
        Assert.ThrowsAsync<StubVerificationException>(() => new StubRunner(log).RunAsync(CancellationToken.None));

    [Fact]
    public async Task RunAsync_refuses_a_package_not_signed_by_the_release_key_and_cleans_up()
    {
        var zip = MakeZip();
        // zip_url has no leading slash, yet the hash line asserted below shows the download still
        // happened; the hash is right and only the signature is foreign.
        Serve($"{{\"zip_url\":\"files/setup.zip\",\"sha256\":\"{Sha256Hex(zip)}\",\"signature\":\"{ForeignSignature}\"}}", zip);
        Directory.CreateDirectory(ExtractDir);
        File.WriteAllText(Path.Combine(ExtractDir, "leftover.txt"), "old");
        var log = new Log();

        var ex = await RunExpectingVerificationFailure(log);

        Assert.Contains("Chữ ký", ex.Message);
        // This log line shows the checksum passed, so the run failed later, at the signature.
        Assert.Contains("SHA-256 khớp: setup.zip", log.Lines);
        Assert.False(File.Exists(ZipPath));
        // The extract folder is gone even though it held a leftover file created before the run.
        Assert.False(Directory.Exists(ExtractDir));
    }

    [Fact]
    public async Task RunAsync_cancels_on_a_wrong_checksum_or_a_missing_signature()
    {
        var zip = MakeZip();
        // First a 64-zero hash that cannot match, then the right hash with no signature field;
        // both must end in StubVerificationException and cleanup.
        foreach (var manifest in new[]
                 {
                     $"{{\"zip_url\":\"/files/setup.zip\",\"sha256\":\"{new string('0', 64)}\",\"signature\":\"{ForeignSignature}\"}}",
                     $"{{\"zip_url\":\"/files/setup.zip\",\"sha256\":\"{Sha256Hex(zip)}\"}}"
                 })
        {
            Serve(manifest, zip);

            await RunExpectingVerificationFailure(new Log());

            Assert.False(File.Exists(ZipPath));
            Assert.False(Directory.Exists(ExtractDir));
        }
    }

    [Fact]
    public async Task StubApiClient_wraps_network_failures_but_not_an_empty_manifest()
    {
        using var api = new StubApiClient();
        var dest = Path.GetTempFileName();
        try
        {
            // A 500 and a 404 both surface as StubNetworkException.
            foreach (var status in new[] { 500, 404 })
            {
                TestServer.Handler = _ => (status, Array.Empty<byte>());
                await Assert.ThrowsAsync<StubNetworkException>(() => api.GetSetupManifestAsync(CancellationToken.None));
            }

            // FreePort releases its port after probing, so nothing listens there and the
            // connection fails.
            await Assert.ThrowsAsync<StubNetworkException>(() => api.DownloadFileAsync(
                $"http://127.0.0.1:{TestServer.FreePort()}/files/setup.zip", dest, CancellationToken.None));

            // A JSON null body gives InvalidOperationException rather than a network error.
            Serve("null", new byte[] { 1, 2, 3 });
            await Assert.ThrowsAsync<InvalidOperationException>(() => api.GetSetupManifestAsync(CancellationToken.None));

            // The same client still works afterwards and overwrites the empty file that
            // GetTempFileName made.
            await api.DownloadFileAsync(TestServer.BaseUrl + "/files/setup.zip", dest, CancellationToken.None);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(dest));
        }
        finally
        {
            File.Delete(dest);
        }
    }
}
