using System;
using System.Collections.Generic;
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
        /// <summary>
        /// The replacement deduction in mm for this thickness, die and angle.
        /// </summary>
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
        /// Files written by this version carry schema 1; a file that omits the field also reads as
        /// 1 because of the default.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;
        public DateTime UpdatedAt { get; set; }
        public List<DeductionOverride> Deductions { get; set; } = new();
    }
}
