/*
 * Startup runs a fixed gate sequence. First it hooks crash logging. Then it requires the dongle
 * and checks its license, offering a renewal window if the license has expired. Only then does it
 * load the persisted stores and open the splash window. Any failed gate shuts the application down
 * before business UI or data is loaded, and exit releases the dongle manager.
 */
using System;
using System.IO;
using System.Windows;

namespace LaserQuotingApp
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // 避免未处理异常直接崩溃
            DispatcherUnhandledException += (_, args) =>
            {
                LogCrash(args.Exception);
                MessageBox.Show("发生了一个未预料到的错误，已记录到日志，软件将继续运行：\n" + args.Exception.Message,
                    "出错了", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Marking the exception handled keeps the dispatcher running after the message
                // box, so a UI-thread error shows a warning instead of ending the process.
                args.Handled = true;
            };
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                // Domain-level exceptions cannot be marked handled, so they are only logged; an
                // ExceptionObject that is not an Exception is skipped.
                if (args.ExceptionObject is Exception ex)
                {
                    LogCrash(ex);
                }
            };

            // ★ 第一重校验：在加载任何业务 UI 之前，先确认加密狗在位，没插狗就不允许使用。
            if (!ViKeyManager.CheckDevice())
            {
                MessageBox.Show("请插入加密狗使用", "硬件校验失败", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
                // Shutdown does not stop the rest of OnStartup from executing, so the return is
                // what prevents the remaining startup steps from running.
                return;
            }

            if (!EnsureLicenseValidAtStartup())
            {
                Shutdown();
                return;
            }

            base.OnStartup(e);
            _ = new MaterialDesignThemes.Wpf.PackIcon();

            // EPPlus 5.x+ 必须显式设置许可声明，否则加载 .xlsx 时会直接抛 LicenseException
            OfficeOpenXml.ExcelPackage.License.SetNonCommercialPersonal("Demo User");

            // ★ 工艺/材料库的沉淀数据（自定义孔价/工艺、自定义材料、自定义密度）在启动时一次性读入内存。
            GlobalDatabase.LoadFromDisk();
            // ★ 板型预设（版展宽 + 其他工时 + 备注）也在启动时读入并立刻作用到当前值。
            BoardPresetStore.Load();
            // ★ 矩阵输入的最后一次填报（选料/料号/改价理由/干涉计数等）也在启动时回填。
            LastMatrixInputStore.Load();

            // 所有沉淀数据就绪后才打开 SplashWindow，保证它一启动就使用用户上次保存下来的工艺/材料/密度配置。
            new SplashWindow().Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ViKeyManager.SafeUninitialize();
            base.OnExit(e);
        }

        private bool EnsureLicenseValidAtStartup()
        {
            if (!ViKeyManager.TryGetLicenseStatus(out _, out bool isValid, out _))
            {
                // If the license status cannot be read at all, startup continues; only a
                // successful read that reports invalid leads to the renewal path.
                return true;
            }

            if (isValid)
            {
                return true;
            }

            // 一启动发现到期就当场打开续期窗而不是直接关程序。
            _ = MessageBox.Show("加密狗已到期，请联系开发者续期！\n\n接下来会打开续期窗口——如果已经拿到开发者给的续期码，现在输入并提交即可继续使用；关掉这个窗口而没有成功续期的话，程序将无法启动。",
                "授权已到期",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            var renewal = new DongleRenewalWindow
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
            };
            // The renewal dialog is the only window at this point, so under OnLastWindowClose
            // closing it would end the application before the splash window exists; explicit mode
            // keeps it alive, and the normal mode is restored right after.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            _ = renewal.ShowDialog();
            ShutdownMode = ShutdownMode.OnLastWindowClose;

            // The status is read again after the dialog; here a failed read counts as not valid,
            // unlike the first check.
            return ViKeyManager.TryGetLicenseStatus(out _, out bool isStillValid, out _) && isStillValid;
        }

        private static void LogCrash(Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaserQuotingApp");
                _ = Directory.CreateDirectory(dir);
                string file = Path.Combine(dir, "crash.log");
                // Each entry appends a timestamp and the full exception text, including its stack
                // trace, followed by a blank line that separates entries.
                File.AppendAllText(file, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {ex}\r\n\r\n");
            }
            catch
            {
            }
        }
    }
}
