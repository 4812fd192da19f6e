/*
 * Dialog for creating or editing a text entry. The caller passes the starting name and body, and
 * reads ResultName and ResultContent after ShowDialog returns true. Only Save sets those results;
 * Cancel, or Enter outside the body, closes with false and leaves them null.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace LaserQuotingApp
{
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
                (string.IsNullOrEmpty(TxtName.Text) ? TxtName : TxtContent).Focus();
            };
        }

        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            // A blank name becomes the same default that AddText uses, and other names are
            // trimmed, so the dialog and the store agree on naming.
            ResultName = string.IsNullOrWhiteSpace(TxtName.Text) ? "未命名文本" : TxtName.Text.Trim();
            ResultContent = TxtContent.Text ?? string.Empty;
            // Setting DialogResult closes the modal window, and ShowDialog returns this value.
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
            // DragMove throws if the button is already up, as in the log window. The exception is
            // swallowed so that a quick click on the header does nothing.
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
