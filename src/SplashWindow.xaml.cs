/*
 * Runs a timed splash sequence: steps a progress bar to 100 with boot messages, then opens the
 * main window and closes itself.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace LaserQuotingApp
{
    public partial class SplashWindow : Window
    {
        public SplashWindow()
        {
            InitializeComponent();
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 启动日志与进度条
            string[] bootLogs = new string[]
            {
                "INITIALIZING SYSTEM KERNEL...",
                "LOADING CAD DXF PARSER MODULE...",
                "CONNECTING TO DALLARO DATABANK...",
                "MOUNTING CYBER UI MATRIX...",
                "CALIBRATING QUOTING ALGORITHMS...",
                "SYSTEM READY."
            };

            var rand = new Random();

            // 将进度条逐步推进至 100
            for (int i = 0; i <= 100; i++)
            {
                LoadProgress.Value = i;
                // Messages change every 20 steps; at i = 100 the index is 5, the sixth and last
                // message.
                if (i % 20 == 0 && i / 20 < bootLogs.Length)
                {
                    TxtLog.Text = bootLogs[i / 20];
                }
                // Random pauses of 10–39 ms make the 101 steps take about 1–4 seconds.
                await Task.Delay(rand.Next(10, 40));
            }

            await Task.Delay(500);

            // 打开主窗口
            var mainWindow = new MainWindow();
            mainWindow.Show();
            // The main window opens first so a window stays open, which WPF's default shutdown
            // mode needs.
            this.Close();
        }
    }
}
