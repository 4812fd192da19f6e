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

            var display = entries
                .OrderByDescending((VaultLogEntry x) => x.TimestampUtc)
                .Select((VaultLogEntry x) => new VaultLogDisplayItem(x))
                .ToList();

            ListLog.ItemsSource = display;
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

    /// <summary>文本条目的增改弹窗：可编辑名称与正文，OK 返回结果。</summary>
    public partial class VaultTextEditWindow : Window
    {
        public string ResultName { get; private set; }

        public string ResultContent { get; private set; }

        public VaultTextEditWindow(string initialName, string initialContent)
        {
            InitializeComponent();
            TxtName.Text = initialName ?? string.Empty;
            TxtContent.Text = initialContent ?? string.Empty;
            Loaded += (_, __) =>
            {
                // 名称为空时把焦点放在名称框，否则直接进入正文编辑
                (string.IsNullOrEmpty(TxtName.Text) ? (System.Windows.Controls.Control)TxtName : TxtContent).Focus();
            };
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            ResultName = string.IsNullOrWhiteSpace(TxtName.Text) ? "未命名文本" : TxtName.Text.Trim();
            ResultContent = TxtContent.Text ?? string.Empty;
            DialogResult = true;
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }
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
            // 正文框里回车是换行；其余位置回车 = 触发主按钮关闭（取消）
            if (e.Key == Key.Enter && !TxtContent.IsKeyboardFocusWithin)
            {
                DialogResult = false;
                e.Handled = true;
            }
        }
    }
}
