/*
 * Holds a fixed factory table of bend deductions keyed by plate thickness, V groove and bend
 * angle, and serves an effective copy of it with stored overrides layered on top. GetGrooves
 * clones the factory grooves for one thickness, lets BendOverrideStore.ApplyTo write override
 * values and tuned flags into the clones, and caches that list until Invalidate clears the cache
 * and raises LibraryChanged. VGrooveView turns one groove and one angle into display strings.
 * Other helpers pick a recommended die width from thickness times a tier factor and compute
 * forming force. Thickness, angle and die names are string keys made by fixed formatters, so a
 * lookup matches only when callers format through those same methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace LaserQuotingApp
{
    /// <summary>
    /// 钣金 V 槽折弯扣除库。
    /// 职责：铁板厚度 + V 槽规格 + 折弯角度 → 扣除值 Δ（单位 mm）。
    /// 纯模型，不含 UI；出厂标称值为真值源，覆写在其上叠加。
    /// </summary>
    public class VGroove
    {
        /// <summary>V 槽名称，依开口宽自动派生（如 V10）。</summary>
        public string VName { get; set; } = string.Empty;
        /// <summary>V 槽开口宽（mm）。</summary>
        public double VWidth { get; set; }
        /// <summary>R 角。</summary>
        public double Ri { get; set; }
        /// <summary>F 参数。</summary>
        public double F { get; set; }
        /// <summary>B 参数（最小直边）。</summary>
        public double B { get; set; }
        /// <summary>折弯角度 → Δ（扣除值，mm）。键为角度数字字符串，如 "120"。</summary>
        public Dictionary<string, double> Deductions { get; } = new();

        /// <summary>
        /// 已完成在线微调的角度键集合。
        /// </summary>
        [JsonIgnore]
        public HashSet<string> TunedAngles { get; } = new();

        /// <summary>
        /// Returns null rather than throwing when the key is null or the groove has no entry for
        /// that angle.
        /// </summary>
        public double? GetDeduction(string angleKey)
        {
            return angleKey != null && Deductions.TryGetValue(angleKey, out double v) ? v : null;
        }

        /// <summary>该角度是否经在线微调。</summary>
        public bool IsAngleTuned(string angleKey)
        {
            return angleKey != null && TunedAngles.Contains(angleKey);
        }

        /// <summary>
        /// Copies the scalar fields and every deduction entry into a new dictionary, so writing
        /// overrides into the copy leaves the factory groove unchanged. TunedAngles is not copied,
        /// so a clone starts with no tuned flags and only ApplyTo sets them.
        /// </summary>
        public VGroove Clone()
        {
            var copy = new VGroove
            {
                VName = VName,
                VWidth = VWidth,
                Ri = Ri,
                F = F,
                B = B
            };
            foreach (var kv in Deductions)
            {
                copy.Deductions[kv.Key] = kv.Value;
            }
            return copy;
        }
    }

    /// <summary>
    /// 单个 V 槽规格的展示视图——折弯扣除预览表格的行数据。
    /// 把格式化与推荐/微调状态收口在模型层一处，界面只做数据绑定。
    /// </summary>
    public class VGrooveView
    {
        public string VName { get; }
        public string RiText { get; }
        public string ForceText { get; }
        public string FlangeText { get; }
        public string DeltaText { get; }
        public bool IsRecommended { get; }
        /// <summary>该单元格是否经在线微调。</summary>
        public bool IsDeltaTuned { get; }

        /// <summary>
        /// Uses invariant culture so the decimal point never turns into a comma. F drops a trailing
        /// zero: 13.0 shows as "13" and 10.4 as "10.4". Ri and B always show one decimal, and Δ
        /// shows two. An angle with no entry shows a dash.
        /// </summary>
        public VGrooveView(VGroove groove, string angleKey, bool isRecommended)
        {
            VName = groove.VName;
            RiText = groove.Ri.ToString("0.0", CultureInfo.InvariantCulture);
            ForceText = groove.F.ToString("0.#", CultureInfo.InvariantCulture);
            FlangeText = groove.B.ToString("0.0", CultureInfo.InvariantCulture);
            IsRecommended = isRecommended;
            IsDeltaTuned = groove.IsAngleTuned(angleKey);
            double? delta = groove.GetDeduction(angleKey);
            DeltaText = delta.HasValue ? delta.Value.ToString("0.00", CultureInfo.InvariantCulture) : "—";
        }
    }

    /// <summary>
    /// Every groove list it hands out comes from the cached effective table. The factory table is
    /// only read, cloned, or used for validation.
    /// </summary>
    public static class BendDeductionLibrary
    {
        /// <summary>折弯库变更（覆写变更）时触发。</summary>
        public static event Action? LibraryChanged;

        /// <summary>两个厚度档边界：t ≤ 3 取 6 倍系数；3 &lt; t ≤ 8 取 8 倍；t &gt; 8 取 10 倍。</summary>
        public const double ThinPlateLimit = 3.0;
        /// <summary>
        /// Both limits are inclusive upper bounds. A thickness of 3.0 still uses factor 6, while
        /// 3.01 moves to factor 8.
        /// </summary>
        public const double MediumPlateLimit = 8.0;

        /// <summary>
        /// 折弯注力系数 k（FORCE = k·T²/d）。
        /// </summary>
        public const double ForceCoefficient = 65.0;

        /// <summary>
        /// 本库可折角度键（从 165 到 0，间隔 15），构建与枚举的单一来源。
        /// </summary>
        public static IReadOnlyList<string> AngleSequence => AngleKeys;

        // 角度键集合（构建表格用的数字键），与扣除值数组按位置一一对应。
        private static readonly string[] AngleKeys =
        {
            "165", "150", "135", "120", "105", "90", "75", "60", "45", "30", "15", "0"
        };

        /// <summary>出厂表的铁板厚度档（顺序与出厂表一致）。</summary>
        public static readonly string[] ThicknessKeys =
        {
            "0.8", "1.0", "1.2", "1.5", "2.0", "2.5", "3.0", "4.0", "5.0"
        };

        /// <summary>V 槽标准开口宽（4–160 mm）。</summary>
        public static readonly double[] StandardDieWidths = { 4, 5, 6, 8, 10, 12, 16, 20, 25, 30, 35, 40, 50, 63, 80, 100, 125, 160 };

        /// <summary>出厂标称扣除表：铁板厚度(如"1.0") → V 槽 → 角度 → Δ。不可编辑。</summary>
        private static readonly Dictionary<string, List<VGroove>> FactoryTable = BuildTable();

        /// <summary>生效表（出厂表 + 覆写）缓存，按厚度键懒构建；覆写变更时由 Invalidate 清空。</summary>
        private static readonly Dictionary<string, List<VGroove>> EffectiveCache = new();

        /// <summary>
        /// Rounds to one decimal to match the factory keys. For example, 1 becomes "1.0" and 1.04
        /// also becomes "1.0". A thickness whose rounded key is not in ThicknessKeys finds no
        /// grooves.
        /// </summary>
        public static string ThicknessKey(double thickness)
        {
            return thickness.ToString("0.0", CultureInfo.InvariantCulture);
        }

        /// <summary>角度取整后的数字键，与 AngleKeys 同一格式。</summary>
        public static string AngleKey(double angle)
        {
            // Rounds to a whole number, so 89.6 becomes "90". Only multiples of 15 from 0 to 165
            // exist in the table.
            return angle.ToString("0", CultureInfo.InvariantCulture);
        }

        public static string DieName(double width)
        {
            // Keeps up to two decimals and drops trailing zeros, so 10 gives "V10" and 12.5 gives
            // "V12.5". Groove names and override Die values are compared ordinally against this
            // form.
            return "V" + width.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 取指定厚度的<b>生效</b> V 槽列表（出厂标称 + 用户覆写）。
        /// 未知厚度返回空列表。
        /// 返回的是缓存实例本身；改库必须走覆写入口。
        /// </summary>
        public static List<VGroove> GetGrooves(double thickness)
        {
            string key = ThicknessKey(thickness);
            // A cache hit returns the same list instance each time, so any change a caller makes
            // to it persists until the next Invalidate.
            if (EffectiveCache.TryGetValue(key, out var cached)) return cached;
            // An unknown thickness gets a fresh empty list that is not cached.
            if (!FactoryTable.TryGetValue(key, out var factory)) return new List<VGroove>();
            // Clones so that applying overrides never alters FactoryTable.
            var effective = factory.Select(g => g.Clone()).ToList();
            // The first call here loads the override file through BendOverrideStore's lazy list.
            BendOverrideStore.ApplyTo(key, effective);
            EffectiveCache[key] = effective;
            return effective;
        }

        /// <summary>取出厂标称 V 槽的克隆（只读基准，不受覆写影响）。</summary>
        public static VGroove? GetFactoryGroove(double thickness, string dieName)
        {
            // Returns null for an unknown thickness or a die name with no ordinal match. A match
            // comes back as a clone, so the caller cannot change the factory data.
            return FactoryTable.TryGetValue(ThicknessKey(thickness), out var list)
                ? list.FirstOrDefault(g => string.Equals(g.VName, dieName, StringComparison.Ordinal))?.Clone()
                : null;
        }

        /// <summary>覆写变更：清空生效缓存并通知订阅方。</summary>
        internal static void Invalidate()
        {
            // The cache is cleared before notifying, so a subscriber that calls GetGrooves inside
            // the handler rebuilds from the current overrides.
            EffectiveCache.Clear();
            LibraryChanged?.Invoke();
        }

        /// <summary>覆写存储用：校验出厂表中厚度/V 槽/角度键是否存在。</summary>
        internal static bool FactoryCellExists(string thicknessKey, string dieName, string angleKey)
        {
            // True only when the thickness, the die name and the angle key all exist in the
            // factory table. Override values are never consulted here.
            return FactoryTable.TryGetValue(thicknessKey, out var list)
                && list.FirstOrDefault(g => string.Equals(g.VName, dieName, StringComparison.Ordinal)) is { } groove
                && groove.Deductions.ContainsKey(angleKey);
        }

        /// <summary>
        /// 垂直折弯注力：FORCE = k·T²/d
        /// （k=65，T=铁板厚度 mm，d=下模 V 槽开口宽 mm）。开口宽非正时返回 0。
        /// </summary>
        public static double ForcePerMeter(double thickness, double dieWidth)
        {
            // Written as a negated comparison so that NaN is also rejected along with zero and
            // negatives. Example: 2 mm on V16 gives 65·4/16 = 16.25, which matches the table's F
            // of 16.2 for that row to one decimal.
            if (!(dieWidth > 0)) return 0;
            return ForceCoefficient * thickness * thickness / dieWidth;
        }

        /// <summary>
        /// 推荐系数（推荐开口宽 ÷ 板厚）：t ≤ 3 为 6，t ≤ 8 为 8，否则为 10。
        /// </summary>
        public static double DieWidthFactor(double thickness)
        {
            // Example: 2.0 gives 6, 5.0 gives 8, and 10.0 gives 10.
            if (thickness <= ThinPlateLimit) return 6.0;
            if (thickness <= MediumPlateLimit) return 8.0;
            return 10.0;
        }

        /// <summary>推荐系数对应的档位说明。</summary>
        public static string DieWidthTier(double thickness)
        {
            if (thickness <= ThinPlateLimit) return "6T 精密档";
            if (thickness <= MediumPlateLimit) return "8T 中厚板档";
            return "10T 厚板档";
        }

        /// <summary>
        /// 推荐槽：开口宽最接近 板厚 × 推荐系数 的规格；距离相同时取开口宽较大者。
        /// </summary>
        public static VGroove? FindRecommended(List<VGroove> grooves, double thickness)
        {
            if (grooves == null || grooves.Count == 0) return null;
            // Example: at 2.0 mm the target is 2.0·6 = 12, so V12 wins among V10–V25. At 1.5 mm
            // the target is 9, and V8 and V10 are both 1 away, so the descending tiebreak picks
            // V10.
            double target = thickness * DieWidthFactor(thickness);
            return grooves
                .OrderBy(g => Math.Abs(g.VWidth - target))
                .ThenByDescending(g => g.VWidth)
                .First();
        }

        /// <summary>
        /// 取板厚对应的推荐 V 槽（FindRecommended + GetGrooves 的组合入口）。
        /// </summary>
        public static VGroove? RecommendGroove(double thickness)
        {
            // Chooses from the effective list, so a die that exists only in the factory table is
            // still a candidate; overrides change deductions, not widths.
            return FindRecommended(GetGrooves(thickness), thickness);
        }

        /// <summary>理论开口宽吸附最近标准档；距离相同时取较大者。</summary>
        public static double SnapToStandardWidth(double target)
        {
            // Example: 4 mm gives 4·8 = 32, which snaps to 30 (distance 2 beats 35 at distance 3).
            // A target of 18 is 2 away from both 16 and 20, so it snaps to 20.
            return StandardDieWidths
                .OrderBy(w => Math.Abs(w - target))
                .ThenByDescending(w => w)
                .First();
        }

        /// <summary>
        /// 开口宽推荐值。
        /// <para>有推荐 V 槽时直接返回其开口宽；
        /// 否则取 <c>板厚 × 推荐系数</c> 后吸附到最近的标准开口宽。</para>
        /// </summary>
        public static double RecommendDieWidth(double thickness)
        {
            // Non-positive thickness returns 0 without touching the table.
            if (thickness <= 0) return 0;
            var rec = RecommendGroove(thickness);
            // A thickness with no table entry, such as 6 mm (key "6.0"), yields an empty list and
            // no groove. It then falls back to 6·8 = 48, which snaps to 50.
            return rec == null ? SnapToStandardWidth(thickness * DieWidthFactor(thickness)) : rec.VWidth;
        }

        /// <summary>
        /// Each Groove call passes width, Ri, F and B, followed by twelve deductions in AngleKeys
        /// order from 165 down to 0. The dictionary uses ordinal keys, matching the exact strings
        /// that ThicknessKey produces.
        /// </summary>
        private static Dictionary<string, List<VGroove>> BuildTable()
        {
            var t = new Dictionary<string, List<VGroove>>(StringComparer.Ordinal);

            // Each thickness lists five grooves in ascending width. FindRecommended does not
            // depend on that order because it sorts on its own.
            t["0.8"] = new List<VGroove>
            {
                Groove(4, 0.7, 10.4, 2.8,
                    0.12, 0.24, 0.40, 0.62, 0.92, 1.35, 1.75, 2.22, 2.83, 3.71, 4.99, 1.32),
                Groove(5, 0.8, 8.3, 3.5,
                    0.13, 0.25, 0.42, 0.64, 0.95, 1.39, 1.81, 2.29, 2.92, 3.82, 5.14, 1.32),
                Groove(6, 1.0, 6.9, 4.2,
                    0.13, 0.27, 0.44, 0.68, 1.00, 1.48, 1.92, 2.44, 3.10, 4.06, 5.46, 1.32),
                Groove(8, 1.3, 5.2, 5.5,
                    0.14, 0.29, 0.48, 0.74, 1.09, 1.61, 2.09, 2.65, 3.37, 4.41, 5.94, 1.32),
                Groove(10, 1.7, 4.2, 7.0,
                    0.16, 0.32, 0.53, 0.82, 1.21, 1.78, 2.31, 2.93, 3.73, 4.89, 6.57, 1.32),
            };

            t["1.0"] = new List<VGroove>
            {
                Groove(5, 0.8, 13.0, 3.5,
                    0.15, 0.30, 0.50, 0.76, 1.12, 1.65, 2.15, 2.73, 3.47, 4.54, 6.11, 1.65),
                Groove(6, 1.0, 10.8, 4.2,
                    0.16, 0.31, 0.52, 0.80, 1.18, 1.74, 2.26, 2.87, 3.65, 4.78, 6.43, 1.65),
                Groove(8, 1.3, 8.1, 5.5,
                    0.17, 0.34, 0.56, 0.86, 1.27, 1.87, 2.43, 3.08, 3.92, 5.13, 6.91, 1.65),
                Groove(10, 1.7, 6.5, 7.0,
                    0.18, 0.37, 0.61, 0.94, 1.39, 2.04, 2.65, 3.36, 4.28, 5.61, 7.54, 1.65),
                Groove(12, 2.0, 5.4, 8.5,
                    0.20, 0.39, 0.65, 1.00, 1.47, 2.17, 2.82, 3.58, 4.55, 5.96, 8.02, 1.65),
            };

            t["1.2"] = new List<VGroove>
            {
                Groove(6, 1.0, 15.6, 4.2,
                    0.18, 0.36, 0.60, 0.92, 1.36, 2.00, 2.60, 3.30, 4.20, 5.50, 7.40, 1.98),
                Groove(8, 1.3, 11.7, 5.5,
                    0.19, 0.38, 0.64, 0.98, 1.45, 2.13, 2.77, 3.51, 4.47, 5.85, 7.88, 1.98),
                Groove(10, 1.7, 9.4, 7.0,
                    0.21, 0.41, 0.69, 1.06, 1.56, 2.30, 2.99, 3.80, 4.83, 6.33, 8.51, 1.98),
                Groove(12, 2.0, 7.8, 8.5,
                    0.22, 0.44, 0.73, 1.12, 1.65, 2.43, 3.16, 4.01, 5.10, 6.68, 8.99, 1.98),
                Groove(16, 2.7, 5.8, 11.0,
                    0.25, 0.49, 0.82, 1.26, 1.86, 2.73, 3.55, 4.50, 5.73, 7.51, 10.10, 1.98),
            };

            t["1.5"] = new List<VGroove>
            {
                Groove(8, 1.3, 18.3, 5.5,
                    0.23, 0.45, 0.76, 1.16, 1.71, 2.52, 3.28, 4.16, 5.29, 6.93, 9.33, 2.47),
                Groove(10, 1.7, 14.6, 7.0,
                    0.24, 0.48, 0.81, 1.24, 1.83, 2.69, 3.50, 4.44, 5.66, 7.41, 9.96, 2.47),
                Groove(12, 2.0, 12.2, 8.5,
                    0.25, 0.51, 0.85, 1.30, 1.92, 2.82, 3.67, 4.66, 5.93, 7.76, 10.44, 2.47),
                Groove(16, 2.7, 9.1, 11.0,
                    0.28, 0.56, 0.94, 1.44, 2.12, 3.12, 4.06, 5.15, 6.56, 8.59, 11.55, 2.47),
                Groove(20, 3.3, 7.3, 14.0,
                    0.30, 0.61, 1.01, 1.55, 2.30, 3.38, 4.39, 5.58, 7.10, 9.29, 12.50, 2.47),
            };

            t["2.0"] = new List<VGroove>
            {
                Groove(10, 1.7, 26.0, 7.0,
                    0.30, 0.60, 1.00, 1.54, 2.28, 3.35, 4.35, 5.52, 7.03, 9.21, 12.39, 3.30),
                Groove(12, 2.0, 21.7, 8.5,
                    0.31, 0.63, 1.04, 1.60, 2.36, 3.48, 4.52, 5.74, 7.30, 9.56, 12.86, 3.30),
                Groove(16, 2.7, 16.2, 11.0,
                    0.34, 0.68, 1.13, 1.74, 2.57, 3.78, 4.91, 6.23, 7.93, 10.39, 13.97, 3.30),
                Groove(20, 3.3, 13.0, 14.0,
                    0.36, 0.73, 1.21, 1.86, 2.74, 4.03, 5.24, 6.66, 8.47, 11.09, 14.93, 3.30),
                Groove(25, 4.2, 10.4, 17.5,
                    0.40, 0.80, 1.33, 2.03, 3.01, 4.42, 5.75, 7.29, 9.28, 12.16, 16.36, 3.30),
            };

            t["2.5"] = new List<VGroove>
            {
                Groove(12, 2.0, 33.9, 8.5,
                    0.37, 0.74, 1.24, 1.90, 2.81, 4.13, 5.37, 6.82, 8.67, 11.36, 15.28, 4.12),
                Groove(16, 2.7, 25.4, 11.0,
                    0.40, 0.80, 1.33, 2.04, 3.01, 4.43, 5.76, 7.31, 9.31, 12.19, 16.39, 4.12),
                Groove(20, 3.3, 20.3, 14.0,
                    0.42, 0.84, 1.41, 2.16, 3.19, 4.69, 6.10, 7.74, 9.85, 12.89, 17.35, 4.12),
                Groove(25, 4.2, 16.2, 17.5,
                    0.46, 0.91, 1.52, 2.33, 3.45, 5.07, 6.60, 8.37, 10.66, 13.96, 18.78, 4.12),
                Groove(30, 5.0, 13.5, 21.0,
                    0.49, 0.98, 1.63, 2.49, 3.68, 5.42, 7.04, 8.94, 11.38, 14.90, 20.05, 4.12),
            };

            t["3.0"] = new List<VGroove>
            {
                Groove(16, 2.7, 36.6, 11.0,
                    0.46, 0.92, 1.53, 2.34, 3.46, 5.09, 6.61, 8.39, 10.68, 13.98, 18.82, 4.95),
                Groove(20, 3.3, 29.2, 14.0,
                    0.48, 0.96, 1.60, 2.46, 3.63, 5.34, 6.95, 8.82, 11.22, 14.69, 19.77, 4.95),
                Groove(25, 4.2, 23.4, 17.5,
                    0.52, 1.03, 1.72, 2.64, 3.90, 5.73, 7.45, 9.45, 12.03, 15.76, 21.20, 4.95),
                Groove(30, 5.0, 19.5, 21.0,
                    0.55, 1.09, 1.82, 2.79, 4.13, 6.07, 7.89, 10.02, 12.75, 16.70, 22.47, 4.95),
                Groove(35, 5.8, 16.7, 24.5,
                    0.58, 1.15, 1.92, 2.95, 4.36, 6.42, 8.34, 10.59, 13.47, 17.64, 23.74, 4.95),
            };

            t["4.0"] = new List<VGroove>
            {
                Groove(20, 3.3, 52.0, 14.0,
                    0.60, 1.20, 2.00, 3.06, 4.52, 6.65, 8.65, 10.98, 13.97, 18.29, 24.61, 6.60),
                Groove(25, 4.2, 41.6, 17.5,
                    0.63, 1.27, 2.11, 3.24, 4.79, 7.04, 9.15, 11.61, 14.78, 19.35, 26.04, 6.60),
                Groove(30, 5.0, 34.7, 21.0,
                    0.66, 1.33, 2.21, 3.40, 5.02, 7.38, 9.60, 12.18, 15.50, 20.30, 27.31, 6.60),
                Groove(35, 5.8, 29.7, 24.5,
                    0.70, 1.39, 2.32, 3.55, 5.25, 7.72, 10.04, 12.75, 16.22, 21.24, 28.58, 6.60),
                Groove(40, 6.7, 26.0, 28.0,
                    0.73, 1.46, 2.43, 3.73, 5.52, 8.11, 10.54, 13.38, 17.03, 22.31, 30.01, 6.60),
            };

            t["5.0"] = new List<VGroove>
            {
                Groove(25, 4.2, 65.0, 17.5,
                    0.75, 1.50, 2.50, 3.84, 5.68, 8.35, 10.85, 13.77, 17.53, 22.95, 30.88, 8.25),
                Groove(30, 5.0, 54.2, 21.0,
                    0.78, 1.56, 2.61, 4.00, 5.91, 8.69, 11.30, 14.34, 18.25, 23.90, 32.15, 8.25),
                Groove(35, 5.8, 46.4, 24.5,
                    0.81, 1.63, 2.71, 4.16, 6.14, 9.03, 11.74, 14.91, 18.97, 24.84, 33.42, 8.25),
                Groove(40, 6.7, 40.6, 28.0,
                    0.85, 1.70, 2.83, 4.33, 6.41, 9.42, 12.25, 15.54, 19.78, 25.90, 34.85, 8.25),
                Groove(50, 8.3, 32.5, 35.0,
                    0.91, 1.82, 3.03, 4.65, 6.87, 10.11, 13.14, 16.68, 21.22, 27.79, 37.39, 8.25),
            };

            return t;
        }

        /// <summary>
        /// The name is derived through DieName, so table names and lookup names share one format.
        /// </summary>
        private static VGroove Groove(double width, double ri, double f, double b, params double[] deductions)
        {
            var g = new VGroove
            {
                VName = DieName(width),
                VWidth = width,
                Ri = ri,
                F = f,
                B = b
            };
            // Surplus values are ignored. If fewer than twelve are given, the trailing angles get
            // no entry, and GetDeduction then returns null for them.
            int count = Math.Min(AngleKeys.Length, deductions.Length);
            for (int i = 0; i < count; i++) g.Deductions[AngleKeys[i]] = deductions[i];
            return g;
        }
    }
}
