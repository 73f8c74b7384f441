namespace SmartThrottleControllerSetup.Stub;

/// <summary>
/// Hằng số cấu hình siêu gọn của Stub — KHÔNG phụ thuộc bất kỳ assembly thực thi nào
/// từ Setup, chỉ dùng System.* BCL + System.Windows.Forms.
/// </summary>
public static class StubConfig
{
    /// <summary>Base URL API của server.</summary>
    public static readonly string ApiBaseUrl = Environment.GetEnvironmentVariable("STUB_API_BASE_URL") ?? "https://api.example";

    /// <summary>Endpoint manifest setup đang publish (cung cấp zip_url/sha256/signature).</summary>
    public const string SetupManifestPath = "/api/setup/manifest";

    /// <summary>
    /// Public key Ed25519 GẮN CỨNG vào Stub khi build — KHÔNG
    /// lấy từ API manifest. Dùng để verify chữ ký `Setup package` (setup.zip) cục bộ ngay trong Stub.
    /// </summary>
    public const string ReleasePublicKeyBase64 = "mPkZgWMnerfoKG52gLVnVTDKpvnUKxGoZMLts/EE0Fs=";

    /// <summary>
    /// setup.zip and the extract folder holding setup.exe sit beside the stub's own executable,
    /// so that folder must be writable.
    /// </summary>
    public const string SetupZipFileName = "setup.zip";
    public const string SetupExeFileName = "setup.exe";

    /// <summary>Tên thư mục giải nén CHUẨN (không random/GUID).</summary>
    public const string ExtractDirName = "SmartThrottleControllerSetup";

    public const int HttpTimeoutSeconds = 30;
    /// <summary>
    /// CleanupRetryCount must be at least 1, or the loop never runs and nothing is deleted.
    /// </summary>
    public const int CleanupRetryCount = 5;
    public const int CleanupRetryDelayMs = 800;

    /// <summary>Tên hiển thị của sản phẩm.</summary>
    public const string DisplayName = "Smart Throttle Controller";
}
