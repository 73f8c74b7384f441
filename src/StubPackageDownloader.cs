using System.IO.Compression;
using System.Security.Cryptography;

namespace SmartThrottleControllerSetup.Stub;

/// <summary>
/// Kiểm tra toàn vẹn (sha256) + chữ ký của setup.zip rồi extract thư mục chuẩn
/// (tên y hệt, không random/GUID). Mọi bước đều là
/// .NET chuẩn (System.Security.Cryptography / System.IO.Compression)
/// — không P/Invoke, không WinAPI.
/// </summary>
public static class StubPackageDownloader
{
    /// <summary>Verify checksum SHA-256 của file tải về so với manifest.sha256.</summary>
    public static void VerifySha256(string filePath, string expectedHex, IProgress<string>? log)
    {
        var actual = ComputeSha256Hex(filePath);
        // Case-insensitive, so the manifest may send uppercase hex; ComputeSha256Hex always
        // produces lowercase.
        if (!string.Equals(actual, expectedHex, StringComparison.OrdinalIgnoreCase))
        {
            throw new StubVerificationException(
                $"SHA-256 không khớp cho {Path.GetFileName(filePath)} " +
                $"(expected={expectedHex}, actual={actual}). File có thể bị hỏng hoặc bị can thiệp — HUỶ.");
        }

        log?.Report($"SHA-256 khớp: {Path.GetFileName(filePath)}");
    }

    /// <summary>
    /// Verify chữ ký Ed25519 của setup.zip qua
    /// <see cref="StubTokenVerifier.VerifyPackageSignature"/> với public key gắn cứng trong Stub.
    /// Phải gọi TRƯỚC <see cref="ExtractZip"/>.
    /// </summary>
    /// <exception cref="StubVerificationException">Chữ ký không hợp lệ.</exception>
    public static void VerifySignature(string sha256Hex, string signatureBase64, IProgress<string>? log)
    {
        // This signs the manifest's hash string, not the file itself; it binds to the file only
        // because VerifySha256 ran first against the same value.
        if (!StubTokenVerifier.VerifyPackageSignature(sha256Hex, signatureBase64))
        {
            throw new StubVerificationException(
                "Chữ ký setup.zip không hợp lệ (verify thất bại) — HUỶ, không extract/chạy.");
        }

        log?.Report("Chữ ký setup.zip hợp lệ.");
    }

    /// <summary>
    /// Extract zip vào thư mục chuẩn (tên không random). Thư mục đích giả định chưa tồn
    /// tại (đã cleanup trước đó); nếu vẫn còn file lẻ (lần trước xoá không hết), ghi đè
    /// tại chỗ — KHÔNG dùng GUID/timestamp/tên random.
    /// </summary>
    public static void ExtractZip(string zipPath, string destDir, IProgress<string>? log)
    {
        log?.Report($"Giải nén -> {destDir}");
        // ExtractToDirectory creates the folder anyway; overwriteFiles true lets leftovers from a
        // partial cleanup be replaced instead of throwing IOException.
        Directory.CreateDirectory(destDir);
        using var zip = ZipFile.OpenRead(zipPath);
        zip.ExtractToDirectory(destDir, overwriteFiles: true);
    }

    public static string ComputeSha256Hex(string filePath)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        return Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
    }
}
