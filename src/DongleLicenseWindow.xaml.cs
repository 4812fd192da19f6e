/*
 * Shows what the plugged-in ViKey dongle reports and lets the user register that dongle's ApiKey
 * on this computer. Dongle calls go through ViKeyManager inside Task.Run, and the text they
 * produce is written to the controls after the await, back on the UI thread. Each action disables
 * its own button while it runs and re-enables it in a finally block. A successful registration
 * reloads the device info, and the renewal dialog opens as a modal child.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LaserQuotingApp.Models;

namespace LaserQuotingApp;

public partial class DongleLicenseWindow : Window
{
    public DongleLicenseWindow()
    {
        InitializeComponent();

        // 默认带上 USER_PWD=11111111，方便第一次登记不用手填。
        TxtRegisterUserPwd.Text = "11111111";

        // Device info is read once when the window finishes loading; the async lambda lets the
        // handler return while the dongle is queried.
        Loaded += async (s, e) => await RefreshDeviceInfo();
    }

    private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }

    private void BtnCloseDialog_Click(object sender, RoutedEventArgs e)
        => Close();

    /// <summary>刷新设备信息：型号、硬件ID、登记状态、到期时间。</summary>
    private async void BtnRefresh_Click(object sender, RoutedEventArgs e)
        => await RefreshDeviceInfo();

    /// <summary>
    /// Builds the whole report as one string on a worker thread so the dongle calls don't block the
    /// UI; there is no catch here, so an exception from ViKeyManager reaches the caller after the
    /// finally re-enables the button.
    /// </summary>
    private async Task RefreshDeviceInfo()
    {
        BtnRefresh.IsEnabled = false;
        TxtDeviceInfo.Text = "正在读取...";
        try
        {
            var text = await Task.Run(() =>
            {
                if (!ViKeyManager.TryGetDeviceInfo(out var info, out var err))
                    return "❌ 未检测到加密狗，或读取失败：\n" + err;

                var result =
                    $"型号　　：{info.TypeName}\n" +
                    $"固件版本：{info.FirmwareVersion}\n" +
                    $"硬件ID　：{info.HardwareId}\n" +
                    $"内部时钟：{(info.InternalClock.HasValue ? info.InternalClock.Value.ToString("yyyy-MM-dd HH:mm:ss") : "读取失败")}\n" +
                    $"登记状态：{(info.IsRegistered ? "已登记 ApiKey" : "尚未登记，请在下面【登记这把狗的 ApiKey】里登记")}\n";

                // Expiry is queried only for time-limited dongles; if that query fails, the report
                // still shows the device fields followed by the failure reason.
                if (info.IsTimeLimited)
                {
                    if (ViKeyManager.TryGetLicenseStatus(out var exp, out var ok, out var why))
                    {
                        result += "到期时间：" + (exp.HasValue ? exp.Value.ToString("yyyy-MM-dd HH:mm:ss") : "未设置") + "\n";
                        result += "授权状态：" + (ok ? "未到期" : "已到期");
                    }
                    else
                    {
                        result += "⚠️ 查询到期时间失败：" + why;
                    }
                }
                else
                {
                    result += "ℹ️ 这不是时钟型加密狗，没有到期时间这个概念。";
                }

                return result;
            });

            TxtDeviceInfo.Text = text;
        }
        finally
        {
            BtnRefresh.IsEnabled = true;
        }
    }

    /// <summary>填入由开发者用工具生成的 ApiKey，把这把狗登记到当前电脑。</summary>
    private async void BtnRegisterDevice_Click(object sender, RoutedEventArgs e)
    {
        var apiKey = TxtRegisterApiKey.Text?.Trim();
        var userPwd = TxtRegisterUserPwd.Text?.Trim();
        var note = TxtRegisterNote.Text?.Trim();

        if (string.IsNullOrWhiteSpace(apiKey))
        {
            SetStatus("请先粘贴这把狗的 ApiKey（从 ViKey加密管理工具 生成）", true);
            return;
        }

        BtnRegisterDevice.IsEnabled = false;
        SetStatus("正在验证并登记...", false);

        try
        {
            // Registration also runs off the UI thread; its bool result and out values are packed
            // into a tuple because out parameters cannot flow out of the lambda.
            var (ok, newHID, err) = await Task.Run(() =>
                ViKeyManager.TryRegisterCurrentDevice(apiKey, userPwd, null, note, out uint hID, out string e2) is var r
                    ? (r, hID, e2)
                    : (false, 0u, ""));

            if (ok)
            {
                SetStatus($"登记成功！硬件ID={newHID} 已记住这把狗的 ApiKey", false);
                TxtRegisterApiKey.Text = "";
                MessageBox.Show(this,
                    $"登记成功！\n硬件ID：{newHID}\n以后插上这把狗会自动认出来，不用再登记。",
                    "登记成功", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reloading afterwards makes the info panel show the newly registered state.
                await RefreshDeviceInfo();
            }
            else
            {
                SetStatus("登记失败：" + err, true);
                MessageBox.Show(this, "登记失败：" + err, "登记失败", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        finally
        {
            BtnRegisterDevice.IsEnabled = true;
        }
    }

    private void BtnOpenRenewal_Click(object sender, RoutedEventArgs e)
    {
        // Owner ties the renewal dialog to this window, and ShowDialog blocks here until it
        // closes.
        var win = new DongleRenewalWindow { Owner = this };
        win.ShowDialog();
    }

    /// <summary>
    /// Picks one brush for warnings and another for normal progress, creating a new brush on each
    /// call.
    /// </summary>
    private void SetStatus(string message, bool isWarning)
    {
        TxtStatusMessage.Text = message;
        TxtStatusMessage.Foreground = isWarning
            ? new SolidColorBrush(Color.FromRgb(0xFF, 0x20, 0x4E))
            : new SolidColorBrush(Color.FromRgb(0x00, 0xE6, 0x76));
    }
}
