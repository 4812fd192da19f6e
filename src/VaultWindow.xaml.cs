/*
 * Shows a vault's encrypted items in a list and hands every add, open, extract and delete to
 * VaultStore, passing the key bytes and the loaded index each time. The key comes from the caller,
 * and the index is read when the window loads. After each change the list is rebuilt from the
 * index. File and folder imports run on the thread pool inside RunBusyAsync, which covers and
 * disables the window until the work ends. When the window closes, by the lock button, Enter or a
 * failed index load, the key bytes are zeroed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace LaserQuotingApp;

public partial class VaultWindow : Window
{
    /// <summary>
    /// This holds the caller's array itself, so WipeKey zeroes the caller's bytes as well.
    /// </summary>
    private byte[] _key;
    private VaultIndex _index;
    /// <summary>
    /// The same list instance is cleared and refilled on every refresh.
    /// </summary>
    private readonly List<VaultListItem> _displayItems = new();

    public VaultWindow(byte[] key)
    {
        InitializeComponent();
        _key = key;

        Loaded += (_, _) =>
        {
            // The index is loaded only once the window is shown, so _index stays null until Loaded
            // runs. An unreadable index closes the window, so nothing is written over it.
            try
            {
                _index = VaultStore.LoadIndex(_key);
            }
            catch (InvalidDataException ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Close();
                return;
            }
            RefreshList();
        };

        // Closed fires on every path that closes the window, so the key is wiped however it is
        // closed.
        Closed += (_, _) => WipeKey();
    }

    private void RefreshList()
    {
        _displayItems.Clear();
        // Newest items come first, ordered by AddedUtc.
        foreach (var item in _index.Items.OrderByDescending(i => i.AddedUtc))
        {
            _displayItems.Add(new VaultListItem(item));
        }
        // The list instance never changes and List<T> raises no change events, so the source is
        // set to null and back to make the ListBox read it again.
        ListItems.ItemsSource = null;
        ListItems.ItemsSource = _displayItems;

        TxtEmptyHint.Visibility = _displayItems.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        TxtStatus.Text = $"共 {_displayItems.Count} 条";
        UpdateButtonsEnabled();
    }

    private void UpdateButtonsEnabled()
    {
        var hasSelection = ListItems.SelectedItem is VaultListItem;
        BtnOpenExtract.IsEnabled = hasSelection;
        BtnDelete.IsEnabled = hasSelection;
    }

    private void ListItems_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        UpdateButtonsEnabled();
    }

    private void ListItems_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (ListItems.SelectedItem is VaultListItem)
        {
            // 双击：文本打开编辑，其他直接保存
            BtnOpenExtract_Click(sender, new RoutedEventArgs());
        }
    }

    private async void BtnAddFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "选择要寄存进加密空间的文件",
            Multiselect = true
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        // The dialog's names are copied before the work starts, so the total stays fixed for
        // progress reporting.
        var files = dlg.FileNames.ToArray();
        var total = files.Length;
        var done = 0;
        // RunBusyAsync catches any failure, so RefreshList below still runs and shows whatever was
        // added before the error.
        await RunBusyAsync("正在加密写入...", determinate: true, async report =>
        {
            foreach (var path in files)
            {
                // Files are encrypted one at a time, and an exception stops the loop at that file.
                // With three files, the reports are 1/3, 2/3 and 3/3, each after its file
                // finishes.
                await Task.Run(() => VaultStore.AddFile(_key, _index, path));
                report(++done, total, Path.GetFileName(path));
            }
        });
        RefreshList();
    }

    private async void BtnAddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "选择要寄存进加密空间的文件夹"
        };
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        var folder = dlg.FolderName;
        // Folder import has no per-file progress, so the report callback is never called and the
        // bar stays indeterminate.
        await RunBusyAsync("正在打包加密（文件夹较大时会稍慢）...", determinate: false, async report =>
        {
            await Task.Run(() => VaultStore.AddFolder(_key, _index, folder));
        });
        RefreshList();
    }

    private void BtnAddText_Click(object sender, RoutedEventArgs e)
    {
        var win = new VaultTextEditWindow(string.Empty, string.Empty) { Owner = this };
        if (win.ShowDialog() != true)
        {
            return;
        }

        // Unlike file imports, this runs on the UI thread with no busy overlay and no catch.
        VaultStore.AddText(_key, _index, win.ResultName, win.ResultContent);
        RefreshList();
    }

    private void BtnOpenExtract_Click(object sender, RoutedEventArgs e)
    {
        if (ListItems.SelectedItem is not VaultListItem vaultItem)
        {
            return;
        }

        var item = vaultItem.Item;
        if (item.Kind == VaultItemKind.Text)
        {
            var content = VaultStore.ReadText(_key, item);
            var win = new VaultTextEditWindow(item.DisplayName, content) { Owner = this };
            if (win.ShowDialog() == true)
            {
                // The new name is set on the item before UpdateText so that the name is saved
                // along with the content.
                item.DisplayName = win.ResultName;
                VaultStore.UpdateText(_key, _index, item, win.ResultContent);
                RefreshList();
            }
            return;
        }

        if (item.Kind == VaultItemKind.Folder)
        {
            var dlg = new OpenFolderDialog
            {
                Title = "选择取出到哪个位置（会在里面新建一个同名文件夹）"
            };
            if (dlg.ShowDialog(this) != true)
            {
                return;
            }
            // The folder is extracted into a new subfolder named after the item, inside the chosen
            // location.
            var targetFolder = Path.Combine(dlg.FolderName, item.DisplayName);
            ExtractAndReport(item, targetFolder);
            return;
        }

        // 文件类：另存为
        var save = new SaveFileDialog
        {
            FileName = item.DisplayName,
            Filter = "全部文件|*.*"
        };
        if (save.ShowDialog(this) != true)
        {
            return;
        }
        ExtractAndReport(item, save.FileName);
    }

    /// <summary>取出并提示结果；目标不可写或被占用时报错，同添加时一样不让异常冲出点击事件。</summary>
    private void ExtractAndReport(VaultItem item, string destPath)
    {
        try
        {
            VaultStore.ExtractItem(_key, item, destPath);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show($"操作失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        System.Windows.MessageBox.Show($"已取出到：\n{destPath}", "完成", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnDelete_Click(object sender, RoutedEventArgs e)
    {
        if (ListItems.SelectedItem is not VaultListItem vaultItem)
        {
            return;
        }
        if (System.Windows.MessageBox.Show(
                $"确定要删除「{vaultItem.DisplayName}」吗？删除后无法恢复。",
                "确认删除",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // Deletion goes straight to the store once the user confirms with Yes, and the list is
        // rebuilt afterward.
        VaultStore.RemoveItem(_key, _index, vaultItem.Item);
        RefreshList();
    }

    private void BtnViewLog_Click(object sender, RoutedEventArgs e)
    {
        var entries = VaultStore.ReadLogEntries();
        var win = new VaultLogWindow(entries) { Owner = this };
        win.ShowDialog();
    }

    private void BtnLock_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void WipeKey()
    {
        // The null check makes a second call do nothing.
        if (_key != null)
        {
            // The bytes are overwritten before the reference is dropped.
            Array.Clear(_key, 0, _key.Length);
            _key = null;
        }
    }

    /// <summary>
    /// 后台执行加密相关的阻塞操作，期间盖住整个窗口显示"正在加密"提示（带进度条）。
    /// 直接同步执行会让窗口在几毫秒到几秒内完全卡死。
    /// determinate=true：work 回调里可以 report(done, total, label)，进度条显示进度和当前文件名。
    /// determinate=false：进度条不确定动画（适合文件夹这类一次性打包、没有逐文件进度的场景）。
    /// work 内部应该用 Task.Run(...) 把实际加密放到线程池，这里只管 UI 状态。
    /// </summary>
    private async Task RunBusyAsync(string busyText, bool determinate, Func<Action<int, int, string>, Task> work)
    {
        TxtBusy.Text = busyText;
        TxtBusyPercent.Text = determinate ? "0%" : string.Empty;
        PbBusy.IsIndeterminate = !determinate;
        PbBusy.Value = 0;
        BusyOverlay.Visibility = Visibility.Visible;
        IsEnabled = false;
        try
        {
            // The callback may be called from any thread. Dispatcher.Invoke moves the control
            // updates onto the UI thread.
            await work((done, total, label) =>
            {
                // A total of zero or less would divide by zero, so the update is skipped.
                if (total <= 0) return;
                // For example, done 2 with total 3 gives 66.67. Min keeps the bar at 100 if done
                // ever passes total.
                var pct = Math.Min(100.0, done * 100.0 / total);
                Dispatcher.Invoke(() =>
                {
                    PbBusy.Value = pct;
                    TxtBusyPercent.Text = $"{done}/{total}";
                    // With an empty label, the original busy text stays instead of a file name.
                    TxtBusy.Text = string.IsNullOrEmpty(label) ? busyText : $"正在加密写入：{label}";
                });
            });
        }
        catch (Exception ex)
        {
            // The error is shown and not rethrown, so the calling click handler goes on to refresh
            // the list.
            System.Windows.MessageBox.Show($"操作失败：{ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // The finally block re-enables the window and hides the overlay, whether the work
            // succeeded or failed.
            IsEnabled = true;
            BusyOverlay.Visibility = Visibility.Collapsed;
            TxtBusy.Text = string.Empty;
            TxtBusyPercent.Text = string.Empty;
        }
    }

    // 无标题栏窗口：拖动空白顶栏才能移动窗口
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is still down, so this check comes first.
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
            // 极少数情况下拖动状态异常，忽略即可
        }
    }

    // Enter 快捷键锁定
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Closing here also wipes the key through the Closed handler.
            Close();
            // Handled stops the Enter key from reaching the focused control after the window
            // starts closing.
            e.Handled = true;
        }
    }
}
