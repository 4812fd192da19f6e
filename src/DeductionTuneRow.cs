/*
 * Holds one angle's factory deduction and the text typed for it in the calibration grid. Every
 * check reparses InputText with the invariant culture, so results always follow the current text.
 */
using System;
using System.Globalization;

namespace LaserQuotingApp
{
    /// <summary>
    /// 下模标定控制台的一行：某角度的出厂值与本机录入值。
    /// </summary>
    public class DeductionTuneRow
    {
        /// <summary>录入值偏离出厂值超过该比例时要求二次确认。</summary>
        private const double Tolerance = 0.30;

        public string AngleKey { get; }
        public string AngleLabel => AngleKey + "°";
        /// <summary>该角度当前是否有本机标定。</summary>
        public bool IsOverridden { get; }
        public double FactoryValue { get; }
        public string FactoryText => FactoryValue.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>录入框文本，初值为生效值。</summary>
        public string InputText { get; set; }

        public DeductionTuneRow(string angleKey, double factoryValue, double effectiveValue, bool isTuned)
        {
            AngleKey = angleKey;
            FactoryValue = factoryValue;
            IsOverridden = isTuned;
            InputText = effectiveValue.ToString("0.00", CultureInfo.InvariantCulture);
        }

        /// <summary>按不变区域性解析的录入值，解析不了为 0。</summary>
        public double ParsedValue => double.TryParse(InputText, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : 0;

        /// <summary>
        /// Zero also stands for unparsable text, so "abc", "0", "-1", "NaN" and infinities all fail
        /// here, and the two checks below then return false.
        /// </summary>
        public bool IsValid => double.IsFinite(ParsedValue) && ParsedValue > 0;

        /// <summary>
        /// The limit is relative to the factory value: with factory 2.00 the allowed gap is 0.60,
        /// so 2.50 passes while 2.70 and 1.30 are flagged.
        /// </summary>
        public bool IsOutOfTolerance => IsValid && Math.Abs(ParsedValue - FactoryValue) > FactoryValue * Tolerance;

        /// <summary>按两位小数比较，与出厂值相同的格子不存覆写。</summary>
        public bool DiffersFromFactory => IsValid && Math.Round(ParsedValue, 2) != Math.Round(FactoryValue, 2);
    }
}
