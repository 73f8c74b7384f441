using System.Windows.Forms;

namespace SmartThrottleControllerSetup.Stub;

/// <summary>
/// Khởi tạo Windows Forms mà Program.Main gọi (SDK mới tự sinh lớp này; net48 thì không).
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
