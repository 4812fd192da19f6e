/*
 * Checks QuoteCalculator against figures worked out by hand. The first test builds parts from
 * generated DXF rectangles, packs them with SequentialGridPacker and compares the totals and one
 * part's breakdown. The others cover per-part fees, the scrap floor, a missing process, and report
 * ranking and formatting. The board preset and last-input files are deleted around every test, and
 * the last test round-trips both stores through disk.
 */
using Clipper2Lib;
using LaserQuotingApp.Models;

namespace LaserQuotingApp.Tests
{
    public class QuoteTests : IDisposable
    {
        private static readonly MaterialItem Steel = new() { Name = "普通碳钢板", Density = 7.85, UnitPrice = 6 };
        private static readonly ScrapItem Scrap = new() { Name = "碳钢/铁板 废料", UnitPrice = 2 };
        private static readonly RateItem Rate = new() { Name = "普通碳钢板 (薄板标准)", Rate = 2, PierceFee = 0.5 };
        private static readonly ProcessParamModel Process = new() { Material = "普通碳钢板", Thickness = "2", Speed = "10", Pierce = "1", Move = "0.5" };

        public QuoteTests() => TestFiles.Delete(AppPaths.BoardPresets, AppPaths.LastMatrixInput);

        public void Dispose() => TestFiles.Delete(AppPaths.BoardPresets, AppPaths.LastMatrixInput);

        /// <summary>与 RunNesting 一样由排版结果汇总出净面积、外包面积、切割长度与件数。</summary>
        private static NestingResult Nest(double boardLength, double boardWidth, params PartGeometry[] parts)
        {
            NestingResult result = SequentialGridPacker.Pack(parts, boardLength, boardWidth, 0, 0, null);
            // Counts only the copies actually placed, so parts that did not fit add nothing to net
            // area or cut length.
            int Placed(PartGeometry g) => result.PlacedRects.Count(r => r.PartName == g.Name);
            result.PartGeometries = parts.ToDictionary(g => g.Name!);
            result.TotalNetArea = parts.Sum(g => g.NetArea * Placed(g));
            // Outer area is the sum of placed rectangles, e.g. 4 × 100×50 + 2 × 200×100 = 60000
            // mm² in the first test.
            result.TotalRectArea = result.PlacedRects.Sum(r => r.Width * r.Height);
            result.TotalLength = parts.Sum(g => g.CutLengthMeters * Placed(g));
            result.TotalParts = result.PlacedRects.Count;
            return result;
        }

        private static PartGeometry FromDxf(string name, int quantity, double width, double height, double cutMeters, params string[] entities)
        {
            string path = TestFiles.WriteDxf(entities);
            try
            {
                PathsD contours = IntelligentNestingEngine.ConvertDxfToClipperPolygons(path);
                // The largest contour comes first and is taken as the outline, with the rest as
                // holes, so the frame's net area is 20000 − 400.
                double[] areas = contours.Select(c => Math.Abs(Clipper.Area(c))).OrderDescending().ToArray();
                return new PartGeometry
                {
                    Name = name,
                    Quantity = quantity,
                    Contours = contours,
                    NetArea = areas[0] - areas.Skip(1).Sum(),
                    Width = width,
                    Height = height,
                    CutLengthMeters = cutMeters
                };
            }
            finally
            {
                // The temporary DXF is deleted even if parsing throws.
                File.Delete(path);
            }
        }

