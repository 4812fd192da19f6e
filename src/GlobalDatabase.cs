/*
 * Holds the app's pricing and process data in static lists that the rest of the program reads and
 * binds to, starting from built-in defaults. LoadFromDisk fills them from one JSON file, accepting
 * either a bare array of processes or an AppPersistData object. SaveToDisk writes all the lists
 * back as that object. Loading changes list contents in place instead of assigning new lists, so
 * existing references keep working. The lookup helpers match user-facing names against stored
 * names by stripping a trailing bracketed spec with CleanDisplayName.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using LaserQuotingApp.Models;

namespace LaserQuotingApp;

/// <summary>进程级共享数据，可从磁盘加载并保存。</summary>
public static class GlobalDatabase
{
    public static readonly string ProcessDataPath = AppPaths.ProcessData;
    /// <summary>
    /// Shared with other code that reads or writes the same JSON; case-insensitive property names
    /// let files with differently cased keys load.
    /// </summary>
    internal static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        // 不把中文等转成 \uXXXX
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true
    };
    /// <summary>
    /// Defaults give usable data when no file exists or loading fails; Processes and Remnants start
    /// empty.
    /// </summary>
    public static List<MaterialItem> Materials = CreateDefaultMaterials();
    public static List<ScrapItem> Scraps = CreateDefaultScraps();
    public static List<RateItem> Rates = CreateDefaultRates();
    public static List<ProcessParamModel> Processes = new();
    public static List<RemnantItem> Remnants = new();
    public static List<BendingMaterial> BendingMaterials = CreateDefaultBendingMaterials();
    /// <summary><see cref="ObservableCollection{T}"/> 保证 Add/Remove 即时刷新绑定。</summary>
    public static ObservableCollection<ExtraFeeItem> ExtraFees = CreateDefaultExtraFees();

    /// <summary>
    /// Each factory builds new objects on every call, so refilled defaults never share instances
    /// with earlier lists.
    /// </summary>
    private static List<MaterialItem> CreateDefaultMaterials() => new()
    {
        new MaterialItem { Name = "普通碳钢板", Density = 7.85, UnitPrice = 6.0 },
        new MaterialItem { Name = "304不锈钢", Density = 7.93, UnitPrice = 14.5 }
    };

    private static List<ScrapItem> CreateDefaultScraps() => new()
    {
        new ScrapItem { Name = "碳钢/铁板 废料", UnitPrice = 2.2 },
        new ScrapItem { Name = "不锈钢 废料", UnitPrice = 4.5 }
    };

    private static List<RateItem> CreateDefaultRates() => new()
    {
        new RateItem { Name = "普通碳钢板 (薄板标准)", Rate = 2.0 },
        new RateItem { Name = "304不锈钢 (薄板标准)", Rate = 3.5 }
    };

    private static ObservableCollection<ExtraFeeItem> CreateDefaultExtraFees() => new()
    {
        new ExtraFeeItem { FeeName = "单笔订单起步费", UnitAmount = 150, FeeType = "按单笔订单" },
        new ExtraFeeItem { FeeName = "机台折旧与场地均摊", UnitAmount = 30, FeeType = "按单笔订单" },
        new ExtraFeeItem { FeeName = "零件加工附加费", UnitAmount = 2, FeeType = "按零件件数" }
    };

    private static List<BendingMaterial> CreateDefaultBendingMaterials() => new()
    {
        new BendingMaterial { Name = "普通碳钢板", KFactor = 1.0, IsSystemDefault = true },
        new BendingMaterial { Name = "不锈钢", KFactor = 1.5, IsSystemDefault = true },
        new BendingMaterial { Name = "铝合金", KFactor = 0.5, IsSystemDefault = true },
    };

    /// <summary>折弯材料列表为空时补上默认材料；只在列表为空时才补充，
    /// 绝不覆盖用户自己保存的数据。</summary>
    public static void EnsureDefaultBendingMaterials()
    {
        if (BendingMaterials.Count > 0) return;
        foreach (var m in CreateDefaultBendingMaterials())
            BendingMaterials.Add(m);
    }

    /// <summary>去掉「名称 (规格)」里最后一对「(…)」。</summary>
    public static string CleanDisplayName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        string t = name.Trim();
        // Only the last '(' counts, and only when the name ends in ')' and the bracket isn't at
        // position 0: "普通碳钢板 (薄板标准)" gives "普通碳钢板", "A (x) (y)" gives "A (x)", and "(x)" stays
        // unchanged.
        int open = t.LastIndexOf('(');
        if (open > 0 && t.EndsWith(")", StringComparison.Ordinal))
            t = t.Substring(0, open).Trim();
        return t;
    }

    /// <summary>切割工艺里出现过的材质名（去掉规格括号、去重）。</summary>
    public static List<string> GetDistinctProcessMaterials()
        => GetDistinctNames(Processes.Select(p => p.Material));

    public static List<string> GetDistinctMaterialNames()
        => GetDistinctNames(Materials.Select(m => m.Name));

    public static List<string> GetDistinctScrapNames()
        => GetDistinctNames(Scraps.Select(s => s.Name));

    public static List<string> GetDistinctRateNames()
        => GetDistinctNames(Rates.Select(r => r.Name));

    /// <summary>
    /// Names that clean to empty, including null or blank ones, are dropped, and duplicates are
    /// removed by exact ordinal comparison after cleaning.
    /// </summary>
    public static List<string> GetDistinctNames(IEnumerable<string> names)
        => names
            .Select(CleanDisplayName)
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToList();

    public static MaterialItem? FindMaterialByDisplayName(string displayName)
    {
        if (string.IsNullOrEmpty(displayName)) return null;
        // Cleaned names are tried before raw stored names, so when several items clean to the same
        // name, the first in list order wins.
        return Materials.FirstOrDefault(m => CleanDisplayName(m.Name) == displayName)
               ?? Materials.FirstOrDefault(m => m.Name == displayName);
    }

    public static ScrapItem? FindScrapByDisplayName(string displayName)
    {
        if (string.IsNullOrEmpty(displayName)) return null;
        return Scraps.FirstOrDefault(s => CleanDisplayName(s.Name) == displayName)
               ?? Scraps.FirstOrDefault(s => s.Name == displayName);
    }

    public static RateItem? FindRateByDisplayName(string displayName)
    {
        if (string.IsNullOrEmpty(displayName)) return null;
        // With the default data, "304不锈钢" finds the rate stored as "304不锈钢 (薄板标准)" through the
        // cleaned-name pass.
        return Rates.FirstOrDefault(r => CleanDisplayName(r.Name) == displayName)
               ?? Rates.FirstOrDefault(r => r.Name == displayName);
    }

    /// <summary>按材质 + 厚度匹配切割工艺。厚度存为文本，先按文本精确匹配，再按数值取最接近的。</summary>
    public static ProcessParamModel? FindProcessByDisplayName(string displayName, string? thicknessText)
    {
        if (string.IsNullOrEmpty(displayName)) return null;
        var candidates = Processes
            .Where(p => CleanDisplayName(p.Material) == displayName || p.Material == displayName)
            .ToList();
        if (candidates.Count == 0) return null;
        // A single material match is returned without looking at thickness at all.
        if (candidates.Count == 1) return candidates[0];

        if (!string.IsNullOrWhiteSpace(thicknessText))
        {
            // Thickness is compared as trimmed text first, so "2.0" and "2" don't match here but
            // can still meet in the numeric pass.
            var exact = candidates.FirstOrDefault(p =>
                string.Equals(p.Thickness?.Trim(), thicknessText.Trim(), StringComparison.Ordinal));
            if (exact != null) return exact;

            if (double.TryParse(thicknessText, out var targetThk))
            {
                // Candidates whose thickness doesn't parse are skipped. For example, stored "1",
                // "2", "3" with target "2.4" give distances 1.4, 0.4 and 0.6, so "2" is picked.
                // OrderBy is stable, so on a tie the earlier candidate wins.
                var nearest = candidates
                    .Select(p => (Item: p, Ok: double.TryParse(p.Thickness, out var thk), Thk: thk))
                    .Where(x => x.Ok)
                    .OrderBy(x => Math.Abs(x.Thk - targetThk))
                    .Select(x => x.Item)
                    .FirstOrDefault();
                if (nearest != null) return nearest;
            }
        }

        // Also reached when the thickness is blank, the target doesn't parse, or no candidate's
        // thickness parses.
        return candidates[0]; // 回退到首条同材质记录
    }

    public static bool LoadFromDisk()
    {
        // Runs before the existence check; a missing file returns false and leaves the current
        // lists as they are.
        AppPaths.MigrateLegacyFile(AppPaths.ProcessDataFileName);
        if (!File.Exists(ProcessDataPath))
            return false;

        try
        {
            string json = File.ReadAllText(ProcessDataPath, Encoding.UTF8);
            // A top-level JSON array is read as a bare process list, and the other lists keep
            // their current contents.
            if (json.TrimStart().StartsWith("["))
            {
                var processes = JsonSerializer.Deserialize<List<ProcessParamModel>>(json, JsonOptions);
                ReplaceList(Processes, processes);
                return true;
            }

            // Deserialising finishes before any list is touched, so a parse error lands in the
            // catch with the in-memory data unchanged.
            var persist = JsonSerializer.Deserialize<AppPersistData>(json, JsonOptions);
            if (persist == null)
                return false;

            // A list absent from the file deserialises as null and is skipped, keeping its current
            // contents; an empty list in the file empties it.
            if (persist.Processes != null)
                ReplaceList(Processes, persist.Processes);
            if (persist.Materials != null)
                ReplaceList(Materials, persist.Materials);
            if (persist.Scraps != null)
                ReplaceList(Scraps, persist.Scraps);
            if (persist.Rates != null)
                ReplaceList(Rates, persist.Rates);
            if (persist.ExtraFees != null)
                ReplaceList(ExtraFees, persist.ExtraFees);
            if (persist.Remnants != null)
                ReplaceList(Remnants, persist.Remnants);
            if (persist.BendingMaterials != null)
                ReplaceList(BendingMaterials, persist.BendingMaterials);
            // Refills the bending materials if the file stored an empty list.
            EnsureDefaultBendingMaterials();

            return true;
        }
        catch
        {
            return false;
        }
    }

    public static void SaveToDisk()
    {
        // The live lists are handed over directly, and ExtraFees is copied into a List because
        // AppPersistData declares List properties.
        var data = new AppPersistData
        {
            Processes    = Processes,
            Materials    = Materials,
            Scraps       = Scraps,
            Rates        = Rates,
            ExtraFees    = ExtraFees.ToList(),
            Remnants     = Remnants,
            BendingMaterials = BendingMaterials
        };

        // Serialised with the same options LoadFromDisk reads with; the file write itself is left
        // to AppPaths.WriteAtomic.
        var json = JsonSerializer.Serialize(data, JsonOptions);
        AppPaths.WriteAtomic(ProcessDataPath, json);
    }

    /// <summary>清空目标列表再添加，保留原实例，绑定不会断开。</summary>
    private static void ReplaceList<T>(IList<T> target, IEnumerable<T>? source)
    {
        target.Clear();
        // A null source leaves the target empty, not unchanged.
        if (source == null)
            return;
        foreach (var x in source)
            target.Add(x);
    }
}

/// <summary>
/// Defines the shape of the saved data. The properties are nullable, so keys missing from a file
/// stay null and LoadFromDisk leaves those lists alone.
/// </summary>
public class AppPersistData
{
    public List<ProcessParamModel>? Processes { get; set; }
    public List<MaterialItem>? Materials { get; set; }
    public List<ScrapItem>? Scraps { get; set; }
    public List<RateItem>? Rates { get; set; }
    public List<ExtraFeeItem>? ExtraFees { get; set; }
    public List<RemnantItem>? Remnants { get; set; }
    public List<BendingMaterial>? BendingMaterials { get; set; }
}
