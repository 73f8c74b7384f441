/*
 * Shows a small fixed dialog with a status label and a marquee progress bar, then, once the window
 * is visible, runs StubRunner with its progress text routed to the label. Each exception type from
 * the run gets its own error message box, and the form closes afterwards in every case, which ends
 * the message loop started in Main.
 */
using System.Drawing;
using System.Windows.Forms;

namespace SmartThrottleControllerSetup.Stub;

/// <summary>
/// Form loading/progress nhỏ gọn của Stub — dựng bằng code, không dùng Designer.
/// Form được chỉnh tay (Text / Size / Dock / StartPosition). Ngôn ngữ UI tiếng Việt có dấu.
/// </summary>
public sealed class StubForm : Form
{
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;

    public StubForm()
    {
        // Cửa sổ + bố cục tĩnh
        Text = StubConfig.DisplayName;
        ClientSize = new Size(420, 110);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Font = new Font("Segoe UI", 9f);

        _statusLabel = new Label
        {
            Text = "Đang chuẩn bị...",
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(20, 16, 20, 0)
        };

        _progressBar = new ProgressBar
        {
            Style = ProgressBarStyle.Marquee,
            MarqueeAnimationSpeed = 30,
            Dock = DockStyle.Top,
            Height = 22,
            Margin = new Padding(20, 0, 20, 0)
        };

        var host = new Panel
        {
            Dock = DockStyle.Top,
            Height = 40,
            Padding = new Padding(20, 0, 20, 0)
        };
        host.Controls.Add(_progressBar);

        // With Dock.Top, the control added last is docked topmost, so adding the label after the
        // host panel puts the status text above the progress bar.
        Controls.Add(host);
        Controls.Add(_statusLabel);

        // Starting from Shown rather than the constructor lets the window paint before the
        // download begins.
        Shown += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        // Progress<string> captures the UI synchronization context here, so reports made from
        // Task.Run cleanup are posted back to the UI thread.
        var log = new Progress<string>(SetStatus);
        var runner = new StubRunner(log);

        try
        {
            // ConfigureAwait(true) keeps the catch blocks and Close on the UI thread, where
            // MessageBox and form calls must run.
            await runner.RunAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (StubNetworkException ex)
        {
            MessageBox.Show(this, "Không kết nối được server:\n" + ex.Message,
                StubConfig.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (StubVerificationException ex)
        {
            MessageBox.Show(this, "Gói cài đặt không hợp lệ:\n" + ex.Message,
                StubConfig.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Lỗi không xác định:\n" + ex.Message,
                StubConfig.DisplayName, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            Close();
        }
    }

    private void SetStatus(string text)
    {
        // BeginInvoke posts the update without blocking the calling thread when SetStatus is
        // reached off the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => _statusLabel.Text = text));
            return;
        }
        _statusLabel.Text = text;
    }
}
