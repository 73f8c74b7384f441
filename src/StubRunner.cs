using System.Diagnostics;

namespace SmartThrottleControllerSetup.Stub;

/// <summary>
/// Điều phối chính của Stub. Luồng (chuẩn .NET, không P/Invoke):
/// 1. Thư mục của chính Stub (AppContext.BaseDirectory) là origin path.
/// 2. Cleanup: dọn thư mục giải nén lần trước (SmartThrottleControllerSetup) nếu sót.
/// 3. Lấy manifest -> tải setup.zip -> verify sha256 + chữ ký -> extract đúng tên thư mục
///    mặc định SmartThrottleControllerSetup (KHÔNG random).
/// 4. Kiểm tra setup.exe tồn tại bên trong rồi mới launch, truyền --origin-dir &lt;path&gt;, chờ setup thoát.
/// 5. Hoàn tất hoặc lỗi: xoá zip tạm và thư mục giải nén.
/// Lỗi được ném lên để <see cref="StubForm"/> hiện thông báo.
/// </summary>
public sealed class StubRunner
{
    private readonly IProgress<string> _log;

    public StubRunner(IProgress<string> log)
    {
        _log = log;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // The trailing separator is trimmed because a path ending in a backslash inside the quoted
        // --origin-dir argument would escape the closing quote.
        var originDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var extractDir = Path.Combine(originDir, StubConfig.ExtractDirName);
        var zipPath = Path.Combine(originDir, StubConfig.SetupZipFileName);

        try
        {
            // Clearing the folder first keeps old files out of the new extraction when the
            // previous cleanup did not finish.
            await Task.Run(() => CleanupExtractDirWithRetry(extractDir));

            _log.Report("Đang tải setup.zip...");

            using var api = new StubApiClient();

            // 1. Tải thông tin manifest setup (zip_url + sha256 + signature) từ server,
            // rồi tải setup.zip trực tiếp bằng zip_url
            // và verify checksum SHA-256 + chữ ký trước khi extract.
            var manifest = await api.GetSetupManifestAsync(ct);

            // All three fields are required; missing ones count as a bad package, not a network
            // error, so the user sees the "invalid package" message.
            if (string.IsNullOrWhiteSpace(manifest.ZipUrl) || string.IsNullOrWhiteSpace(manifest.Sha256) || string.IsNullOrWhiteSpace(manifest.Signature))
            {
                throw new StubVerificationException("Manifest setup.zip từ server thiếu zip_url/sha256/signature — HUỶ.");
            }

            await api.DownloadFileAsync(manifest.ZipUrl, zipPath, ct);

            // 2. Verify checksum
            _log.Report("Đang verify setup.zip...");
            // The checksum must pass before the signature check, because the signature covers only
            // the manifest's hash string.
            StubPackageDownloader.VerifySha256(zipPath, manifest.Sha256, _log);

            // Verify chữ ký Ed25519 trên SHA-256 của setup.zip bằng public key gắn cứng
            // (`StubConfig.ReleasePublicKeyBase64`) trước khi extract.
            StubPackageDownloader.VerifySignature(manifest.Sha256, manifest.Signature, _log);

            // Extraction happens only after both checks pass; any throw above skips it and goes
            // straight to cleanup.
            StubPackageDownloader.ExtractZip(zipPath, extractDir, _log);

            var setupExe = Path.Combine(extractDir, StubConfig.SetupExeFileName);
            // A signed zip without setup.exe at its root is rejected here, before anything is
            // launched.
            if (!File.Exists(setupExe))
            {
                throw new StubVerificationException("Không tìm thấy setup.exe sau khi giải nén — HUỶ.");
            }

            _log.Report("Đang khởi chạy setup...");

            // 3. Launch setup.exe thật với cwd là thư mục vừa extract, truyền
            // `--origin-dir` (Origin Path).
            var psi = new ProcessStartInfo(setupExe)
            {
                Arguments = $"--origin-dir \"{originDir}\"",
                UseShellExecute = true,
                WorkingDirectory = extractDir
            };

            // With UseShellExecute, Process.Start can return null when no new process is created;
            // in that case there is no wait, and cleanup runs at once.
            using var proc = Process.Start(psi);
            if (proc != null)
            {
                await proc.WaitForExitAsync(ct);
            }
        }
        finally
        {
            // Dọn zip tạm và thư mục giải nén sau khi setup.exe thoát (hoặc khi lỗi).
            TryDeleteFile(zipPath);
            // This runs after setup exits; if setup is still holding files, the bounded retry
            // leaves the leftovers for the next run's pre-clean.
            await Task.Run(() => CleanupExtractDirWithRetry(extractDir));
        }
    }

    /// <summary>
    /// Dọn extractDir và chỉ chấp nhận retry có giới hạn. Thư mục có thể bị setup.exe/tool con
    /// còn lock tạm thời — không fail cứng ngay, cũng không lặp vô tận. Sau retry tối đa
    /// (StubConfig.CleanupRetryCount) nếu vẫn không xoá hết thì cảnh báo và
    /// để lần chạy sau tự dọn sót.
    /// </summary>
    private void CleanupExtractDirWithRetry(string extractDir)
    {
        if (!Directory.Exists(extractDir))
        {
            return;
        }

        // With 5 attempts and 800 ms between them, the wait is at most about 3.2 s, and there is
        // no sleep after the last failure.
        for (var attempt = 1; attempt <= StubConfig.CleanupRetryCount; attempt++)
        {
            try
            {
                Directory.Delete(extractDir, recursive: true);
                return;
            }
            catch (Exception)
            {
                if (attempt == StubConfig.CleanupRetryCount)
                {
                    _log.Report("Không thể xoá hết thư mục cài đặt tạm, sẽ tự dọn ở lần chạy sau.");
                    break;
                }

                _log.Report($"Dọn dẹp thư mục cài đặt tạm... (lần {attempt}/{StubConfig.CleanupRetryCount})");
                Thread.Sleep(StubConfig.CleanupRetryDelayMs);
            }
        }
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // dọn tạm — bỏ qua lỗi để không làm vỡ luồng.
        }
    }
}
