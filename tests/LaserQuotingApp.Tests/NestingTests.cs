/*
 * Covers the two halves of nesting: ConvertDxfToClipperPolygons turns a DXF file into closed
 * Clipper polygons, and SequentialGridPacker.Pack lays parts out as rectangles on sheets. The
 * expected coordinates show Pack's arguments as parts, sheet width, sheet height, spacing, edge
 * margin and manual placements. Every temp DXF is deleted in a finally block, so a failed assert
 * leaves no file behind.
 */
using Clipper2Lib;

namespace LaserQuotingApp.Tests
{
    public class NestingTests
    {
        /// <summary>
        /// Builds a part from its bounding size alone, with no contours; rotation defaults to
        /// AxisLockedOnly.
        /// </summary>
        private static PartGeometry Part(string name, int quantity, double width, double height,
            RotationConstraint rule = RotationConstraint.AxisLockedOnly, params HoleSlot[] holes)
            => new() { Name = name, Quantity = quantity, Width = width, Height = height, RotationRule = rule, HoleSlots = holes.ToList() };

        [Fact]
        public void DxfPartIsCleanedConvertedAndNested()
        {
            // 标注图层上的线接在矩形角上：不剔除的话会把外轮廓拼错。
            string path = TestFiles.WriteDxf(
                TestFiles.Line(0, 0, 100, 0),
                TestFiles.Line(100, 0, 150, -30, "DIM"),
                TestFiles.Line(100, 0, 100, 50),
                TestFiles.Line(100, 50, 0, 50),
                TestFiles.Line(0, 50, 0, 0),
                TestFiles.Circle(50, 25, 10));
            try
            {
                // The DIM-layer line has to be dropped so that the four remaining lines close the
                // 100 × 50 rectangle and the circle stays separate, giving exactly two contours.
                PathsD contours = IntelligentNestingEngine.ConvertDxfToClipperPolygons(path);

                var areas = contours.Select(c => Math.Abs(Clipper.Area(c))).OrderBy(a => a).ToList();
                Assert.Equal(2, areas.Count);
                // A circle is expected as a 72-gon inscribed in it, area ½·n·r²·sin(2π/n) with n =
                // 72 and r = 10, a little under πr²; sorted ascending, index 0 is the circle.
                Assert.Equal(0.5 * 72 * 100 * Math.Sin(2 * Math.PI / 72), areas[0], 6);
                Assert.Equal(5000, areas[1], 6);

                var geometry = new PartGeometry { Name = "法兰", Quantity = 3, Contours = contours, Width = 100, Height = 50 };
                NestingResult result = SequentialGridPacker.Pack(new[] { geometry }, 1000, 500, 5, 10, null);
                Assert.Equal(1, result.Sheets);
                // Each step is part width 100 plus spacing 5, starting at margin 10.
                Assert.Equal(new[] { 10.0, 115.0, 220.0 }, result.PlacedRects.Select(r => r.X));
                Assert.All(result.PlacedRects, r => Assert.Equal(10, r.Y));
                Assert.Empty(result.Shortfalls);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void PolylineBulgesAreCutAsArcs()
        {
            // 两个顶点、凸度都为 1 的闭合多段线是两段半圆，合成半径 10 的整圆。
            string path = TestFiles.WriteDxf(TestFiles.Entity("LWPOLYLINE", "0", (70, 1), (10, 0), (20, 0), (42, 1), (10, 20), (20, 0), (42, 1)));
            try
            {
                PathD circle = Assert.Single(IntelligentNestingEngine.ConvertDxfToClipperPolygons(path));
                Assert.Equal(0.5 * 72 * 100 * Math.Sin(2 * Math.PI / 72), Math.Abs(Clipper.Area(circle)), 6);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void MissingOrMalformedDxfIsReportedNotDropped()
        {
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dxf");
            // A missing file must surface as InvalidDataException naming the file, not as an empty
            // contour list.
            Assert.Contains(Path.GetFileName(missing), Assert.Throws<InvalidDataException>(() => IntelligentNestingEngine.ConvertDxfToClipperPolygons(missing)).Message);

            // The group-code line "1O" is not an integer, so parsing must throw instead of
            // skipping the entity.
            string malformed = TestFiles.WriteDxf("0\nLINE\n8\n0\n1O\n0\n");
            try
            {
                Assert.Throws<InvalidDataException>(() => IntelligentNestingEngine.ConvertDxfToClipperPolygons(malformed));
            }
            finally
            {
                File.Delete(malformed);
            }
        }

        [Fact]
        public void GridFillsOneSheetThenOverflowsToTheNext()
        {
            // 可用区 980 × 480，100 × 50 加 10 间距：每行 9 件、共 8 行。
            NestingResult result = SequentialGridPacker.Pack(new[] { Part("A", 73, 100, 50) }, 1000, 500, 10, 10, null);

            var first = result.PlacedRects.Where(r => r.SheetIndex == 0).ToList();
            // (980 + 10) / 110 gives 9 columns and (480 + 10) / 60 gives 8 rows, so 72 fit on a
            // sheet; the last one sits at X = 10 + 8·110 = 890 and Y = 10 + 7·60 = 430, and the
            // 73rd starts sheet 1 at the margin.
            Assert.Equal(72, first.Count);
            Assert.Equal((890.0, 430.0), (first[^1].X, first[^1].Y));
            var overflow = Assert.Single(result.PlacedRects, r => r.SheetIndex == 1);
            Assert.Equal((10.0, 10.0), (overflow.X, overflow.Y));
            Assert.Equal(2, result.Sheets);
            // Each part outside the first column needs a left neighbour on the same row that ends
            // exactly 10 before it.
            Assert.All(first.Where(r => r.X > 10), r => Assert.Contains(first, l => l.Y == r.Y && l.X + l.Width + 10 == r.X));
        }

        [Fact]
        public void OnlyFreeOrthogonalPartsTurnWhenTurningFitsMore()
        {
            // 200 × 300：不转每板 4 件，转 90° 为 6 件。
            NestingResult free = SequentialGridPacker.Pack(new[] { Part("F", 1, 200, 300, RotationConstraint.FreeOrthogonal) }, 1000, 500, 0, 10, null);
            NestingResult locked = SequentialGridPacker.Pack(new[] { Part("L", 1, 200, 300) }, 1000, 500, 0, 10, null);

            NestedRect turned = Assert.Single(free.PlacedRects);
            Assert.True(turned.Rotated);
            Assert.Equal((300.0, 200.0), (turned.Width, turned.Height));
            NestedRect kept = Assert.Single(locked.PlacedRects);
            Assert.False(kept.Rotated);
            Assert.Equal((200.0, 300.0), (kept.Width, kept.Height));
        }

        [Fact]
        public void OversizedPartsAndBoardsWithoutRoomPlaceNothing()
        {
            NestingResult result = SequentialGridPacker.Pack(
                new[] { Part("超长", 2, 1200, 100, RotationConstraint.FreeOrthogonal), Part("小件", 1, 100, 100), Part("零件数为零", 0, 10, 10) },
                1000, 500, 5, 10, null);

            // A length of 1200 exceeds both the 980 usable width and, turned, the 480 usable
            // height, so both copies are short; the zero-quantity part shows up nowhere.
            Assert.True(result.HasOversizedPart);
            Assert.Equal(new Dictionary<string, int> { ["超长"] = 2 }, result.Shortfalls);
            Assert.Equal("小件", Assert.Single(result.PlacedRects).PartName);

            // A margin of 50 on a 100 × 100 sheet leaves no usable area, so no sheet is counted
            // and the whole quantity is short.
            NestingResult noRoom = SequentialGridPacker.Pack(new[] { Part("小件", 1, 10, 10) }, 100, 100, 5, 50, null);
            Assert.Empty(noRoom.PlacedRects);
            Assert.Equal(0, noRoom.Sheets);
            Assert.Equal(1, noRoom.Shortfalls["小件"]);
        }

        [Fact]
        public void SmallPartGoesIntoTheHoleOfAPlacedPart()
        {
            var frame = Part("框", 1, 300, 300, RotationConstraint.AxisLockedOnly,
                new HoleSlot { OffsetX = 50, OffsetY = 50, Width = 200, Height = 200 });

            NestingResult result = SequentialGridPacker.Pack(new[] { frame, Part("垫片", 1, 50, 50) }, 1000, 500, 5, 10, null);

            NestedRect washer = result.PlacedRects.Single(r => r.PartName == "垫片");
            // The frame sits at (10, 10), so its hole starts at (60, 60); the washer goes one
            // spacing of 5 further in, and no second sheet opens.
            Assert.Equal((0, 65.0, 65.0), (washer.SheetIndex, washer.X, washer.Y));
            Assert.Equal(1, result.Sheets);
        }

        [Fact]
        public void ManualRectsAreKeptAndAutomaticPlacementStartsOnTheNextSheet()
        {
            var manual = new Dictionary<string, List<NestedRect>>
            {
                ["手排"] = new() { new NestedRect { PartName = "手排", SheetIndex = 0, X = 400, Y = 200, Width = 100, Height = 100 } }
            };

            // One of the three copies is placed by hand on sheet 0 and comes back as the same
            // instance. The other two are reported short rather than placed automatically, and
            // automatic placement starts on sheet 1.
            NestingResult result = SequentialGridPacker.Pack(new[] { Part("手排", 3, 100, 100), Part("自动", 1, 100, 100) }, 1000, 500, 5, 10, manual);

            Assert.Equal(2, result.PlacedRects.Count);
            Assert.Contains(manual["手排"][0], result.PlacedRects);
            Assert.Equal(1, result.PlacedRects.Single(r => r.PartName == "自动").SheetIndex);
            Assert.Equal(2, result.Shortfalls["手排"]);
            Assert.Equal(2, result.Sheets);
        }
    }
}
