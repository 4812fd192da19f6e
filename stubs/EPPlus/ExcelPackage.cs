// 替身：代替 EPPlus 5+（这里的 NuGet 只提供没有 License 的 EPPlus 4），只提供 App.OnStartup 调用的许可声明。
namespace OfficeOpenXml
{
    public class ExcelPackage
    {
        /// <summary>许可声明入口。</summary>
        public static ExcelPackageLicense License { get; } = new();
    }

    public class ExcelPackageLicense
    {
        /// <summary>非商业个人使用的许可人姓名，未声明时为 null。</summary>
        public string? LicenseHolder { get; private set; }

        public void SetNonCommercialPersonal(string name) => LicenseHolder = name;
    }
}
