namespace SmartThrottleControllerSetup.Stub;

/// <summary>
/// Entry point của Stub `SmartThrottleControllerSetup.exe` — siêu nhẹ, Windows Forms.
/// Luồng: hiện loading/progress nhỏ -> tải setup.zip từ server -> verify sha256 -> verify
/// chữ ký (StubTokenVerifier.VerifyPackageSignature) -> hợp lệ mới extract thư mục rồi chạy
/// setup.exe thật từ đó. Thất bại hoặc không hợp lệ -> huỷ + xoá file tạm, không extract/không chạy.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment on the UI thread; clipboard, dialogs and
    /// COM-backed controls rely on it.
    /// </summary>
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        System.Windows.Forms.Application.Run(new StubForm());
    }
}
