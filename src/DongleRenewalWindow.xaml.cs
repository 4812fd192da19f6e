/*
 * Renewal dialog for a time-limited dongle. It shows the current expiry and hardware ID, produces
 * a request code for the user to send on, and submits a renewal code that changes the expiry. Each
 * ViKeyManager call runs inside Task.Run, and its results are written to the controls after the
 * await. The status is read on load and again after a successful renewal, and each button is
 * disabled while its call is in flight.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LaserQuotingApp.Models;

namespace LaserQuotingApp;

public partial class DongleRenewalWindow : Window
{
    public DongleRenewalWindow()
    {
        InitializeComponent();
        Loaded += async (s, e) => await RefreshCurrentStatus();
    }

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnCloseDialog_Click(object sender, RoutedEventArgs e)
        => Close();

    /// <summary>读当前到期时间 + 加密狗ID。</summary>
    private async Task RefreshCurrentStatus()
    {
        {
            TxtCurrentStatus.Text = "正在读取当前授权状态...";
            TxtDongleId.Text = "加密狗ID：读取中...";
        }

        try
        {
            // The hardware ID is read separately from the expiry, so a failed expiry query still
            // returns the ID line alongside the error text.
            var (current, dongleId) = await Task.Run(() =>
            {
                var idMsg = ViKeyManager.TryGetDeviceInfo(out var info, out var e2)
                    ? $"加密狗ID：{info.HardwareId}"
                    : "加密狗ID：读取失败（未检测到加密狗？）";

                if (!ViKeyManager.TryGetLicenseStatus(out var vt, out var isValid, out var err))
                    return ("❌ 查询到期时间失败：" + err, idMsg);

                var exp = vt.HasValue ? vt.Value.ToString("yyyy-MM-dd HH:mm:ss") : "未设置";
                var status = "当前到期时间：" + exp + "　|　授权状态：" + (isValid ? "未到期" : "已到期");
                return (status, idMsg);
            });

            TxtCurrentStatus.Text = current;
            TxtDongleId.Text = dongleId;
        }
        catch (Exception ex)
        {
            // Any exception is turned into text in both fields, so neither is left showing its
            // placeholder.
            TxtCurrentStatus.Text = "读取状态异常：" + ex.Message;
            TxtDongleId.Text = "加密狗ID：读取失败";
        }
    }

    /// <summary>生成申请码。</summary>
    private async void BtnGenerateCode_Click(object sender, RoutedEventArgs e)
    {
        BtnGenerateCode.IsEnabled = false;
        SetStatus("正在生成申请码...", false);

        try
        {
            // The request code is produced on a worker thread; on failure the code box is cleared,
            // so Copy cannot pick up an old code.
            var (ok, code, msg) = await Task.Run(() =>
                ViKeyManager.TryGetDynamicCode(out var c, out var m) is var r ? (r, c, m) : (false, "", ""));

            if (ok)
            {
                TxtDynamicCode.Text = code;
                SetStatus("已生成，点【复制】发给开发者即可", false);
            }
            else
            {
                TxtDynamicCode.Text = "";
                SetStatus("生成失败：" + msg, true);
            }
        }
        finally
        {
            BtnGenerateCode.IsEnabled = true;
        }
    }

    /// <summary>复制申请码到剪贴板。</summary>
    private void BtnCopyCode_Click(object sender, RoutedEventArgs e)
    {
        // A blank or whitespace code box means nothing has been generated yet, so nothing is
        // copied.
        if (string.IsNullOrWhiteSpace(TxtDynamicCode.Text))
        {
            SetStatus("还没有生成申请码，先点左边的按钮", true);
            return;
        }
        try
        {
            // Clipboard access can throw when another process holds the clipboard; the error is
            // reported in the status line instead.
            Clipboard.SetText(TxtDynamicCode.Text);
            SetStatus("已复制到剪贴板", false);
        }
        catch (Exception ex)
        {
            SetStatus("复制失败：" + ex.Message, true);
        }
    }

    /// <summary>提交续期码 → UpdateValidTime。</summary>
    private async void BtnRedeem_Click(object sender, RoutedEventArgs e)
    {
        var code = TxtRedeemCode.Text?.Trim();
        if (string.IsNullOrWhiteSpace(code))
        {
            SetStatus("续期码不能为空", true);
            return;
        }

        BtnRedeem.IsEnabled = false;
        SetStatus("正在提交续期...", false);

        try
        {
            // TryUpdateValidTime reports the new expiry through its out value, and a null expiry
            // is shown as permanent.
            var (ok, newTime, msg) = await Task.Run(() =>
                ViKeyManager.TryUpdateValidTime(code, out var t, out var m) is var r ? (r, t, m) : (false, null, ""));

            if (ok)
            {
                var newTimeText = newTime.HasValue ? newTime.Value.ToString("yyyy-MM-dd HH:mm:ss") : "永久";
                SetStatus("续期成功！新的到期时间：" + newTimeText, false);
                TxtRedeemCode.Text = "";
                // The status fields are refreshed before the success message box, so they already
                // show the new expiry behind it.
                await RefreshCurrentStatus();
                MessageBox.Show(this,
                    "续期成功！\n新的到期时间：" + newTimeText,
                    "续期成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                SetStatus("续期失败：" + msg, true);
                MessageBox.Show(this, "续期失败：" + msg, "续期失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            BtnRedeem.IsEnabled = true;
        }
    }

    /// <summary>
    /// Uses the same colouring rule as the license window: the warning brush when isWarning is
    /// true, the normal brush otherwise.
    /// </summary>
    private void SetStatus(string message, bool isWarning)
    {
        TxtStatusMessage.Text = message;
        TxtStatusMessage.Foreground = isWarning
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x20, 0x4E))
            : new SolidColorBrush(Color.FromRgb(0x00, 0xE6, 0x76));
    }
}
