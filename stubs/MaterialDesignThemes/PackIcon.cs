// 替身：代替 NuGet 上取不到的 MaterialDesignThemes 包，只提供 App.OnStartup 构造的 PackIcon。
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>图标控件的替身：一个普通 Control，不画任何图标。</summary>
    public class PackIcon : Control
    {
    }
}