        [Fact]
        public void QuoteForImportedPartsMatchesFiguresWorkedByHand()
        {
            PartGeometry plate = FromDxf("垫板", 4, 100, 50, 0.3, TestFiles.Rectangle(0, 0, 100, 50));
            PartGeometry frame = FromDxf("方框", 2, 200, 100, 0.68, TestFiles.Rectangle(0, 0, 200, 100), TestFiles.Rectangle(90, 40, 20, 20));
            NestingResult nesting = Nest(1000, 500, plate, frame);
            var fees = new[]
            {
                new ExtraFeeItem { FeeName = "起步费", UnitAmount = 150, FeeType = "按单笔订单" },
                new ExtraFeeItem { FeeName = "附加费", UnitAmount = 2, FeeType = "按零件件数" }
            };

            QuoteResult quote = QuoteCalculator.Calculate(nesting, Steel, Scrap, Rate, Process, 2, 1000, 500, 1, 0, fees);

            // 1 张板 0.5 m² × 2 mm × 7.85 = 7.85 kg；零件净面积 4×5000 + 2×19600 = 59200 mm²。
            Assert.Equal((1, 6), (quote.Sheets, quote.TotalParts));
            // 0.1184 is 59200 / 500000 mm² of board; 0.12 uses the 60000 mm² of placed rectangles
            // instead.
            Assert.Equal(0.1184, quote.Utilization, 9);
            Assert.Equal(0.12, quote.OuterUtilization, 9);
            Assert.Equal(7.85, quote.BoardWeightKg, 9);
            // Matches 7.85 kg at UnitPrice 6.
            Assert.Equal(47.1, quote.MaterialCost, 9);
            // Matches the unused share of the board weight, 7.85 × (1 − 0.1184) = 6.92056 kg, at 2
            // per kg.
            Assert.Equal(6.92056, quote.ScrapWeightKg, 9);
            Assert.Equal(13.84112, quote.ScrapDeduction, 9);
            // Cut length 4 × 0.3 + 2 × 0.68 = 2.56 m at Rate 2; the pierce cost matches eight
            // pierces (one per plate, two per frame) at 0.5.
            Assert.Equal(5.12, quote.CuttingCost, 9);
            Assert.Equal(4.0, quote.PierceCost, 9);
            // 150 once per order plus 2 for each of the 6 parts.
            Assert.Equal(162, quote.ExtraFeeCost, 9);
            // 47.1 − 13.84112 + 5.12 + 4.0 + 162 = 204.37888.
            Assert.Equal(204.37888, quote.FinalPrice, 9);

            PartCostBreakdown framed = quote.PartBreakdowns.Single(b => b.PartName == "方框");
            Assert.Equal((2, 2, 1), (framed.Quantity, framed.PlacedQuantity, framed.SheetsUsed));
            // Matches two thirds of 47.1, the frames' 40000 of the 60000 mm² of placed rectangles.
            Assert.Equal(31.4, framed.MaterialCost, 9);
            Assert.Equal(26.892586667, framed.TotalPrice, 8);
            Assert.Equal(25.91, framed.WholeBoardAmortizedUnitPrice, 9);
            Assert.Equal(14.16, framed.ProcessingSeconds, 9);
            Assert.Equal(1200, framed.ProfitPerHour!.Value, 6);
        }

        [Fact]
        public void FeesPerPartScrapFloorAndMissingProcess()
        {
            // 零件净面积比板还大（数据不一致）时废料重量取 0。
            var part = new PartGeometry { Name = "满板", Quantity = 3, Width = 100, Height = 100, NetArea = 20000, CutLengthMeters = 0.4 };
            // The 300 × 100 board fits all three 100 × 100 parts, but their 60000 mm² of net area
            // exceeds the board's 30000.
            NestingResult nesting = Nest(300, 100, part);
            var fees = new[] { new ExtraFeeItem { FeeName = "附加费", UnitAmount = 2, FeeType = "按零件件数" } };

            QuoteResult quote = QuoteCalculator.Calculate(nesting, Steel, Scrap, Rate, null, 2, 300, 100, 1, 0, fees);

            // The per-part fee is 2 × 3 parts.
            Assert.Equal(6, quote.ExtraFeeCost, 9);
            Assert.Equal(0, quote.ScrapWeightKg);
            Assert.Equal(0, quote.ScrapDeduction);
            PartCostBreakdown only = Assert.Single(quote.PartBreakdowns);
            // With no process parameters and no other hours, processing time is 0 and there is no
            // profit per hour.
            Assert.Equal(0, only.ProcessingSeconds);
            Assert.Null(only.ProfitPerHour);

            // 其他工时按件数分摊后就有毛利/时。
            QuoteResult withHours = QuoteCalculator.Calculate(nesting, Steel, Scrap, Rate, null, 2, 300, 100, 1, 0.5, fees);
            // 0.5 other hours is 1800 s, all of it on the only part.
            Assert.Equal(1800, withHours.PartBreakdowns[0].ProcessingSeconds, 9);
            Assert.NotNull(withHours.PartBreakdowns[0].ProfitPerHour);
        }

