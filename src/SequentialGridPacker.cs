/*
 * Places pieces in the order given, each part in one orientation chosen up front, into rectangular
 * regions that fill row by row. Every used sheet and every usable hole inside an already placed
 * piece is a region. A piece tries holes first, then open sheets in the order they were opened,
 * and only then opens a new sheet. Manual placements are copied in unchanged and automatic sheets
 * are numbered after them; the holes and sheets lists last for one Pack call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LaserQuotingApp
{
    /// <summary>
    /// 顺序网格阵列 + 通孔内部挂板：零件按给定顺序逐件逐行摆放，
    /// 每件先试已开出的内孔，再按顺序试已开的板，都放不下才开新板。
    /// </summary>
    public static class SequentialGridPacker
    {
        /// <summary>
        /// Tolerance that keeps an exact fit, such as a width equal to the space left, from being
        /// rejected by rounding.
        /// </summary>
        private const double Epsilon = 1e-9;

        /// <summary>逐行填充的矩形区域：一张板的可用区或一个内孔。</summary>
        private sealed class Region
        {
            public int Sheet;
            public double Left, Right, Bottom;
            /// <summary>
            /// CursorX is where the next piece in the current row starts, RowTop is the top of that
            /// row, and RowHeight is its tallest piece so far, with 0 meaning the row is empty.
            /// </summary>
            public double CursorX, RowTop, RowHeight;

            public Region(int sheet, double left, double top, double width, double height)
            {
                Sheet = sheet;
                Left = left;
                Right = left + width;
                Bottom = top + height;
                CursorX = left;
                RowTop = top;
            }

            /// <summary>放在当前行的下一个位置，放不下就另起一行（在本行最高件之下再隔 spacing）。</summary>
            public bool TryPlace(double w, double h, double spacing, out double x, out double y)
            {
                x = CursorX;
                y = RowTop;
                // For example, a region from 10 to 110 with 40-wide pieces and spacing 5 takes
                // pieces at x 10 and x 55. The third would end at 140, past 110, so it starts a
                // new row at x 10, below the tallest piece plus 5.
                if (x + w > Right + Epsilon || y + h > Bottom + Epsilon)
                {
                    // If an empty row cannot take the piece, no lower row can either, so the
                    // method fails without moving down. The region's state never changes on
                    // failure.
                    if (RowHeight <= 0) return false;
                    x = Left;
                    y = RowTop + RowHeight + spacing;
                    if (x + w > Right + Epsilon || y + h > Bottom + Epsilon) return false;
                    RowTop = y;
                    RowHeight = 0;
                }
                // Spacing is added after each piece, so the last piece in a row may reach Right
                // exactly.
                CursorX = x + w + spacing;
                RowHeight = Math.Max(RowHeight, h);
                return true;
            }
        }

        public static NestingResult Pack(
            IEnumerable<PartGeometry> geometries,
            double boardLength,
            double boardWidth,
            double spacing,
            double margin,
            IReadOnlyDictionary<string, List<NestedRect>>? manualOverrides)
        {
            var result = new NestingResult();
            // Margin is taken off both ends of each direction. A margin of half the board or more
            // leaves zero or negative usable size, and then no part fits.
            double usableW = boardLength - 2 * margin;
            double usableH = boardWidth - 2 * margin;

            // 手动排版原样采用；自动排版从手动用到的最后一张板之后开始，两者互不重叠。
            int firstAutoSheet = 0;
            if (manualOverrides != null)
            {
                foreach (var rects in manualOverrides.Values)
                {
                    result.PlacedRects.AddRange(rects);
                    foreach (var r in rects) firstAutoSheet = Math.Max(firstAutoSheet, r.SheetIndex + 1);
                }
            }

            var sheets = new List<Region>();
            var holes = new List<Region>();

            foreach (var geo in geometries)
            {
                string name = geo.Name ?? string.Empty;
                // Negative quantities count as 0.
                int quantity = Math.Max(geo.Quantity, 0);
                if (manualOverrides != null && manualOverrides.TryGetValue(name, out var manual))
                {
                    // A part with a manual layout is never placed automatically. Only pieces
                    // missing from the manual list become shortfall, and extra manual pieces are
                    // not subtracted anywhere.
                    AddShortfall(result, name, quantity - manual.Count);
                    continue;
                }
                if (quantity == 0) continue;

                // A part that fits in no allowed direction is skipped as a whole, and all its
                // pieces go to shortfall.
                if (!ChooseOrientation(geo, usableW, usableH, spacing, out bool rotated))
                {
                    result.HasOversizedPart = true;
                    AddShortfall(result, name, quantity);
                    continue;
                }
                double w = rotated ? geo.Height : geo.Width;
                double h = rotated ? geo.Width : geo.Height;

                for (int copy = 0; copy < quantity; copy++)
                {
                    double x = 0, y = 0;
                    // Holes come before sheets so small parts fill openings in larger ones.
                    // FirstOrDefault stops at the first region whose TryPlace succeeds, so x and y
                    // hold that region's position, and the failed attempts leave every region
                    // unchanged.
                    Region? host = holes.FirstOrDefault(r => r.TryPlace(w, h, spacing, out x, out y))
                                   ?? sheets.FirstOrDefault(r => r.TryPlace(w, h, spacing, out x, out y));
                    if (host == null)
                    {
                        // The fresh sheet always takes the piece, because ChooseOrientation has
                        // already shown that it fits the empty usable area; that is why the result
                        // of TryPlace is not checked.
                        host = new Region(firstAutoSheet + sheets.Count, margin, margin, usableW, usableH);
                        sheets.Add(host);
                        host.TryPlace(w, h, spacing, out x, out y);
                    }

                    result.PlacedRects.Add(new NestedRect
                    {
                        PartName = geo.Name,
                        SheetIndex = host.Sheet,
                        X = x,
                        Y = y,
                        Width = w,
                        Height = h,
                        Rotated = rotated
                    });
                    // This piece's holes open only after it is placed, so later pieces, including
                    // further copies of the same part, can use them.
                    OpenHoles(holes, geo, host.Sheet, x, y, rotated, spacing);
                }
            }

            result.Sheets = result.PlacedRects.Select(r => r.SheetIndex).Distinct().Count();
            return result;
        }

        /// <summary>
        /// 自由正交的零件取空板上摆得更多的方向（持平取不转）；锁定轴向的零件保持原方向。
        /// 任何允许的方向都放不下时返回 false。
        /// </summary>
        private static bool ChooseOrientation(PartGeometry geo, double usableW, double usableH, double spacing, out bool rotated)
        {
            // For example, with a usable area of 1230 × 2480, spacing 5 and a 300 × 200 part,
            // upright fits 4 × 12 = 48 and turned fits 6 × 8 = 48, so the tie keeps the part
            // upright.
            int upright = GridCount(geo.Width, geo.Height, usableW, usableH, spacing);
            int turned = geo.RotationRule == RotationConstraint.FreeOrthogonal
                ? GridCount(geo.Height, geo.Width, usableW, usableH, spacing)
                : 0;
            rotated = turned > upright;
            return upright > 0 || turned > 0;
        }

        private static int GridCount(double w, double h, double usableW, double usableH, double spacing)
        {
            if (w <= 0 || h <= 0 || w > usableW + Epsilon || h > usableH + Epsilon) return 0;
            // A row of n pieces needs n·w + (n−1)·spacing, so adding spacing to both sides of the
            // division gives the count; the epsilon keeps an exact fit from rounding down.
            int cols = (int)Math.Floor((usableW + spacing) / (w + spacing) + Epsilon);
            int rows = (int)Math.Floor((usableH + spacing) / (h + spacing) + Epsilon);
            return cols * rows;
        }

        /// <summary>把零件的内孔（随零件平移、转向）开成可挂板的区域，四边各让出 spacing。</summary>
        private static void OpenHoles(List<Region> holes, PartGeometry geo, int sheet, double x, double y, bool rotated, double spacing)
        {
            foreach (var slot in geo.HoleSlots)
            {
                // 转 90°：(u, v) → (Height − v, u)，占位宽高对调。
                double left = rotated ? geo.Height - slot.OffsetY - slot.Height : slot.OffsetX;
                double top = rotated ? slot.OffsetX : slot.OffsetY;
                double width = (rotated ? slot.Height : slot.Width) - 2 * spacing;
                double height = (rotated ? slot.Width : slot.Height) - 2 * spacing;
                // A slot no larger than twice the spacing in either direction gives no region.
                if (width <= 0 || height <= 0) continue;
                holes.Add(new Region(sheet, x + left + spacing, y + top + spacing, width, height));
            }
        }

        private static void AddShortfall(NestingResult result, string name, int missing)
        {
            if (missing <= 0) return;
            // Shortfalls of the same name add up, and zero or negative counts are ignored.
            result.Shortfalls[name] = result.Shortfalls.TryGetValue(name, out int n) ? n + missing : missing;
        }
    }
}
