/*
 * Holds the computed result of one sheet-nesting laser quote: the chosen material, scrap, rate and
 * board inputs, the board usage and area figures, each cost component, a final price, and per-part
 * rows in PartBreakdowns. Callers fill all values; AverageUnitPrice is the only figure derived
 * here.
 */
using System;
using System.Collections.Generic;

namespace LaserQuotingApp
{
    /// <summary>
    /// 板材激光排版报价结果
    /// </summary>
    public class QuoteResult
    {
        /// <summary>
        /// String fields default to empty rather than null.
        /// </summary>
        public string MaterialName { get; set; } = string.Empty;
        public double Density { get; set; }
        public double Thickness { get; set; }
        public string ScrapName { get; set; } = string.Empty;

        public string RateName { get; set; } = string.Empty;

        public double BoardLength { get; set; }
        public double BoardWidth { get; set; }
        public int TargetSets { get; set; }
        public int Sheets { get; set; }

        public int TotalParts { get; set; }

        public double Utilization { get; set; }
        public double OuterUtilization { get; set; }
        public double SingleBoardAreaM2 { get; set; }
        public double TotalBoardAreaM2 { get; set; }
        public double BoardWeightKg { get; set; }

        public double MaterialUnitPrice { get; set; }
        public double MaterialCost { get; set; }

        public double ScrapWeightKg { get; set; }
        public double ScrapUnitPrice { get; set; }
        public double ScrapDeduction { get; set; }

        public double CutLengthMeters { get; set; }
        public double CutRate { get; set; }
        public double CuttingCost { get; set; }

        public double PierceCost { get; set; }
        public double ExtraFeeCost { get; set; }

        public double FinalPrice { get; set; }

        /// <summary>
        /// 平均单价：(材料费 + 穿孔费 + 切割费) / 零件总数 TotalParts
        /// </summary>
        public double AverageUnitPrice
        {
            get
            {
                // If TotalParts is zero or negative, this returns 0 instead of dividing.
                // ScrapDeduction and ExtraFeeCost are left out of the sum, so the result can
                // differ from FinalPrice divided by TotalParts. Example: material 300, pierce 20
                // and cutting 80 over 40 parts gives 400 / 40 = 10.
                return TotalParts <= 0 ? 0 : (MaterialCost + PierceCost + CuttingCost) / TotalParts;
            }
        }

        /// <summary>
        /// Set to the local time when the object is constructed, unless a value is assigned.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.Now;

        /// <summary>
        /// Starts as an empty list, so rows can be added without a null check.
        /// </summary>
        public List<PartCostBreakdown> PartBreakdowns { get; set; } = new();
    }

    /// <summary>
    /// 单零件成本明细
    /// </summary>
    public class PartCostBreakdown
    {
        public string PartName { get; set; } = string.Empty;

        /// <summary>本零件占用的板材数</summary>
        public int SheetsUsed { get; set; }

        public int Quantity { get; set; }

        /// <summary>
        /// 本零件实际排入板材的件数。
        /// </summary>
        public int PlacedQuantity { get; set; }

        public double NetWeightKg { get; set; }
        public double Thickness { get; set; }
        public double MaterialCost { get; set; }
        public double PierceCost { get; set; }
        public double CuttingCost { get; set; }
        public double ScrapValue { get; set; }
        public double TotalPrice { get; set; }
        public double UnitPrice { get; set; }
        /// <summary>
        /// Nullable, unlike the other figures, so a row can carry no hourly profit value.
        /// </summary>
        public double? ProfitPerHour { get; set; }
        public double ProfitTotal { get; set; }
        public double ProcessingSeconds { get; set; }

        public double WholeBoardAmortizedUnitPrice { get; set; }
    }
}
