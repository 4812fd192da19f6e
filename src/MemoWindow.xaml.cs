/*
 * Keeps a free-text memo in a memo.txt file under the user's local application data folder. The
 * text is read once when the window loads. Each edit restarts a 600 ms timer, and the text is
 * written only when that timer fires, so a burst of typing gives a single write. If a write is
 * still pending when the window closes, it is done right away. The header drags the window, and
 * Escape or the close button closes it.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace LaserQuotingApp
{
    public partial class MemoWindow : Window
    {
        private readonly DispatcherTimer _saveDebounceTimer;
        /// <summary>
        /// True only while LoadMemo assigns the loaded text, so the TextChanged event that
        /// assignment raises does not schedule a write of what was just read.
        /// </summary>
        private bool _isLoading;
        private static string MemoFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LaserQuotingApp",
                "memo.txt");

        public MemoWindow()
        {
            InitializeComponent();
            _saveDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
            _saveDebounceTimer.Tick += (_, _) =>
            {
                // Stopping first makes the timer fire once per pause in typing. Without it, the
                // memo would be rewritten every 600 ms.
                _saveDebounceTimer.Stop();
                SaveNow();
            };

            Loaded += (_, _) => LoadMemo();
            // Without this, text typed less than 600 ms before closing would be lost.
            Closing += (_, _) => FlushPendingSave();
        }

        private void LoadMemo()
        {
            _isLoading = true;
            try
            {
                if (File.Exists(MemoFilePath))
                {
                    TxtMemo.Text = File.ReadAllText(MemoFilePath);
                }
            }
            catch
            {
                // Ignore corrupted memo file and continue with empty text.
            }
            finally
            {
                _isLoading = false;
                // Runs even if reading fails, leaving the caret at the end of whatever text is
                // shown.
                TxtMemo.CaretIndex = TxtMemo.Text?.Length ?? 0;
            }
        }

        private void TxtMemo_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (_isLoading)
            {
                return;
            }

            // Stop then Start restarts the interval. For edits at 0, 400 and 800 ms, one save
            // happens at about 1400 ms.
            _saveDebounceTimer.Stop();
            _saveDebounceTimer.Start();
        }

        private void SaveNow()
        {
            try
            {
                var dir = Path.GetDirectoryName(MemoFilePath);
                // The folder may not exist before the first save, and WriteAllText does not create
                // it.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllText(MemoFilePath, TxtMemo.Text ?? string.Empty);
            }
            catch
            {
                // Silently ignore save errors to avoid interrupting user input.
            }
        }

        private void FlushPendingSave()
        {
            // IsEnabled is true only between an edit and the tick that saves it.
            if (_saveDebounceTimer.IsEnabled)
            {
                _saveDebounceTimer.Stop();
                SaveNow();
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // Ignore transient drag conflicts if user releases quickly.
            }
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                // Marking the key handled keeps Escape from reaching other handlers after the
                // window has closed.
                e.Handled = true;
            }
        }
    }
}
