/*
 * Shows the vault action log in a draggable dialog. The constructor turns each entry into a
 * display item in local time, sorts the items newest first and binds them to the list. It also
 * shows an empty hint and a count line. The close button or Enter dismisses the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace LaserQuotingApp
{
    /// <summary>单条动作日志的视图模型，已构建面板展示文案。</summary>
    public sealed class VaultLogDisplayItem
    {
        public string TimeText { get; }

        public string Action { get; }

        public string ItemName { get; }

        public VaultLogDisplayItem(VaultLogEntry entry)
        {
            TimeText = entry.TimestampUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
            Action = entry.Action;
            ItemName = entry.ItemName;
        }
    }

    public partial class VaultLogWindow : Window
    {
        public VaultLogWindow(List<VaultLogEntry> entries)
        {
            InitializeComponent();

            // Sorting uses the UTC stamp before it is converted, so the order is correct whatever
            // the local time offset is.
            var display = entries
                .OrderByDescending(x => x.TimestampUtc)
                .Select(x => new VaultLogDisplayItem(x))
                .ToList();

            ListLog.ItemsSource = display;
            // An empty input list shows the hint and a count of 0, so the user sees more than a
            // blank list.
            TxtEmptyHint.Visibility = display.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            TxtStatus.Text = $"共 {display.Count} 条记录";
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }
            // DragMove throws InvalidOperationException if the left button is already up. Ignoring
            // it means a quick click on the header does nothing.
            try
            {
                this.DragMove();
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 回车 = 触发主按钮关闭
            if (e.Key == Key.Enter)
            {
                Close();
                e.Handled = true;
            }
        }
    }
}
