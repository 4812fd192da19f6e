/*
 * Shows a WPF dialog for choosing a material density from a searchable library that the user can
 * add to and remove from. The constructor fills `_library` from the local JSON file, or from the
 * built-in table, and only then wraps it in a collection view filtered by `_keyword`. After that,
 * every insert or removal raises `CollectionChanged`, which saves the whole list and refreshes the
 * count bar. Choosing a card by button, double-click or Enter sets `SelectedMaterial` and closes
 * with true. Escape or the close button closes with false.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace LaserQuotingApp;

/// <summary>
/// One material record. The five settable properties are written to the library file, and the two
/// computed ones are left out of JSON.
/// </summary>
public class DensityEntry
{
    public string Name { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Spec { get; set; } = string.Empty;
    /// <summary>
    /// The value is in g/cm³, as the built-in table and the add prompt use. Entries read from the
    /// file must be above 0, and entries added by hand must be in (0, 25].
    /// </summary>
    public double Density { get; set; }
    /// <summary>
    /// Only entries created by the add overlay set this to true. The built-in table leaves it
    /// false.
    /// </summary>
    public bool IsCustom { get; set; }

    /// <summary>
    /// Always three decimals with a '.' separator whatever the OS culture, e.g. 7.85 gives "7.850".
    /// It is kept out of the file because it is derived from Density.
    /// </summary>
    [JsonIgnore]
    public string DensityText => Density.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Lowercased Name, Category and Spec joined by spaces. The keyword is lowercased too, so Latin
    /// letters match regardless of case, e.g. "SUS" finds the 304 entry through its Spec. A keyword
    /// containing a space can match across two adjacent fields.
    /// </summary>
    [JsonIgnore]
    public string SearchKey => (Name + " " + Category + " " + Spec).ToLowerInvariant();
}

/// <summary>密度库文件结构：带 schema 版本号、更新时间和全部材质记录
/// （含 Category / Spec / IsCustom）。</summary>
public class DensityLibraryFile
{
    /// <summary>
    /// A file that lacks this property keeps the current version as its default, so it is accepted
    /// as compatible.
    /// </summary>
    public int SchemaVersion { get; set; } = MaterialDensityDialog.LibrarySchemaVersion;
    /// <summary>
    /// Stamped with local time on each save. The load path never reads it back.
    /// </summary>
    public DateTime UpdatedAt { get; set; }
    public List<DensityEntry> Materials { get; set; } = new();
}

public partial class MaterialDensityDialog : Window
{
    /// <summary>密度库本地文件 schema 版本。读到 &gt; 本常量的文件视为"未来格式"，
    /// 不读取，改用内置标准库。</summary>
    public const int LibrarySchemaVersion = 1;

    /// <summary>
    /// Stays null until Inject runs, so the caller should read it only after the dialog returns
    /// true.
    /// </summary>
    public (string Name, double Density)? SelectedMaterial { get; private set; }

    /// <summary>
    /// The single in-memory copy of the library. The view, the count bar and the saved file are all
    /// derived from it.
    /// </summary>
    private readonly ObservableCollection<DensityEntry> _library = new();
    /// <summary>
    /// Assigned only after LoadLibrary in the constructor. Handlers that may run earlier check it
    /// for null.
    /// </summary>
    private ICollectionView? _view;
    /// <summary>
    /// The search text trimmed and lowercased. An empty string means no filtering.
    /// </summary>
    private string _keyword = string.Empty;
    /// <summary>
    /// Set when the last save threw or the file could not be read. While set, the count bar shows
    /// the write-failure message instead of the normal text.
    /// </summary>
    private bool _persistFailed;
    /// <summary>本机库文件在却读不出（被占用 / 有坏记录）：本次只用内置表，不写盘。</summary>
    private bool _fileUnreadable;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true
    };

    // ---------- 构造 / 数据加载 ----------
    public MaterialDensityDialog()
    {
        // The named controls must exist before the view is bound and the handlers below touch
        // them.
        InitializeComponent();

        // Loading runs before the CollectionChanged subscription, so the initial Add calls do not
        // each trigger a save. The fallback path saves once explicitly instead.
        LoadLibrary();

        // Filtering goes through the default view, so `_library` itself is never shrunk by a
        // search.
        _view = CollectionViewSource.GetDefaultView(_library);
        _view.Filter = MatchKeyword;
        LstDensity.ItemsSource = _view;

        _library.CollectionChanged += Library_CollectionChanged;
        // The count text is set on Loaded, after the view and its filter exist.
        Loaded += MaterialDensityDialog_Loaded;
    }

    private void MaterialDensityDialog_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateCountDisplay();
        TxtSearch.Focus();
    }

    /// <summary>优先读本机密度库（AppPaths.CustomDensity）；文件不存在 /
    /// 版本不兼容 / 没有有效记录时退回内置标准库，并立即写盘；文件读不出（被占用 / 损坏）时
    /// 提示原因、退回内置标准库，但不写盘，免得盖掉用户的自定义与删除。</summary>
    private void LoadLibrary()
    {
        List<DensityEntry>? fromFile = ReadLibraryFile(out string? readError);
        // Only a non-empty list is used. A file whose every record is dropped by IsUsableMaterial
        // falls through to the standard table and is then overwritten by it.
        if (fromFile is { Count: > 0 })
        {
            foreach (DensityEntry entry in fromFile) _library.Add(entry);
            return;
        }

        List<DensityEntry> standard = BuildStandardLibrary();
        foreach (DensityEntry entry in standard) _library.Add(entry);
        // An error is only reported for an exception. A missing file, a newer schema or an empty
        // list leaves readError null and leads to the save below.
        if (readError != null)
        {
            // `_fileUnreadable` makes SaveLibrary a no-op for the rest of this dialog, so later
            // adds and deletes stay in memory only. `_persistFailed` makes the count bar say so.
            _fileUnreadable = true;
            _persistFailed = true;
            MessageBox.Show("本机密度库读取失败，本次显示内置标准库，改动不会保存：\n" + readError,
                "材质密度库", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Writes the standard table so that the next load reads it from the file.
        SaveLibrary();
    }

    /// <summary>读本地密度库：
    /// · 文件不存在 / 反序列化回 null / Materials 为 null → null
    /// · 读取异常（被占用 / 记录损坏）→ null，原因写入 error
    /// · schemaVersion &gt; LibrarySchemaVersion（未来格式）→ null
    /// · 空名 / 非正密度的记录丢弃，其余记录原样返回。</summary>
    private static List<DensityEntry>? ReadLibraryFile(out string? error)
    {
        error = null;
        try
        {
            // A missing file is not an error. It returns null with error still null, which
            // LoadLibrary treats as a first run.
            if (!File.Exists(AppPaths.CustomDensity)) return null;
            DensityLibraryFile? file = JsonSerializer.Deserialize<DensityLibraryFile>(
                File.ReadAllText(AppPaths.CustomDensity), JsonOptions);
            // A JSON literal null, or an object without a Materials array, ends up here.
            if (file?.Materials == null) return null;
            if (file.SchemaVersion > LibrarySchemaVersion) return null;

            // Bad records are dropped silently, one by one. Duplicate names in the file are not
            // merged.
            return file.Materials
                       .Where(IsUsableMaterial)
                       .ToList();
        }
        catch (Exception ex)
        {
            // Only the message is kept, and LoadLibrary shows it in the warning box.
            error = ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Also rejects JSON null items inside the Materials array.
    /// </summary>
    private static bool IsUsableMaterial(DensityEntry? entry)
        => entry != null
           && !string.IsNullOrWhiteSpace(entry.Name)
           && entry.Density > 0;

    private void SaveLibrary()
    {
        // Prevents overwriting a file that exists but could not be read, which may hold the user's
        // own entries.
        if (_fileUnreadable) return;
        try
        {
            // ToList takes a snapshot of the current contents, including any entries the search is
            // hiding.
            var file = new DensityLibraryFile
            {
                SchemaVersion = LibrarySchemaVersion,
                UpdatedAt = DateTime.Now,
                Materials = _library.ToList()
            };
            AppPaths.WriteAtomic(AppPaths.CustomDensity, JsonSerializer.Serialize(file, JsonOptions));
            // A later successful write clears the flag, so the count bar recovers from an earlier
            // failure.
            _persistFailed = false;
        }
        catch
        {
            // 写盘失败：改动只留在内存里，计数栏会提示写盘失败。
            _persistFailed = true;
        }
    }

    /// <summary>
    /// Runs for every Insert and Remove after construction, so each change rewrites the whole file.
    /// </summary>
    private void Library_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // 每次库内增删都直接落盘。
        SaveLibrary();
        UpdateCountDisplay();
    }

    /// <summary>内置的标准密度表（g/cm³）。</summary>
    private static List<DensityEntry> BuildStandardLibrary() => new()
    {
        new DensityEntry { Name = "普通碳钢板",         Category = "黑色金属", Spec = "Q235B / GB/T 700",             Density = 7.85 },
        new DensityEntry { Name = "低合金高强板",       Category = "黑色金属", Spec = "Q355B / GB/T 1591",            Density = 7.85 },
        new DensityEntry { Name = "优质碳素结构钢",     Category = "黑色金属", Spec = "45# / GB/T 699",               Density = 7.85 },
        new DensityEntry { Name = "冷轧板",              Category = "黑色金属", Spec = "SPCC / DC01",                  Density = 7.85 },
        new DensityEntry { Name = "热轧酸洗板",          Category = "黑色金属", Spec = "SPHC / BP340",                 Density = 7.85 },
        new DensityEntry { Name = "热浸镀锌板",          Category = "黑色金属", Spec = "DX51D+Z / 热镀锌",              Density = 7.85 },
        new DensityEntry { Name = "电镀锌板",            Category = "黑色金属", Spec = "SECC / 电解板",                 Density = 7.85 },
        new DensityEntry { Name = "覆铝锌板",            Category = "黑色金属", Spec = "AZ150 / 镀铝锌",                Density = 7.70 },
        new DensityEntry { Name = "花纹钢板",            Category = "黑色金属", Spec = "Q235 扁豆纹 / 防滑板",           Density = 7.85 },
        new DensityEntry { Name = "锅炉压力容器板",      Category = "黑色金属", Spec = "Q245R / Q345R",                Density = 7.85 },
        new DensityEntry { Name = "耐候钢板",            Category = "黑色金属", Spec = "Q355NH / 考顿钢",               Density = 7.85 },
        new DensityEntry { Name = "耐磨钢板",            Category = "黑色金属", Spec = "NM400 / NM500",                Density = 7.85 },
        new DensityEntry { Name = "弹簧钢",              Category = "黑色金属", Spec = "65Mn / 60Si2Mn",               Density = 7.81 },
        new DensityEntry { Name = "模具钢",              Category = "黑色金属", Spec = "Cr12MoV / SKD11",              Density = 7.70 },
        new DensityEntry { Name = "硅钢片",              Category = "黑色金属", Spec = "无取向 50W / 矽钢",             Density = 7.65 },
        new DensityEntry { Name = "纯铁",                Category = "黑色金属", Spec = "DT4 / 电工纯铁",                Density = 7.87 },
        new DensityEntry { Name = "灰口铸铁",            Category = "黑色金属", Spec = "HT200 / HT250",                Density = 7.20 },
        new DensityEntry { Name = "球墨铸铁",            Category = "黑色金属", Spec = "QT450-10",                     Density = 7.30 },
        new DensityEntry { Name = "304不锈钢",          Category = "不锈钢",   Spec = "06Cr19Ni10 / SUS304",         Density = 7.93 },
        new DensityEntry { Name = "304L不锈钢",         Category = "不锈钢",   Spec = "022Cr19Ni10 / 超低碳",          Density = 7.90 },
        new DensityEntry { Name = "316不锈钢",          Category = "不锈钢",   Spec = "06Cr17Ni12Mo2",               Density = 7.98 },
        new DensityEntry { Name = "316L不锈钢",         Category = "不锈钢",   Spec = "022Cr17Ni12Mo2",              Density = 7.98 },
        new DensityEntry { Name = "321不锈钢",          Category = "不锈钢",   Spec = "06Cr18Ni11Ti / 含钛",           Density = 7.93 },
        new DensityEntry { Name = "310S耐热不锈钢",    Category = "不锈钢",   Spec = "06Cr25Ni20",                  Density = 7.98 },
        new DensityEntry { Name = "201不锈钢",          Category = "不锈钢",   Spec = "12Cr17Mn6Ni5N",               Density = 7.93 },
        new DensityEntry { Name = "410不锈钢",          Category = "不锈钢",   Spec = "12Cr13 / 马氏体",               Density = 7.75 },
        new DensityEntry { Name = "430不锈钢",          Category = "不锈钢",   Spec = "10Cr17 / 铁素体",               Density = 7.70 },
        new DensityEntry { Name = "2205双相不锈钢",    Category = "不锈钢",   Spec = "S32205 / 双相",               Density = 7.80 },
        new DensityEntry { Name = "904L超级奥氏体",    Category = "不锈钢",   Spec = "N08904",                      Density = 8.00 },
        new DensityEntry { Name = "铝板/铝合金",         Category = "铝合金",   Spec = "通用取值",                     Density = 2.72 },
        new DensityEntry { Name = "1060纯铝板",          Category = "铝合金",   Spec = "工业纯铝",                     Density = 2.71 },
        new DensityEntry { Name = "3003防锈铝",          Category = "铝合金",   Spec = "Al-Mn 系",                    Density = 2.73 },
        new DensityEntry { Name = "5052铝合金",         Category = "铝合金",   Spec = "Al-Mg 系 / 钣金常用",            Density = 2.68 },
        new DensityEntry { Name = "5083铝合金",         Category = "铝合金",   Spec = "船用 / 焊接结构",               Density = 2.66 },
        new DensityEntry { Name = "6061铝合金",         Category = "铝合金",   Spec = "Al-Mg-Si / T6",               Density = 2.70 },
        new DensityEntry { Name = "6063铝合金",         Category = "铝合金",   Spec = "型材挤压",                    Density = 2.70 },
        new DensityEntry { Name = "2A12硬铝",          Category = "铝合金",   Spec = "LY12 / Al-Cu 系",             Density = 2.78 },
        new DensityEntry { Name = "7075航空铝",         Category = "铝合金",   Spec = "Al-Zn-Mg-Cu",                 Density = 2.81 },
        new DensityEntry { Name = "紫铜板",              Category = "铜合金",   Spec = "T2 / C11000",                 Density = 8.90 },
        new DensityEntry { Name = "无氧铜板",            Category = "铜合金",   Spec = "TU1 / C10200",                Density = 8.94 },
        new DensityEntry { Name = "黄铜板",              Category = "铜合金",   Spec = "H62 / C27400",                Density = 8.50 },
        new DensityEntry { Name = "黄铜板 H59",          Category = "铜合金",   Spec = "H59 / 高锌黄铜",                Density = 8.50 },
        new DensityEntry { Name = "锡青铜",              Category = "铜合金",   Spec = "QSn6.5-0.1",                  Density = 8.80 },
        new DensityEntry { Name = "铝青铜",              Category = "铜合金",   Spec = "QAl9-4",                      Density = 7.50 },
        new DensityEntry { Name = "白铜",                Category = "铜合金",   Spec = "B10 / BFe10-1-1",             Density = 8.90 },
        new DensityEntry { Name = "铍青铜",              Category = "铜合金",   Spec = "QBe2",                        Density = 8.30 },
        new DensityEntry { Name = "纯钛板",              Category = "特种合金", Spec = "TA2 / Gr2",                   Density = 4.51 },
        new DensityEntry { Name = "钛合金板",            Category = "特种合金", Spec = "TC4 / Ti-6Al-4V",             Density = 4.44 },
        new DensityEntry { Name = "镍板",                Category = "特种合金", Spec = "N6 / Ni200",                  Density = 8.90 },
        new DensityEntry { Name = "蒙乃尔合金",          Category = "特种合金", Spec = "Monel 400",                    Density = 8.80 },
        new DensityEntry { Name = "哈氏合金",            Category = "特种合金", Spec = "Hastelloy C276",              Density = 8.89 },
        new DensityEntry { Name = "因科镍合金",          Category = "特种合金", Spec = "Inconel 625",                 Density = 8.44 },
        new DensityEntry { Name = "锌板",                Category = "特种合金", Spec = "Zn / 电解锌",                  Density = 7.14 },
        new DensityEntry { Name = "铅板",                Category = "特种合金", Spec = "Pb / 防辐射铅板",               Density = 11.34 },
        new DensityEntry { Name = "镁合金板",            Category = "特种合金", Spec = "AZ31B",                       Density = 1.78 },
        new DensityEntry { Name = "锡板",                Category = "特种合金", Spec = "Sn / 纯锡",                    Density = 7.30 },
        new DensityEntry { Name = "亚克力板",            Category = "非金属",   Spec = "PMMA / 有机玻璃",              Density = 1.19 },
        new DensityEntry { Name = "聚碳酸酯板",          Category = "非金属",   Spec = "PC / 耐力板",                  Density = 1.20 },
        new DensityEntry { Name = "ABS板",              Category = "非金属",   Spec = "ABS",                         Density = 1.05 },
        new DensityEntry { Name = "尼龙板",              Category = "非金属",   Spec = "PA6 / PA66",                 Density = 1.14 },
        new DensityEntry { Name = "赛钢板",              Category = "非金属",   Spec = "POM / 聚甲醛",                 Density = 1.41 },
        new DensityEntry { Name = "聚四氟乙烯板",       Category = "非金属",   Spec = "PTFE / 铁氟龙",                Density = 2.20 },
        new DensityEntry { Name = "PVC硬板",            Category = "非金属",   Spec = "PVC",                         Density = 1.40 },
        new DensityEntry { Name = "聚乙烯板",            Category = "非金属",   Spec = "PE / UHMW-PE",                Density = 0.95 },
        new DensityEntry { Name = "环氧树脂板",          Category = "非金属",   Spec = "FR-4 / 玻纤板",               Density = 1.85 },
        new DensityEntry { Name = "电木板",              Category = "非金属",   Spec = "酚醛胶木",                    Density = 1.40 },
        new DensityEntry { Name = "橡胶板",              Category = "非金属",   Spec = "NBR 丁腈",                   Density = 1.35 },
        new DensityEntry { Name = "中密度纤维板",        Category = "非金属",   Spec = "MDF / 密度板",                Density = 0.75 },
        new DensityEntry { Name = "多层胶合板",          Category = "非金属",   Spec = "Plywood",                    Density = 0.60 }
    };

    // ---------- 筛选 ----------
    private bool MatchKeyword(object item)
    {
        // With no keyword, every item passes.
        if (string.IsNullOrEmpty(_keyword)) return true;
        // Both sides are already lowercased, so the default ordinal Contains is enough. Items that
        // are not DensityEntry are hidden.
        return item is DensityEntry entry && entry.SearchKey.Contains(_keyword);
    }

    private void TxtSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        // TextChanged can be raised before the constructor has assigned the view.
        if (_view == null) return;
        // For example, "  SUS304 " becomes "sus304".
        _keyword = (TxtSearch.Text ?? string.Empty).Trim().ToLowerInvariant();
        _view.Refresh();
        // The hint depends on the raw text, so whitespace-only input hides the hint while still
        // filtering nothing.
        TxtSearchHint.Visibility = string.IsNullOrEmpty(TxtSearch.Text) ? Visibility.Visible : Visibility.Collapsed;
        UpdateCountDisplay();
    }

    private void BtnClearSearch_Click(object sender, RoutedEventArgs e)
    {
        // Clear raises TextChanged, which resets `_keyword` and refreshes the view.
        TxtSearch.Clear();
        TxtSearch.Focus();
    }

    private void UpdateCountDisplay()
    {
        // Counts by enumerating the filtered view, so this is the number the user actually sees.
        int visible = _view == null ? 0 : _view.Cast<DensityEntry>().Count();
        // A save failure takes priority, so filter hit counts are not shown while it persists.
        if (_persistFailed)
            TxtRecordCount.Text = $"MAT-LIB LOCAL // 共 {_library.Count} 条，但本次改动写盘失败";
        else if (string.IsNullOrEmpty(_keyword))
            TxtRecordCount.Text = $"MAT-LIB ONLINE // 标准记录 {_library.Count} 条，全部就绪";
        else
            TxtRecordCount.Text = $"FILTER \"{_keyword}\" // 命中 {visible} / {_library.Count} 条";
        // The empty panel covers both a search with no hits and an empty library.
        PnlEmpty.Visibility = visible == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void LstDensity_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire while the XAML is still loading, before this field is set.
        if (BtnDeleteEntry == null) return;
        BtnDeleteEntry.IsEnabled = LstDensity.SelectedItem is DensityEntry;
    }

    // ---------- 自定义新增 ----------
    private void BtnAddCustom_Click(object sender, RoutedEventArgs e)
    {
        // The placeholder name is selected below so that typing replaces it. 7.85 matches the
        // common steel entries.
        TxtNewName.Text = "新自定义材质 (请修改)";
        TxtNewDensity.Text = "7.85";
        HideAddTip();
        PnlAddOverlay.Visibility = Visibility.Visible;
        TxtNewName.Focus();
        TxtNewName.SelectAll();
    }

    private void BtnAddConfirm_Click(object sender, RoutedEventArgs e)
    {
        string name = (TxtNewName.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(name))
        {
            ShowAddTip("材质名称不能为空。");
            TxtNewName.Focus();
            return;
        }
        // The duplicate check compares against the whole library, not just the visible items, and
        // ignores case. For example, "abs板" is refused because "ABS板" exists.
        if (_library.Any(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)))
        {
            ShowAddTip($"库里已经有「{name}」了，换个名字或先把旧的删掉。");
            TxtNewName.Focus();
            TxtNewName.SelectAll();
            return;
        }

        // For example, "0", "-1", "30" or "abc" all end here.
        if (!TryParseDensity(TxtNewDensity.Text, out double density))
        {
            ShowAddTip("密度请填 0 ~ 25 之间的数字，单位 g/cm³。");
            TxtNewDensity.Focus();
            TxtNewDensity.SelectAll();
            return;
        }

        DensityEntry entry = new()
        {
            Name = name,
            Category = "自定义",
            Spec = "本机自定义 / LOCAL",
            Density = density,
            IsCustom = true
        };

        // The overlay is hidden first so that the Enter routing in Window_PreviewKeyDown no longer
        // treats the overlay as open.
        PnlAddOverlay.Visibility = Visibility.Collapsed;

        // 先清空搜索框（同时清空 _keyword），保证新条目不会被筛选挡住，
        // 再 Insert 到最前面并选中。
        if (!string.IsNullOrEmpty(TxtSearch.Text))
            TxtSearch.Clear();
        // Insert raises CollectionChanged, which saves the file and updates the count. Index 0
        // puts the entry first in the unsorted view.
        _library.Insert(0, entry);

        LstDensity.SelectedItem = entry;
        LstDensity.ScrollIntoView(entry);
        LstDensity.Focus();
    }

    private void BtnAddCancel_Click(object sender, RoutedEventArgs e)
    {
        PnlAddOverlay.Visibility = Visibility.Collapsed;
        HideAddTip();
        TxtSearch.Focus();
    }

    private void BtnDeleteEntry_Click(object sender, RoutedEventArgs e)
    {
        // The delete button is enabled only when a DensityEntry is selected, but the check is
        // repeated here.
        if (LstDensity.SelectedItem is not DensityEntry entry) return;

        MessageBoxResult answer = MessageBox.Show(this,
            $"确认把「{entry.Name}」从本机密度库移除？\n\n只影响这台电脑的密度库，已存好的报价单不受影响。",
            "移除材质记录",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        // Closing the box with its X returns Cancel, so only an explicit OK deletes.
        if (answer != MessageBoxResult.OK) return;

        // Built-in entries can be removed as well. Because the file stores the whole list, the
        // removal persists across restarts.
        _library.Remove(entry);
    }

    // ---------- 解析 / 填 ----------
    private static bool TryParseDensity(string? raw, out double density)
    {
        // Density stays 0 on every failure path.
        density = 0;
        // Full-width commas, ideographic full stops and ASCII commas all become '.', so "7，85" and
        // "7,85" both parse as 7.85. Thousands separators are not supported.
        string normalized = (raw ?? string.Empty).Trim()
                            .Replace('，', '.')
                            .Replace('。', '.')
                            .Replace(',', '.');
        // NumberStyles.Float accepts a sign, a decimal point and an exponent, e.g. "7.85e0".
        if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out density))
            return false;
        // Accepts (0, 25], so "25" passes and "0" fails. NaN and Infinity also fail this
        // comparison.
        return density > 0 && density <= 25;
    }

    private void ShowAddTip(string message)
    {
        TxtAddTip.Text = message;
        TxtAddTip.Visibility = Visibility.Visible;
    }

    private void HideAddTip()
    {
        TxtAddTip.Text = string.Empty;
        TxtAddTip.Visibility = Visibility.Collapsed;
    }

    private void BtnInject_Click(object sender, RoutedEventArgs e)
    {
        // The button sits inside a card template, so the entry comes from its DataContext rather
        // than the list selection.
        if (sender is not FrameworkElement fe || fe.DataContext is not DensityEntry entry) return;
        Inject(entry);
    }

    private void Card_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // 双击卡片 = 选中并关闭，条目取自卡片的 DataContext。
        if (sender is not ListBoxItem lbi || lbi.DataContext is not DensityEntry entry) return;
        Inject(entry);
    }

    private void Inject(DensityEntry? entry)
    {
        // A null entry, such as Enter on an empty view, leaves the dialog open.
        if (entry == null) return;
        SelectedMaterial = (entry.Name, entry.Density);
        // SelectedMaterial is set before closing so that the caller sees it once ShowDialog
        // returns.
        CloseWith(true);
    }

    // ---------- 键盘 / 窗口事件 ----------
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While the add overlay is open, Escape and Enter act on the overlay. Other keys return
        // unhandled so the text boxes still receive them.
        if (PnlAddOverlay != null && PnlAddOverlay.Visibility == Visibility.Visible)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                BtnAddCancel_Click(sender, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                BtnAddConfirm_Click(sender, new RoutedEventArgs());
                return;
            }
            return;
        }

        // Without the overlay, Escape cancels the whole dialog.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            CloseWith(false);
            return;
        }

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // Enter picks the selected entry, or else the first visible one. For example, typing
            // "6061" and pressing Enter picks the 6061 entry without clicking it. With nothing
            // visible, target is null and the key is swallowed.
            DensityEntry? target = LstDensity.SelectedItem as DensityEntry ?? _view?.Cast<DensityEntry>().FirstOrDefault();
            Inject(target);
        }
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // DragMove throws InvalidOperationException if the button is already released, and that
        // case is ignored here.
        try { DragMove(); }
        catch (InvalidOperationException) { }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => CloseWith(false);

    private void CloseWith(bool result)
    {
        // DialogResult 如果没先 ShowDialog 就直接设会抛 InvalidOperationException
        // （设计器里或测试里可能发生），失败时只管 Close，不让整条流程陪着崩掉。
        try { DialogResult = result; }
        catch (InvalidOperationException) { /* 没 ShowDialog 过，静默 */ }
        // Close runs whether or not setting DialogResult succeeded.
        Close();
    }
}
