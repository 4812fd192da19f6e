/*
 * Keeps user-measured corrections to single deduction-table cells in one in-memory list, loaded
 * lazily from the JSON file at AppPaths.BendOverrides. BendDeductionLibrary.GetGrooves calls
 * ApplyTo each time it builds an effective list for a thickness. SetOverride, RemoveOverride and
 * ClearOverrides change only memory, and lists the library has already cached keep their old
 * values until Save writes the file and calls Invalidate. Import runs ParseForImport and then
 * ReplaceAll. Read failures produce an empty list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LaserQuotingApp
{
    /// <summary>
    /// 折弯扣除覆写条目：某厚度 × V 槽 × 角度的扣除表实测修正值。
    /// </summary>
    public class DeductionOverride
    {
        /// <summary>铁板厚度（如 "1.0"），对应 BendDeductionLibrary.ThicknessKey。</summary>
        public string Thickness { get; set; } = string.Empty;
        /// <summary>V 槽名称（如 "V10"），对应 BendDeductionLibrary.DieName。</summary>
        public string Die { get; set; } = string.Empty;
        /// <summary>角度键（如 "120"），对应 BendDeductionLibrary.AngleKey。</summary>
        public string Angle { get; set; } = string.Empty;
        public double Value { get; set; }
        public DateTime UpdatedAt { get; set; }
        public string Operator { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }

    /// <summary>
    /// 折弯扣除覆写的落库格式。
    /// </summary>
    public class BendOverrideFile
    {
        /// <summary>
        /// Defaults to 1 when the JSON omits the field, so such files pass the version check.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public DateTime UpdatedAt { get; set; }
        /// <summary>文件里缺少该列表时读取失败，导入校验据此拒收。</summary>
        [JsonRequired]
        public List<DeductionOverride> Deductions { get; set; } = new();
    }

    /// <summary>
    /// 折弯扣除覆写存储：AppPaths.BendOverrides 中的覆写首次使用时读入内存；
    /// 增删只改内存，Save 才落盘并让折弯库重建生效表。
    /// </summary>
    public static class BendOverrideStore
    {
        /// <summary>本程序能读写的最高文件版本。</summary>
        private const int SupportedSchemaVersion = 1;

        /// <summary>
        /// Stays null until first use. Reload and ReplaceAll reassign it directly.
        /// </summary>
        private static List<DeductionOverride>? _overrides;

        /// <summary>
        /// The first access reads the file. Whatever it returns, including an empty list after a
        /// failed read, is kept from then on.
        /// </summary>
        private static List<DeductionOverride> Overrides => _overrides ??= ReadStoreFile();

        /// <summary>内存中的覆写条数（含未保存的增删）。</summary>
        public static int OverrideCount => Overrides.Count;

        /// <summary>把该厚度的覆写叠加到 V 槽列表上，并标记为已微调。</summary>
        public static void ApplyTo(string thicknessKey, List<VGroove> grooves)
        {
            // Filters with plain string equality on the thickness key as written in the entry.
            foreach (DeductionOverride o in Overrides.Where(o => o.Thickness == thicknessKey))
            {
                VGroove? groove = grooves.FirstOrDefault(g => string.Equals(g.VName, o.Die, StringComparison.Ordinal));
                // An entry naming a die that is absent for this thickness is skipped silently.
                if (groove == null) continue;
                // The indexer adds the angle key if the groove lacks it, so an override can create
                // a cell the factory table does not have.
                groove.Deductions[o.Angle] = o.Value;
                groove.TunedAngles.Add(o.Angle);
            }
        }

        /// <summary>新增或替换一个格子的覆写（只改内存）。</summary>
        public static void SetOverride(string thicknessKey, string dieName, string angleKey, double value, string operatorName, string note)
        {
            // Removing first keeps at most one entry per thickness, die and angle, so calling this
            // again replaces the value instead of duplicating it.
            RemoveOverride(thicknessKey, dieName, angleKey);
            Overrides.Add(new DeductionOverride
            {
                Thickness = thicknessKey,
                Die = dieName,
                Angle = angleKey,
                Value = value,
                UpdatedAt = DateTime.Now,
                Operator = operatorName,
                Note = note
            });
        }

        public static void RemoveOverride(string thicknessKey, string dieName, string angleKey)
        {
            // Matches on exact string equality of all three keys. It does nothing when no entry
            // matches.
            Overrides.RemoveAll(o => o.Thickness == thicknessKey && o.Die == dieName && o.Angle == angleKey);
        }

        /// <summary>移除该厚度下某个下模的全部覆写，返回移除条数。</summary>
        public static int ClearOverrides(string thicknessKey, string dieName)
        {
            return Overrides.RemoveAll(o => o.Thickness == thicknessKey && o.Die == dieName);
        }

        /// <summary>落盘（旧文件备份为 .bak）并让折弯库重建生效表。</summary>
        public static bool Save(out string failure)
        {
            // Invalidate runs only after a successful write. On failure, the cached effective
            // lists stay as they were.
            if (!ExportTo(AppPaths.BendOverrides, out failure)) return false;
            BendDeductionLibrary.Invalidate();
            return true;
        }

        /// <summary>丢弃未保存的改动，重新读盘。</summary>
        public static void Reload()
        {
            _overrides = ReadStoreFile();
        }

        public static bool ExportTo(string path, out string failure)
        {
            try
            {
                // The live list is serialized as is, so unsaved in-memory edits are included in
                // the export.
                var file = new BendOverrideFile
                {
                    SchemaVersion = SupportedSchemaVersion,
                    UpdatedAt = DateTime.Now,
                    Deductions = Overrides
                };
                AppPaths.WriteAtomic(path, JsonSerializer.Serialize(file, GlobalDatabase.JsonOptions));
                failure = string.Empty;
                return true;
            }
            catch (Exception ex)
            {
                failure = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 导入前校验：读不了、不是本格式、版本过新、条目不完整或数值非正时返回 null 和原因。
        /// skippedCells 为出厂表里没有对应格子的条目数，这些条目照样保留。
        /// </summary>
        public static BendOverrideFile? ParseForImport(string path, out string failure, out int skippedCells)
        {
            skippedCells = 0;
            BendOverrideFile? file;
            try
            {
                // Because Deductions is marked JsonRequired, a file without that property throws
                // here and is reported as unreadable.
                file = JsonSerializer.Deserialize<BendOverrideFile>(File.ReadAllText(path), GlobalDatabase.JsonOptions);
            }
            catch (Exception ex)
            {
                failure = "无法读取为折弯标定文件：" + ex.Message;
                return null;
            }
            // Catches a JSON literal null as well as an explicit null list.
            if (file?.Deductions == null)
            {
                failure = "文件中没有标定列表（Deductions）。";
                return null;
            }
            // Older or equal versions are accepted; only newer ones are rejected.
            if (file.SchemaVersion > SupportedSchemaVersion)
            {
                failure = $"文件版本 {file.SchemaVersion} 高于本程序支持的版本 {SupportedSchemaVersion}，请先升级程序。";
                return null;
            }
            // Stops at the first bad entry and reports its 1-based position.
            for (int i = 0; i < file.Deductions.Count; i++)
            {
                DeductionOverride o = file.Deductions[i];
                if (string.IsNullOrWhiteSpace(o.Thickness) || string.IsNullOrWhiteSpace(o.Die) || string.IsNullOrWhiteSpace(o.Angle))
                {
                    failure = $"第 {i + 1} 项缺少板厚、下模或角度。";
                    return null;
                }
                // Rejects NaN, infinities, zero and negative values.
                if (!double.IsFinite(o.Value) || o.Value <= 0)
                {
                    failure = $"第 {i + 1} 项标定值 {o.Value} 不是大于 0 的数值。";
                    return null;
                }
                // Unmatched cells are only counted, not removed. ApplyTo later skips entries whose
                // die is missing and adds new angle keys for the others.
                if (!BendDeductionLibrary.FactoryCellExists(o.Thickness, o.Die, o.Angle)) skippedCells++;
            }
            failure = string.Empty;
            return file;
        }

        /// <summary>用导入文件整体替换本机覆写并落盘。</summary>
        public static bool ReplaceAll(BendOverrideFile file, out string failure)
        {
            // The new list holds the same entry objects as the file. Memory is replaced before
            // Save, so it keeps the imported entries even if the write fails.
            _overrides = new List<DeductionOverride>(file.Deductions);
            return Save(out failure);
        }

        /// <summary>读本机覆写文件：不存在、读不了或版本过新时没有覆写。</summary>
        private static List<DeductionOverride> ReadStoreFile()
        {
            AppPaths.MigrateLegacyFile(AppPaths.BendOverrideFileName);
            try
            {
                if (!File.Exists(AppPaths.BendOverrides)) return new List<DeductionOverride>();
                var file = JsonSerializer.Deserialize<BendOverrideFile>(File.ReadAllText(AppPaths.BendOverrides), GlobalDatabase.JsonOptions);
                // A newer schema version or a missing list yields no overrides instead of an
                // error.
                return file?.Deductions != null && file.SchemaVersion <= SupportedSchemaVersion
                    ? file.Deductions
                    : new List<DeductionOverride>();
            }
            catch
            {
                return new List<DeductionOverride>();
            }
        }
    }
}
