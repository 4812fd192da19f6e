/*
 * A password gate window that closes with DialogResult true only after SecurityStore.Verify
 * accepts the entered code. Setting or resetting the code requires the dongle, which is checked
 * both when the reset panel opens and again on confirm. While the store is uninitialized, unlock
 * is disabled and only the dongle-backed first-code path is offered. After each successful save
 * the audit line and the enabled state are refreshed from SecurityStore.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace LaserQuotingApp
{
    public partial class AuthDialog : Window
    {
        /// <summary>
        /// Checked only on confirm; for example "abc" (3 characters) is rejected and "abcd" is
        /// accepted.
        /// </summary>
        private const int MinPasswordLength = 4;

        public AuthDialog()
        {
            InitializeComponent();
            Loaded += AuthDialog_Loaded;
        }

        private void AuthDialog_Loaded(object sender, RoutedEventArgs e)
        {
            RefreshResetLog();
            ApplyInitializationState();
        }

        private void ApplyInitializationState()
        {
            // With no stored code there is nothing to verify against, so entry and unlock are
            // disabled and the reset button becomes the only route forward.
            bool initialized = SecurityStore.IsInitialized;
            PwdEntry.IsEnabled = initialized;
            BtnUnlock.IsEnabled = initialized;

            BtnForceReset.Content = initialized ? "授权码强制重置" : "🔑 硬件狗初始化授权码";
            TxtResetPanelTitle.Text = initialized
                ? "ViKey 硬件授权已确认 // 请录入新授权码"
                : "ViKey 硬件授权已确认 // 请设定首个授权码";

            if (initialized)
            {
                PwdEntry.Focus();
                return;
            }

            ShowTip("本系统无出厂默认码。首次使用请插入 ViKey 硬件狗，点击下方按钮初始化授权码。", true);
            BtnForceReset.Focus();
        }

        private bool CheckHardwareDonglePresence()
        {
            return ViKeyManager.CheckDevice();
        }

        private void BtnUnlock_Click(object sender, RoutedEventArgs e)
        {
            if (SecurityStore.Verify(PwdEntry.Password))
            {
                // Setting DialogResult on a modal window ends ShowDialog with true for the caller.
                DialogResult = true;
                Close();
                return;
            }

            ShowTip("授权码错误，访问被拒绝。", false);
            PwdEntry.Clear();
            PwdEntry.Focus();
        }

        private void PwdEntry_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            // Marking the key handled stops Enter from routing further; the unlock handler is
            // reused with fresh args because it ignores both of its parameters.
            e.Handled = true;
            BtnUnlock_Click(sender, new RoutedEventArgs());
        }

        private void BtnForceReset_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckHardwareDonglePresence())
            {
                // Without the dongle the panel never opens, so neither a first code nor a reset
                // can be entered.
                _ = MessageBox.Show(this,
                    "未检测到正版授权加密狗，拒绝执行！",
                    "硬件授权校验失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            PwdNew.Clear();
            PwdConfirm.Clear();
            ResetPanel.Visibility = Visibility.Visible;
            HideTip();
            PwdNew.Focus();
        }

        private void BtnConfirmReset_Click(object sender, RoutedEventArgs e)
        {
            // The dongle is checked again because it may have been removed while the panel was
            // open; on failure the panel is also hidden.
            if (!CheckHardwareDonglePresence())
            {
                _ = MessageBox.Show(this,
                    "未检测到正版授权加密狗，拒绝执行！",
                    "硬件授权校验失败",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                ResetPanel.Visibility = Visibility.Collapsed;
                return;
            }

            string next = PwdNew.Password;
            // IsNullOrWhiteSpace rejects input made only of spaces, such as five spaces, even
            // though it passes the length check.
            if (string.IsNullOrWhiteSpace(next) || next.Length < MinPasswordLength)
            {
                ShowTip($"新授权码至少需要 {MinPasswordLength} 位字符。", false);
                PwdNew.Focus();
                return;
            }

            // An ordinal comparison requires an exact, case-sensitive match between the two
            // entries.
            if (!string.Equals(next, PwdConfirm.Password, StringComparison.Ordinal))
            {
                ShowTip("两次录入的新授权码不一致。", false);
                PwdConfirm.Clear();
                PwdConfirm.Focus();
                return;
            }

            // This is read before ResetPassword so that the messages describe the state before
            // this save.
            bool firstTime = !SecurityStore.IsInitialized;
            bool saved = SecurityStore.ResetPassword(next);
            if (!saved)
            {
                // The fields are left filled so the user can retry after fixing the directory
                // permissions.
                ShowTip("授权码写入失败，请检查数据目录写入权限。", false);
                return;
            }

            PwdNew.Clear();
            PwdConfirm.Clear();
            PwdEntry.Clear();
            ResetPanel.Visibility = Visibility.Collapsed;

            RefreshResetLog();
            // Re-applying the state enables the entry box and unlock button once a first code has
            // been stored.
            ApplyInitializationState();
            string successTip = firstTime ? "授权码已初始化" : "授权码已重置";
            // LastResetTime is read after the save, so it reflects the record of this operation.
            ShowTip(successTip + "，审计已留痕：" + SecurityStore.LastResetTime, true);
            _ = MessageBox.Show(this,
                successTip + "。\n\n本次操作已写入安全审计：" + SecurityStore.LastResetTime,
                firstTime ? "硬件初始化完成" : "硬件强制重置完成",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            PwdEntry.Focus();
        }

        private void BtnCancelReset_Click(object sender, RoutedEventArgs e)
        {
            PwdNew.Clear();
            PwdConfirm.Clear();
            ResetPanel.Visibility = Visibility.Collapsed;
            HideTip();
            ApplyInitializationState();
        }

        private void RefreshResetLog()
        {
            string last = SecurityStore.LastResetTime;
            // An empty or whitespace-only value hides the audit line completely instead of showing
            // an empty label.
            if (string.IsNullOrWhiteSpace(last))
            {
                TxtResetLog.Text = string.Empty;
                TxtResetLog.Visibility = Visibility.Collapsed;
                return;
            }

            TxtResetLog.Text = "[ 安全审计 ] 最后一次硬件强制重置: " + last;
            TxtResetLog.Visibility = Visibility.Visible;
        }

        private void ShowTip(string message, bool warning)
        {
            TxtAuthTip.Text = message;
            // The same text block serves both notices and errors; the flag only picks between the
            // two colours.
            TxtAuthTip.Foreground = warning
                ? new SolidColorBrush(Color.FromRgb(255, 179, 0))
                : new SolidColorBrush(Color.FromRgb(255, 32, 78));
            TxtAuthTip.Visibility = Visibility.Visible;
        }

        private void HideTip()
        {
            TxtAuthTip.Text = string.Empty;
            TxtAuthTip.Visibility = Visibility.Collapsed;
        }

        private void Root_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only a press starts a drag; other button states are ignored.
            if (e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                // DragMove throws InvalidOperationException when the primary button is no longer
                // down, so a quick click is swallowed instead of crashing the dialog.
                DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void BtnCloseDialog_Click(object sender, RoutedEventArgs e)
        {
            // A false result tells the caller that the dialog was dismissed without unlocking.
            DialogResult = false;
            Close();
        }
    }
}
