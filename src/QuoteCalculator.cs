/*
 * Turns a nesting result into money and time. Sheet weight, worked out from area, thickness and
 * density, gives the material cost; the weight not taken by placed parts gives the scrap credit;
 * cut length, pierces and fees are then added on. The order total charges whole sheets and is
 * split per part by each part's share of placed rectangle area. Each part also gets a processing
 * time from the process parameters and a profit rate, and BuildReport ranks the parts for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LaserQuotingApp.Models;

namespace LaserQuotingApp
{
    /// <summary>
    /// 报价计算：由排版结果与材料 / 废料 / 工艺 / 附加费算出整单与各零件的成本。
    /// 尺寸 mm，密度 g/cm³，材料与废料单价按 kg，切割费按米，穿孔费按次。
    /// </summary>
    public static class QuoteCalculator
    {
        /// <summary>按零件件数收取的附加费；其余类型每单收一次。</summary>
        public const string PerPartFeeType = "按零件件数";

        public static QuoteResult Calculate(
            NestingResult nesting,
            MaterialItem material,
            ScrapItem scrap,
            RateItem rate,
            ProcessParamModel? process,
            double thickness,
            double boardLength,
            double boardWidth,
            int targetSets,
            double otherHours,
            IEnumerable<ExtraFeeItem> extraFees)
        {
            // Mass per mm² of sheet. Thickness in mm times density in g/cm³ gives grams per 1000
            // mm², so dividing by 1e6 gives kg per mm². For example, 2 mm at 7.85 gives 1.57e-5,
            // and a 1250 × 2500 sheet of 3,125,000 mm² then weighs about 49.06 kg.
            double kgPerMm2 = thickness * material.Density / 1e6;
            double boardArea = boardLength * boardWidth;
            double sheetsArea = nesting.Sheets * boardArea;

            // Utilization divides placed net area by the whole area of all used sheets, and outer
            // utilization divides placed rectangle area by the same figure. With no sheets both
            // are 0 rather than a division by zero.
            var quote = new QuoteResult
            {
                MaterialName = material.Name,
                Density = material.Density,
                Thickness = thickness,
                ScrapName = scrap.Name,
                RateName = rate.Name,
                BoardLength = boardLength,
                BoardWidth = boardWidth,
                TargetSets = targetSets,
                Sheets = nesting.Sheets,
                TotalParts = nesting.TotalParts,
                SingleBoardAreaM2 = boardArea / 1e6,
                TotalBoardAreaM2 = boardArea / 1e6 * nesting.Sheets,
                Utilization = sheetsArea > 0 ? nesting.TotalNetArea / sheetsArea : 0,
                OuterUtilization = sheetsArea > 0 ? nesting.TotalRectArea / sheetsArea : 0,
                BoardWeightKg = sheetsArea * kgPerMm2,
                MaterialUnitPrice = material.UnitPrice,
                ScrapUnitPrice = scrap.UnitPrice,
                CutLengthMeters = nesting.TotalLength,
                CutRate = rate.Rate
            };
            // Material is charged for every used sheet in full, not just for the parts cut from
            // it.
            quote.MaterialCost = quote.BoardWeightKg * material.UnitPrice;
            // Scrap is the sheet weight left after the placed parts' net weight, clamped at 0, so
            // holes and offcuts count as scrap.
            quote.ScrapWeightKg = Math.Max(0, quote.BoardWeightKg - nesting.TotalNetArea * kgPerMm2);
            quote.ScrapDeduction = quote.ScrapWeightKg * scrap.UnitPrice;
            quote.CuttingCost = quote.CutLengthMeters * rate.Rate;
            // Fees of the per-part type are multiplied by the pieces placed, and every other fee
            // counts once. For example, a 0.5 per-part fee plus a flat fee of 20 with 200 placed
            // pieces adds 120.
            quote.ExtraFeeCost = extraFees.Sum(f => f.FeeType == PerPartFeeType ? f.UnitAmount * nesting.TotalParts : f.UnitAmount);

            // Missing process parameters, or text that does not parse, give 0. A zero speed skips
            // cutting time below, and zero pierce and move times add no pierce time. Cut metres
            // are divided by the speed and multiplied by 60 to give seconds, which fits a speed in
            // metres per minute.
            double speed = ParseProcessValue(process?.Speed);
            double secondsPerPierce = ParseProcessValue(process?.Pierce) + ParseProcessValue(process?.Move);
            // Material cost of one full sheet, used only for the whole-sheet amortized unit price.
            double oneBoardMaterialCost = boardArea * kgPerMm2 * material.UnitPrice;

            foreach (var (name, geo) in nesting.PartGeometries)
            {
                List<NestedRect> rects = PlacedRectsOf(nesting, name);
                int n = rects.Count;
                int sheetsUsed = rects.Select(r => r.SheetIndex).Distinct().Count();
                // A part's share of the material cost and of the scrap credit is its placed
                // rectangle area over all placed rectangle area. For example, 40 rectangles of 300
                // × 200 give 2,400,000 mm², which is 50% of a 4,800,000 mm² total.
                double share = nesting.TotalRectArea > 0 ? rects.Sum(r => r.Width * r.Height) / nesting.TotalRectArea : 0;
                int pierces = geo.Contours.Count;

                var part = new PartCostBreakdown
                {
                    PartName = name,
                    Quantity = geo.Quantity,
                    PlacedQuantity = n,
                    SheetsUsed = sheetsUsed,
                    Thickness = thickness,
                    NetWeightKg = geo.NetArea * kgPerMm2,
                    MaterialCost = quote.MaterialCost * share,
                    ScrapValue = quote.ScrapDeduction * share,
                    CuttingCost = n * geo.CutLengthMeters * rate.Rate,
                    PierceCost = n * pierces * rate.PierceFee
                };
                // A part's total leaves out extra fees, so the part totals do not add up to
                // FinalPrice.
                part.TotalPrice = part.MaterialCost + part.CuttingCost + part.PierceCost - part.ScrapValue;
                part.UnitPrice = n > 0 ? part.TotalPrice / n : 0;
                // Charges every sheet the part appears on in full, with no scrap credit, then adds
                // cutting and piercing. A sheet shared with other parts is counted in full for
                // each of them.
                part.WholeBoardAmortizedUnitPrice = n > 0 ? (sheetsUsed * oneBoardMaterialCost + part.CuttingCost + part.PierceCost) / n : 0;

                // 切割 + 穿孔时长（有工艺速度时），再按件数分摊其他工时。
                if (speed > 0)
                {
                    // For example, 0.8 m per piece at speed 10 with 3 pierces of 0.7 s each takes
                    // 0.8 / 10 × 60 = 4.8 s plus 2.1 s, so 6.9 s per piece, multiplied by n.
                    part.ProcessingSeconds = n * (geo.CutLengthMeters / speed * 60 + pierces * secondsPerPierce);
                }
                if (nesting.TotalParts > 0)
                {
                    // Other hours are spread by piece count, so 2 h with 50 of 200 pieces adds
                    // 1800 s to this part.
                    part.ProcessingSeconds += otherHours * 3600 * n / nesting.TotalParts;
                }
                // 材料按成本价过手、废料按回收价抵扣，毛利来自切割与穿孔。
                part.ProfitTotal = part.CuttingCost + part.PierceCost;
                // Null rather than 0 when the part has no time, so BuildReport ranks it last.
                part.ProfitPerHour = part.ProcessingSeconds > 0 ? part.ProfitTotal / (part.ProcessingSeconds / 3600) : null;

                // The order's pierce cost exists only as this running sum, so it must be complete
                // before FinalPrice is computed.
                quote.PierceCost += part.PierceCost;
                quote.PartBreakdowns.Add(part);
            }

            quote.FinalPrice = quote.MaterialCost + quote.CuttingCost + quote.PierceCost + quote.ExtraFeeCost - quote.ScrapDeduction;
            return quote;
        }

        /// <summary>报表行：按每小时毛利从高到低排名，没有毛利/时的排在最后。</summary>
        public static List<ReportUIItem> BuildReport(QuoteResult quote, NestingResult nesting)
        {
            const string Missing = "—";
            var culture = CultureInfo.InvariantCulture;
            double boardArea = quote.BoardLength * quote.BoardWidth;

            // Parts with a profit rate come first, highest rate first, followed by those without
            // one; Rank is the position after this sort.
            return quote.PartBreakdowns
                .OrderBy(b => b.ProfitPerHour.HasValue ? 0 : 1)
                .ThenByDescending(b => b.ProfitPerHour ?? 0)
                .Select((b, i) =>
                {
                    List<NestedRect> rects = PlacedRectsOf(nesting, b.PartName);
                    // Utilization here is measured only against the sheets this part appears on,
                    // so a shared sheet counts toward several parts.
                    double area = b.SheetsUsed * boardArea;
                    // A part missing from the geometries is reported with 0 net area.
                    double netArea = nesting.PartGeometries.TryGetValue(b.PartName, out var geo) ? geo.NetArea : 0;
                    int n = b.PlacedQuantity;
                    return new ReportUIItem
                    {
                        Rank = i + 1,
                        PartName = b.PartName,
                        Sheets = b.SheetsUsed,
                        OuterUtilization = area > 0 ? (rects.Sum(r => r.Width * r.Height) / area).ToString("0.0%", culture) : Missing,
                        NetUtilization = area > 0 ? (n * netArea / area).ToString("0.0%", culture) : Missing,
                        ProcessingTime = (b.ProcessingSeconds / 60).ToString("0.0", culture) + " min",
                        NestedParts = b.SheetsUsed > 0 ? ((double)n / b.SheetsUsed).ToString("0.#", culture) + " 件/板" : Missing,
                        ProfitPerHour = b.ProfitPerHour.HasValue ? "￥" + b.ProfitPerHour.Value.ToString("0.00", culture) + "/h" : Missing,
                        UnitPriceNetWeight = n > 0
                            ? "￥" + b.UnitPrice.ToString("0.00", culture) + " / " + b.NetWeightKg.ToString("0.000", culture) + " kg"
                            : Missing,
                        WholeBoardAmortizedUnitPrice = n > 0 ? "￥" + b.WholeBoardAmortizedUnitPrice.ToString("0.00", culture) : Missing
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Matches on name only, so manually placed and automatically placed rectangles of a part
        /// are both included.
        /// </summary>
        private static List<NestedRect> PlacedRectsOf(NestingResult nesting, string name)
            => nesting.PlacedRects.Where(r => r.PartName == name).ToList();

        /// <summary>工艺参数存为文本，按 GlobalDatabase 解析厚度的方式解析，读不出为 0。</summary>
        private static double ParseProcessValue(string? text)
            => double.TryParse(text, out double value) ? value : 0;
    }
}