        [Fact]
        public void ReportRanksByProfitPerHourWithMissingLast()
        {
            // A hand-built nesting on a 100 × 100 board; 丙 has a breakdown but no placed
            // rectangle.
            var nesting = new NestingResult
            {
                PartGeometries = new[] { "甲", "乙", "丙" }.ToDictionary(n => n, n => new PartGeometry { Name = n, NetArea = 1000 }),
                PlacedRects = new List<NestedRect>
                {
                    new() { PartName = "甲", Width = 50, Height = 50 },
                    new() { PartName = "乙", Width = 50, Height = 50 },
                    new() { PartName = "乙", Width = 50, Height = 50 }
                }
            };
            var quote = new QuoteResult { BoardLength = 100, BoardWidth = 100 };
            quote.PartBreakdowns.Add(new PartCostBreakdown { PartName = "甲", PlacedQuantity = 1, SheetsUsed = 1, ProfitPerHour = 100, ProcessingSeconds = 90 });
            quote.PartBreakdowns.Add(new PartCostBreakdown { PartName = "丙" });
            quote.PartBreakdowns.Add(new PartCostBreakdown { PartName = "乙", PlacedQuantity = 2, SheetsUsed = 1, ProfitPerHour = 300, UnitPrice = 1.5, NetWeightKg = 0.0157 });

            List<ReportUIItem> rows = QuoteCalculator.BuildReport(quote, nesting);

            // Ranked by ProfitPerHour, highest first: 乙 (300) before 甲 (100), with 丙, which has
            // none, last.
            Assert.Equal(new[] { "乙", "甲", "丙" }, rows.Select(r => r.PartName));
            Assert.Equal(new[] { 1, 2, 3 }, rows.Select(r => r.Rank));
            // 乙's two 50 × 50 rectangles cover 50% of the 10000 mm² board and their 2 × 1000 mm²
            // net area 20%; 0.0157 kg shows as 0.016.
            Assert.Equal(("50.0%", "20.0%", "2 件/板", "￥300.00/h", "￥1.50 / 0.016 kg"),
                (rows[0].OuterUtilization, rows[0].NetUtilization, rows[0].NestedParts, rows[0].ProfitPerHour, rows[0].UnitPriceNetWeight));
            // 90 processing seconds is shown in minutes.
            Assert.Equal("1.5 min", rows[1].ProcessingTime);
            // Missing values show as a dash.
            Assert.Equal(("—", "—", "—"), (rows[2].ProfitPerHour, rows[2].OuterUtilization, rows[2].UnitPriceNetWeight));
        }

        [Fact]
        public void BoardPresetAndLastInputsSurviveARestart()
        {
            // Save writes the file and sets Current; the second pair of saves below overwrites
            // both in memory and on disk.
            BoardPresetStore.Save(new BoardPreset { BoardLength = 2500, BoardWidth = 1250, OtherHours = 1.5, Note = "客户自带料" });
            LastMatrixInputStore.Save(new LastMatrixSnapshot { MaterialName = "304不锈钢", ThicknessText = "1.5" });
            string savedPreset = File.ReadAllText(AppPaths.BoardPresets);
            string savedInputs = File.ReadAllText(AppPaths.LastMatrixInput);
            // 内存里换成别的值，再把先前写下的文件放回去，模拟重启后读盘。
            BoardPresetStore.Save(new BoardPreset());
            LastMatrixInputStore.Save(new LastMatrixSnapshot());
            File.WriteAllText(AppPaths.BoardPresets, savedPreset);
            File.WriteAllText(AppPaths.LastMatrixInput, savedInputs);

            // Load must bring back the values from the restored files.
            BoardPresetStore.Load();
            LastMatrixInputStore.Load();

            Assert.Equal((2500.0, 1250.0, 1.5, "客户自带料"),
                (BoardPresetStore.Current.BoardLength, BoardPresetStore.Current.BoardWidth, BoardPresetStore.Current.OtherHours, BoardPresetStore.Current.Note));
            // RateName was never set, so it comes back null.
            Assert.Equal(("304不锈钢", "1.5", null), (LastMatrixInputStore.Current!.MaterialName, LastMatrixInputStore.Current.ThicknessText, LastMatrixInputStore.Current.RateName));

            // A corrupt file leaves the preset already loaded in place.
            File.WriteAllText(AppPaths.BoardPresets, "{ 坏文件");
            BoardPresetStore.Load();
            Assert.Equal(2500, BoardPresetStore.Current.BoardLength);
        }
    }
}
