using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace SmartThrottleControllerSetup.Stub;

/// <summary>Exception mạng/hạ tầng của Stub (mất mạng, timeout, HTTP 5xx...).</summary>
public sealed class StubNetworkException : Exception
{
    public StubNetworkException(string message, Exception? inner = null)
        : base(message, inner) { }
}

/// <summary>Exception khi verify chữ ký/checksum thất bại — Stub PHẢI huỷ, không extract/không chạy.</summary>
public sealed class StubVerificationException : Exception
{
    public StubVerificationException(string message) : base(message) { }
}

/// <summary>Model trả về từ endpoint `/api/setup/manifest` (snake_case JSON).</summary>
public sealed class SetupManifestResponse
{
    [JsonPropertyName("version")]
    public int? Version { get; set; }

    [JsonPropertyName("zip_filename")]
    public string? ZipFilename { get; set; }

    [JsonPropertyName("zip_url")]
    public string? ZipUrl { get; set; }

    [JsonPropertyName("sha256")]
    public string? Sha256 { get; set; }

    [JsonPropertyName("signature")]
    public string? Signature { get; set; }
}

/// <summary>
/// Client HTTP siêu nhẹ dành cho Stub: CHỈ lấy manifest setup + tải file setup.zip.
/// </summary>
public sealed class StubApiClient : IDisposable
{
    private readonly HttpClient _http;

    public StubApiClient()
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(StubConfig.ApiBaseUrl),
            Timeout = TimeSpan.FromSeconds(StubConfig.HttpTimeoutSeconds)
        };
    }

    /// <summary>Lấy manifest setup đang publish (zip_url + sha256 + signature mới nhất).</summary>
    public async Task<SetupManifestResponse> GetSetupManifestAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await _http
                .GetAsync(StubConfig.SetupManifestPath, ct);

            EnsureNotInfraError(resp);

            return await resp.Content
                       .ReadFromJsonAsync<SetupManifestResponse>(cancellationToken: ct)
                   ?? throw new InvalidOperationException("Server trả về manifest rỗng/không parse được.");
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            // Only HTTP, timeout and socket failures reach here; an empty manifest's
            // InvalidOperationException passes through unwrapped, as IsNetworkFailure rules.
            throw new StubNetworkException("Không thể lấy thông tin setup.zip từ server.", ex);
        }
    }

    /// <summary>Tải về trực tiếp 1 file (vd: setup.zip) tại <paramref name="destPath"/>.</summary>
    public async Task DownloadFileAsync(string relativeOrAbsoluteUrl, string destPath, CancellationToken ct)
    {
        try
        {
            // A URL starting with "http" (this also matches "https") is used as given; anything
            // else resolves against ApiBaseUrl, so a leading slash replaces the whole base path.
            var uri = relativeOrAbsoluteUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? new Uri(relativeOrAbsoluteUrl)
                : new Uri(_http.BaseAddress!, relativeOrAbsoluteUrl);

            // ResponseHeadersRead streams the body straight to disk instead of buffering the whole
            // zip in memory; the HttpClient timeout stops at the headers, so this token bounds the copy.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_http.Timeout);
            using var resp = await _http
                .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);

            EnsureNotInfraError(resp);

            // File.Create truncates any zip left from an earlier run, so stale bytes never mix
            // with the new download.
            using var fs = File.Create(destPath);
            await resp.Content.CopyToAsync(fs, timeout.Token);
        }
        catch (Exception ex) when (IsNetworkFailure(ex))
        {
            throw new StubNetworkException($"Không thể tải setup.zip từ server: {relativeOrAbsoluteUrl}", ex);
        }
    }

    /// <summary>
    /// Lỗi hạ tầng của server (HTTP 5xx) coi là lỗi mạng/hạ tầng để Stub hiện thông báo
    /// đúng nghĩa, thay vì trả thẳng <see cref="HttpRequestException"/> nội bộ.
    /// </summary>
    private static void EnsureNotInfraError(HttpResponseMessage resp)
    {
        // Status 500 and above becomes StubNetworkException here; 4xx then throws
        // HttpRequestException, which the caller's filter also wraps as a network failure.
        if ((int)resp.StatusCode >= 500)
        {
            throw new StubNetworkException($"Server trả lỗi hạ tầng (HTTP {(int)resp.StatusCode}).");
        }

        resp.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Chỉ bọc thành <see cref="StubNetworkException"/> các lỗi MẠNG/kết nối
    /// thực sự: HTTP, timeout, socket. MỌI exception còn lại
    /// — kể cả <see cref="InvalidOperationException"/> do manifest rỗng — PHẢI bubble lên
    /// nguyên vẹn, không bị ép nhận nhầm là "không kết nối được".
    /// </summary>
    private static bool IsNetworkFailure(Exception ex) => ex switch
    {
        StubNetworkException => false, // đã là dạng đúng, không bọc tiếp
        HttpRequestException => true,
        TaskCanceledException => true, // timeout / hủy do request quá hạn
        System.Net.Sockets.SocketException => true,
        _ => false
    };

    public void Dispose() => _http.Dispose();
}
