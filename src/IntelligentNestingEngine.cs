/*
 * Reads each part's DXF drawing into closed Clipper rings and measures them into a PartGeometry:
 * size, net and outer area, cut length, hole slots and a rotation rule. RunNesting passes those
 * geometries to SequentialGridPacker.Pack, then shares the returned placements among parts by name
 * to total net area and cut length. Data flows from WashDxf, which filters and de-duplicates
 * entities, to ConvertDxfToClipperPolygons, which flattens and stitches them into rings, to
 * BuildPartGeometry. The rotation rule comes from a convex hull and its minimum-area bounding
 * rectangle. RunNestingAsync copies the part list and runs the same path on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using netDxf;
using netDxf.Entities;
using Clipper2Lib;

namespace LaserQuotingApp
{
    /// <summary>
    /// 板材套排引擎：直接填充最小矩形法。
    ///
    /// 统一使用每个零件的最小外接矩形（width × height）进行放置，
    /// 并按轮廓形状判定零件可自由正交旋转还是锁定轴向。
    /// 优化目标：最小化板材消耗量。
    /// </summary>
    public class IntelligentNestingEngine
    {
        private const double MillimetersPerMeter = 1000.0;
        // Minimum area for a "usable" hole — excludes tiny internal features
        // (fillets / notches) too small to host even a small part.
        private const double MinUsableHoleArea = 1500.0;
        // Grid resolution for the largest-inscribed-rectangle search.
        private const double HoleRasterCell = 4.0;
        /// <summary>
        /// Largest angle, in degrees, that the bounding rectangle's axis may sit from the nearest
        /// multiple of 90° and still count as axis-aligned.
        /// </summary>
        private const double AxisAlignedToleranceDegrees = 2.0;

        /// <summary>
        /// 排版入口：统一最小矩形挂板 + 网格阵列 + 通孔内部挂板。
        /// </summary>
        public NestingResult RunNesting(
            IEnumerable<PartUIItem> parts,
            double boardLength,
            double boardWidth,
            double spacing,
            double margin,
            IReadOnlyDictionary<string, List<NestedRect>>? manualOverrides = null)
        {
            // A part whose drawing yields no closed ring gets null from BuildPartGeometry, so it
            // is neither packed nor counted in any total.
            var geometries = new List<PartGeometry>();
            foreach (var item in parts ?? Enumerable.Empty<PartUIItem>())
            {
                if (item == null) continue;
                var geometry = BuildPartGeometry(item);
                if (geometry != null) geometries.Add(geometry);
            }

            // Manual overrides go to the packer unchanged; this method only uses them to pick the
            // strategy label.
            var packResult = SequentialGridPacker.Pack(
                geometries, boardLength, boardWidth, spacing, margin, manualOverrides);

            // Parts are matched to placements only by name. Parts sharing a name take that name's
            // placements in turn, each up to its own quantity and the last one the rest, so no
            // placement is counted twice; placements without a name are left out of the net-area
            // and cut-length totals.
            var placedCountByName = packResult.PlacedRects
                .Where(r => r.PartName != null)
                .GroupBy(r => r.PartName!)
                .ToDictionary(g => g.Key, g => g.Count());

            // Mutates placedCountByName, so it must run exactly once per geometry in list order,
            // as the ToDictionary below does. Example: two geometries named A with quantities 3
            // and 5 and 7 placements named A; the first takes min(3, 7) = 3, leaving 4, and the
            // last takes all 4.
            int PlacedCountOf(PartGeometry g)
            {
                if (g.Name == null || !placedCountByName.TryGetValue(g.Name, out var left)) return 0;
                // The last geometry with a name takes whatever is left, even beyond its own
                // Quantity, so every named placement is counted once.
                int taken = ReferenceEquals(geometries.FindLast(o => o.Name == g.Name), g) ? left : Math.Min(g.Quantity, left);
                placedCountByName[g.Name] = left - taken;
                return taken;
            }
            var placedCounts = geometries.ToDictionary(g => g, PlacedCountOf);

            // Unlike the net-area and cut-length totals, this sums every placement, including
            // those without a part name.
            double totalRectArea = packResult.PlacedRects
                .Sum(r => r.Width * r.Height);

            bool manualApplied = manualOverrides != null && manualOverrides.Count > 0;

            // When several geometries share a name, only the first is exposed in PartGeometries.
            var geometryByName = geometries
                .Where(g => g.Name != null)
                .GroupBy(g => g.Name!)
                .ToDictionary(g => g.Key, g => g.First());

            // TotalParts is the raw placement count, so unnamed placements are included here too.
            return new NestingResult
            {
                Sheets = packResult.Sheets,
                PlacedRects = packResult.PlacedRects,
                HasOversizedPart = packResult.HasOversizedPart,
                PartGeometries = geometryByName,
                Shortfalls = packResult.Shortfalls,
                TotalNetArea = geometries.Sum(g => g.NetArea * placedCounts[g]),
                TotalRectArea = totalRectArea,
                TotalLength = geometries.Sum(g => g.CutLengthMeters * placedCounts[g]),
                TotalParts = packResult.PlacedRects.Count,
                StrategyName = manualApplied ? "顺序网格阵列 + 手动排版" : "顺序网格阵列"
            };
        }

        /// <summary>
        /// 异步包装：排版计算（含布局 + 嵌套）放在后台线程执行，
        /// 集合在调用瞬间被快照，UI 线程可继续响应，完成后由调用方回到 UI 线程渲染。
        /// </summary>
        public Task<NestingResult> RunNestingAsync(
            IEnumerable<PartUIItem> parts,
            double boardLength,
            double boardWidth,
            double spacing,
            double margin,
            IReadOnlyDictionary<string, List<NestedRect>>? manualOverrides = null)
        {
            // Materialised on the calling thread with nulls removed, so later changes to the
            // caller's collection cannot affect the background run; the override dictionary is
            // passed as the same reference.
            var snapshot = (parts ?? Enumerable.Empty<PartUIItem>()).Where(p => p != null).ToList();
            return Task.Run(() => RunNesting(snapshot, boardLength, boardWidth,
                spacing, margin, manualOverrides));
        }

        #region 零件几何构建（DXF → Clipper 轮廓 → 物理指标 / 旋转约束）

        /// <summary>
        /// 由单个零件解析出完整的 PartGeometry。
        /// </summary>
        public static PartGeometry? BuildPartGeometry(PartUIItem item)
        {
            // A drawing that cannot be read throws InvalidDataException from WashDxf; nothing here
            // catches it, so it reaches the caller of RunNesting.
            var contours = ConvertDxfToClipperPolygons(item.FilePath);
            // No closed ring means there is nothing to place or price, and the caller drops the
            // part.
            if (contours.Count == 0) return null;

            // A negative quantity is clamped to 0.
            var geo = new PartGeometry
            {
                Name = item.Name,
                Quantity = Math.Max(item.Quantity, 0),
                Contours = contours,
                NetArea = MeasureNetArea(contours),
                OuterArea = MeasureOuterArea(contours),
                HoleSlots = MeasureHoleSlots(contours)
            };

            // 优先采用 PartUIItem 已解析的排样尺寸（ViewModel 已统一换算为 mm）；
            // 若未解析，则回退从 Clipper 轮廓外包矩形推导。
            if (!TryParsePartSize(item.PartSize, out var width, out var height))
            {
                // Abs keeps the width and height positive however the bounds' top and bottom are
                // ordered.
                var bounds = Clipper.GetBounds(contours);
                width = Math.Abs(bounds.right - bounds.left);
                height = Math.Abs(bounds.bottom - bounds.top);
            }
            geo.Width = width;
            geo.Height = height;

            // Measured perimeter is always computed and used as the fallback or scale check for
            // the declared value.
            geo.CutLengthMeters = ResolveCutLengthMeters(item.CutLength, contours);
            geo.RotationRule = ResolveRotationConstraint(contours);
            return geo;
        }

        /// <summary>
        /// 切割长度解析：统一以米计价。
        /// 未声明切割长度时采用 DXF 轮廓实测得到的切割路径长度；
        /// 数据源另有切割长度时以其为准，明显过大的数值按毫米换算为米。
        /// </summary>
        private static double ResolveCutLengthMeters(string? declaredCutLength, PathsD contours)
        {
            const double mmSuspectRatio = 100.0;

            // The perimeter covers every ring, holes included, because inner cuts are also cut;
            // drawing units are taken as millimetres.
            var measuredMeters = MeasurePerimeter(contours) / MillimetersPerMeter;
            // Measured geometry is the fallback: a missing/zero column must never reprice
            // a part to 0, and we still take CSV values as authoritative when declared.
            if (!double.TryParse(declaredCutLength, out var rawValue) || rawValue <= 0)
            {
                // An unparsable, empty, zero or negative declared value falls back to the measured
                // length. Parsing uses the current culture.
                return measuredMeters;
            }

            // 声明值超过实测值 100 倍以上时，视为毫米标注，换算到米。
            if (measuredMeters > 0 && rawValue > measuredMeters * mmSuspectRatio)
            {
                // Example: measured 1.2 m, declared 1500; 1500 > 1.2 × 100 = 120, so it is read as
                // millimetres and becomes 1.5 m. A declared 50 stays 50 m. When the measured
                // length is 0, the declared value is used as-is.
                return rawValue / MillimetersPerMeter;
            }
            return rawValue;
        }

        /// <summary>
        /// 净面积：面积最大的外圈实体面积 − 其余全部环（孔洞）面积，下限为 0。
        /// 避免把废料孔洞算进成本。
        /// </summary>
        private static double MeasureNetArea(PathsD contours)
        {
            // The largest ring is taken as the outer boundary and every other ring is subtracted,
            // whether or not it lies inside. Example: rings of 10000, 1500 and 500 give 10000 −
            // 2000 = 8000.
            if (contours == null || contours.Count == 0) return 0;

            double maxArea = 0;
            double totalArea = 0;
            foreach (var ring in contours)
            {
                if (ring == null || ring.Count < 3) continue;
                double area = Math.Abs(Clipper.Area(ring));
                totalArea += area;
                if (area > maxArea) maxArea = area;
            }
            // The clamp stops subtracted rings larger in total than the outer ring from producing
            // a negative area.
            return Math.Max(maxArea - (totalArea - maxArea), 0);
        }

        /// <summary>
        /// 将 Clipper 钻孔槽解析为由 Top-Left 原点指定的嵌套安装位。
        /// </summary>
        private static List<HoleSlot> MeasureHoleSlots(PathsD contours)
        {
            var slots = new List<HoleSlot>();
            // A single ring has no holes.
            if (contours == null || contours.Count < 2) return slots;

            // Sorting by absolute area puts the outer ring first whatever the winding direction of
            // each ring.
            var rings = contours
                .Where(c => c != null && c.Count >= 3)
                .OrderByDescending(c => Math.Abs(Clipper.Area(c)))
                .ToList();
            if (rings.Count < 2) return slots;

            // The outer ring's minimum corner becomes the origin for every slot offset.
            var outerBounds = Clipper.GetBounds(new PathsD { rings[0] });
            var outerMinX = Math.Min(outerBounds.left, outerBounds.right);
            var outerMinY = Math.Min(outerBounds.top, outerBounds.bottom);

            for (int i = 1; i < rings.Count; i++)
            {
                // Holes under 1500 square units get no slot.
                if (Math.Abs(Clipper.Area(rings[i])) < MinUsableHoleArea) continue;

                // The slot is the largest axis-aligned rectangle of whole raster cells; a hole
                // that yields none is skipped.
                var slot = LargestInscribedRect(rings[i], HoleRasterCell);
                if (slot == null) continue;

                // Convert to the part-local hole-slot anchor relative to the outer ring.
                slot.OffsetX -= outerMinX;
                slot.OffsetY -= outerMinY;
                slots.Add(slot);
            }

            return slots;
        }

        /// <summary>
        /// 单环内可写入的最大轴对齐矩形（最大子矩阵）。
        /// 直接挂板采用严格的轴对齐插入，因此嵌套合法性只取决于
        /// 矩形覆盖的网格是否完全落在同一内孔中。
        /// </summary>
        private static HoleSlot? LargestInscribedRect(PathD ring, double cell)
        {
            var bounds = Clipper.GetBounds(new PathsD { ring });
            double minX = Math.Min(bounds.left, bounds.right);
            double maxX = Math.Max(bounds.left, bounds.right);
            double minY = Math.Min(bounds.top, bounds.bottom);
            double maxY = Math.Max(bounds.top, bounds.bottom);

            // Truncation keeps only whole cells from the minimum corner, so a strip narrower than
            // one cell at the far edges is never sampled. Example: a 50-wide hole with 4-unit
            // cells gives 12 columns covering 48.
            int cols = (int)((maxX - minX) / cell);
            int rows = (int)((maxY - minY) / cell);
            if (cols < 1 || rows < 1) return null;
            // Above 500,000 cells the hole gets no slot rather than an expensive scan.
            if ((long)cols * rows > 500_000L) return null;  // safety cap

            var inside = new bool[rows, cols];
            for (int r = 0; r < rows; r++)
            {
                // Each cell is classified only by whether its centre lies inside the ring.
                double y = minY + (r + 0.5) * cell;
                for (int c = 0; c < cols; c++)
                {
                    double x = minX + (c + 0.5) * cell;
                    inside[r, c] = IsPointInRing(ring, x, y);
                }
            }

            // heights[c] counts the consecutive inside cells in column c ending at row r, turning
            // each row into a histogram whose largest rectangle is found with a stack.
            var heights = new int[cols];
            var stack = new Stack<int>();
            double best = 0;
            int bestW = 0, bestH = 0, bestCol = 0, bestRow = 0;

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    heights[c] = inside[r, c] ? heights[c] + 1 : 0;
                }

                stack.Clear();
                // The extra pass at c == cols uses height 0 so every bar still on the stack is
                // popped and measured.
                for (int c = 0; c <= cols; c++)
                {
                    int cur = c == cols ? 0 : heights[c];
                    while (stack.Count > 0 && heights[stack.Peek()] >= cur)
                    {
                        int idx = stack.Pop();
                        int height = heights[idx];
                        int leftIdx = stack.Count == 0 ? -1 : stack.Peek();
                        // The popped bar extends from just after the next lower bar on the stack
                        // up to c − 1. Example: bars 2,3,3 popped at c = 3 with an empty stack
                        // give width 3 − (−1) − 1 = 3.
                        int width = c - leftIdx - 1;
                        // The strict comparison keeps the first rectangle found among equal areas.
                        if (height > 0 && (double)width * height > best)
                        {
                            best = (double)width * height;
                            bestW = width;
                            bestH = height;
                            bestCol = leftIdx + 1;
                            // The rectangle ends at row r and spans height rows upward in index,
                            // so its first row is r − height + 1.
                            bestRow = r - height + 1;
                        }
                    }
                    stack.Push(c);
                }
            }

            if (bestW <= 0 || bestH <= 0) return null;

            // Cell indices are converted back to drawing units. Example: minX 10, bestCol 2 and
            // bestW 5 with 4-unit cells give OffsetX 18 and Width 20.
            return new HoleSlot
            {
                OffsetX = minX + bestCol * cell,
                OffsetY = minY + bestRow * cell,
                Width = bestW * cell,
                Height = bestH * cell
            };
        }

        /// <summary>射线法判断点是否在（可能含自交的）单环多边形内部。</summary>
        private static bool IsPointInRing(PathD ring, double x, double y)
        {
            bool inside = false;
            int n = ring.Count;
            // Even-odd crossing test: each ring edge crossed by a ray toward +x flips the result,
            // with j trailing i to pair the last vertex with the first.
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // The half-open y test skips horizontal edges and counts a vertex on the ray once.
                // When it passes, the two y values differ, so the division cannot be by zero.
                if (((ring[i].y > y) != (ring[j].y > y)) &&
                    (x < (ring[j].x - ring[i].x) * (y - ring[i].y) / (ring[j].y - ring[i].y) + ring[i].x))
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// 外轮廓面积：取面积最大的环，
        /// UI 层用其判断「零件是否超宽」。故始终采用未剔除孔洞的外轮廓面积。
        /// </summary>
        private static double MeasureOuterArea(PathsD contours)
        {
            // Holes are not subtracted here; an empty contour set gives 0.
            double max = 0;
            foreach (var ring in contours)
            {
                if (ring == null || ring.Count < 3) continue;
                double area = Math.Abs(Clipper.Area(ring));
                if (area > max) max = area;
            }
            return max;
        }

        /// <summary>
        /// 旋转约束判定（FreeOrthogonal vs AxisLockedOnly）：
        ///   ① 各向异性失效 —— 取轮廓凸包的最小外接带矩形 (OBB)，
        ///      若 短边/长边 &gt; 阈值(0.92)，即近似正方形 / 近乎各向同性，
        ///      任何 90° 倍数转位几乎完全保持边界，额外转位毫无排样收益，直接放行自由旋转；
        ///   ② 方向轴对齐 —— OBB 主轴已与直角坐标轴 (0°/90°/180°/270°) 重合
        ///      (容差 ≤ 2°)，再自由旋转亦无法跨向节省面积，放行自由旋转。
        /// 仅当零件「强各向异性」且「主轴未落在正交方向」时，才锁定为仅允许 90° 倍数转位。
        /// </summary>
        private static RotationConstraint ResolveRotationConstraint(PathsD contours)
        {
            // 取面积最大外环；若无则放行自由旋转。
            PathD? outer = null;
            // The same largest-ring choice as the area measures, so the rotation rule judges the
            // outer boundary.
            double maxArea = 0;
            foreach (var ring in contours)
            {
                if (ring == null || ring.Count < 3) continue;
                double area = Math.Abs(Clipper.Area(ring));
                if (area > maxArea)
                {
                    maxArea = area;
                    outer = ring;
                }
            }
            // With no usable outer ring or no hull, the part is allowed free rotation.
            if (outer == null || !TryGetMinAreaObb(outer, out var thetaDeg, out var obbW, out var obbH))
            {
                return RotationConstraint.FreeOrthogonal;
            }

            // ① 各向同性失效：近似正方形则 FreeOrthogonal
            double longSide = Math.Max(obbW, obbH);
            double shortSide = Math.Min(obbW, obbH);
            // Example: a 100 × 95 rectangle gives 0.95 > 0.92 and rotates freely; 100 × 50 gives
            // 0.5 and goes on to the axis check.
            const double IsotropicRatio = 0.92;
            if (longSide > 1e-6 && shortSide / longSide > IsotropicRatio)
            {
                return RotationConstraint.FreeOrthogonal;
            }

            // ② 方向轴对齐：主轴近 0/90/180/270 即 FreeOrthogonal
            double phase = thetaDeg % 90.0;
            // C# % keeps the sign of the dividend and Atan2 returns up to ±180°, so a negative
            // remainder is shifted into [0, 90). Example: −30° gives −30, then 60, 30° from an
            // axis, so it is locked; 91° gives 1, within the 2° tolerance, so it is free.
            if (phase < 0) phase += 90.0;
            double distFromAxis = Math.Min(phase, 90.0 - phase);
            if (distFromAxis <= AxisAlignedToleranceDegrees)
            {
                return RotationConstraint.FreeOrthogonal;
            }

            // Reached only for a clearly elongated outline whose bounding rectangle is tilted by
            // more than the tolerance.
            return RotationConstraint.AxisLockedOnly;
        }

        #endregion

        #region 凸包 / 最小外接矩形 (OBB) 分析 —— 旋转锁定的纯几何依据

        /// <summary>
        /// 最小面积外接矩形 (OBB) —— Andrew 单调链凸包
        /// + 逐条凸包边作为 OBB 主轴方向采样，取最小面积。
        /// 返回主轴相对 X 轴的角度 thetaDeg 与 OBB 的两条边长。
        /// </summary>
        private static bool TryGetMinAreaObb(PathD outer, out double thetaDeg, out double obbW, out double obbH)
        {
            thetaDeg = 0;
            obbW = 0;
            obbH = 0;

            // Only hull points matter for the bounding rectangle. Fewer than two points give no
            // edge direction.
            var hull = ConvexHull(outer);
            int hn = hull.Count;
            if (hn < 2) return false;

            double bestArea = double.MaxValue;
            bool found = false;

            // Each hull edge is tried as one side of the rectangle. The minimum-area rectangle has
            // a side along some hull edge, so this exhaustive O(h²) scan finds it.
            for (int i = 0; i < hn; i++)
            {
                var p0 = hull[i];
                var p1 = hull[(i + 1) % hn];
                double ex = p1.x - p0.x;
                double ey = p1.y - p0.y;
                double elen = Math.Sqrt(ex * ex + ey * ey);
                if (elen < 1e-12) continue;

                // OBB 主轴方向：该凸包边方向；垂直轴：±90°
                double ux = ex / elen, uy = ey / elen;
                // v is u turned 90° counter-clockwise, giving the rectangle's second axis.
                double vx = -uy, vy = ux;

                double minA = double.MaxValue, maxA = double.MinValue;
                double minV = double.MaxValue, maxV = double.MinValue;
                for (int k = 0; k < hn; k++)
                {
                    // Projecting every hull point onto both axes gives the rectangle's extent
                    // along each.
                    double a = hull[k].x * ux + hull[k].y * uy;
                    double v = hull[k].x * vx + hull[k].y * vy;
                    if (a < minA) minA = a;
                    if (a > maxA) maxA = a;
                    if (v < minV) minV = v;
                    if (v > maxV) maxV = v;
                }

                double widthA = maxA - minA;
                double widthV = maxV - minV;
                double area = widthA * widthV;
                // The 1e-9 margin keeps the earliest edge among near-equal areas, which fixes
                // which edge supplies thetaDeg.
                if (!found || area + 1e-9 < bestArea)
                {
                    found = true;
                    bestArea = area;
                    thetaDeg = Math.Atan2(uy, ux) * 180.0 / Math.PI;
                    obbW = widthA;
                    obbH = widthV;
                }
            }
            return found;
        }

        // Andrew 单调链凸包
        private static PathD ConvexHull(PathD points)
        {
            var pts = new List<PointD>(points.Count);
            foreach (var p in points) pts.Add(p); // PointD 是值类型，安全复制
            // Monotone chain needs points sorted by x, then y.
            pts.Sort((a, b) =>
            {
                int cx = a.x.CompareTo(b.x);
                return cx != 0 ? cx : a.y.CompareTo(b.y);
            });

            // 去重间距过近点
            int unique = 1;
            // Compacts in place, keeping a point only if it differs from the last kept one by more
            // than 1e-12 on either axis.
            for (int i = 1; i < pts.Count; i++)
            {
                if (Math.Abs(pts[i].x - pts[unique - 1].x) > 1e-12 ||
                    Math.Abs(pts[i].y - pts[unique - 1].y) > 1e-12) pts[unique++] = pts[i];
            }
            pts.RemoveRange(unique, pts.Count - unique);
            // Three or fewer points are returned in sorted order, not hull order.
            if (pts.Count <= 3) return new PathD(pts);

            var lower = new List<PointD>();
            foreach (var pt in pts)
            {
                while (lower.Count >= 2 &&
                       Cross(lower[lower.Count - 2], lower[lower.Count - 1], pt) <= 0) lower.RemoveAt(lower.Count - 1);
                lower.Add(pt);
            }
            var upper = new List<PointD>();
            for (int i = pts.Count - 1; i >= 0; i--)
            {
                var pt = pts[i];
                while (upper.Count >= 2 &&
                       Cross(upper[upper.Count - 2], upper[upper.Count - 1], pt) <= 0) upper.RemoveAt(upper.Count - 1);
                upper.Add(pt);
            }
            // The last point of each chain is the first of the other, so one copy of each is
            // dropped before joining.
            lower.RemoveAt(lower.Count - 1);
            upper.RemoveAt(upper.Count - 1);
            lower.AddRange(upper);
            return new PathD(lower);
        }

        private static double Cross(PointD o, PointD a, PointD b)
        {
            // Positive when o→a→b turns counter-clockwise, zero when collinear.
            return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        }

        #endregion

        #region 几何工具方法

        private static bool TryParsePartSize(string? partSize, out double width, out double height)
        {
            width = height = 0;
            if (string.IsNullOrWhiteSpace(partSize)) return false;
            // Accepts forms such as "1200x600", "1200*600" or "1200 600"; tokens past the second
            // are ignored, and parsing uses the current culture.
            var parts = partSize.Split(new[] { 'x', 'X', '*', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2) return false;
            if (!double.TryParse(parts[0], out width)) return false;
            if (!double.TryParse(parts[1], out height)) return false;
            return width > 0 && height > 0;
        }

        private static double MeasurePerimeter(PathsD paths)
        {
            double total = 0;
            foreach (var p in paths)
            {
                // The index wraps to 0, so every path is measured as closed, including its final
                // edge back to the first point.
                for (int i = 0; i < p.Count; i++)
                {
                    var p1 = p[i];
                    var p2 = p[(i + 1) % p.Count];
                    total += Math.Sqrt(Math.Pow(p2.x - p1.x, 2) + Math.Pow(p2.y - p1.y, 2));
                }
            }
            return total;
        }

        #endregion

        #region DXF 清洗与转换核心

        /// <summary>
        /// 将激光切割零件 DXF 解析为 Clipper 多边形轮廓。
        /// 先经 WashDxf 剥离标注 / 文字 / 标题栏等图层并对重叠图元去重，
        /// 再将线 / 圆 / 弧 / 多段线离散化并按端点拼接为闭合 PathsD。
        /// </summary>
        public static Clipper2Lib.PathsD ConvertDxfToClipperPolygons(string dxfPath)
        {
            // Entities come back filtered by type and layer and with exact duplicates removed.
            var entities = WashDxf(dxfPath);
            var paths = new Clipper2Lib.PathsD();
            if (entities.Count == 0) return paths;

            var lines = new List<Tuple<PointD, PointD>>();

            foreach (var ent in entities)
            {
                if (ent is Circle circle)
                {
                    // 使用 72 段（5°）细分，保证圆形零件贴合切割轮廓。
                    var path = new PathD();
                    // Circles become complete 72-point rings directly and skip the endpoint
                    // stitching below.
                    int seg = 72;
                    for (int i = 0; i < seg; i++)
                    {
                        double ang = i * Math.PI * 2 / seg;
                        path.Add(new PointD(
                            circle.Center.X + circle.Radius * Math.Cos(ang),
                            circle.Center.Y + circle.Radius * Math.Sin(ang)));
                    }
                    paths.Add(path);
                }
                else if (ent is Line line)
                {
                    lines.Add(new Tuple<PointD, PointD>(
                        new PointD(line.StartPoint.X, line.StartPoint.Y),
                        new PointD(line.EndPoint.X, line.EndPoint.Y)));
                }
                else if (ent is Arc arc)
                {
                    // Arc angles are degrees, swept counter-clockwise from start to end. Example:
                    // 350° to 10° becomes 350° to 370°, a 20° sweep in 36 steps.
                    int segments = 36;
                    double startRad = arc.StartAngle * Math.PI / 180.0;
                    double endRad = arc.EndAngle * Math.PI / 180.0;
                    if (endRad < startRad) endRad += Math.PI * 2;
                    double deltaRad = (endRad - startRad) / segments;
                    PointD? prev = null;
                    for (int i = 0; i <= segments; i++)
                    {
                        double ang = startRad + deltaRad * i;
                        var pt = new PointD(
                            arc.Center.X + arc.Radius * Math.Cos(ang),
                            arc.Center.Y + arc.Radius * Math.Sin(ang));
                        if (prev.HasValue)
                            lines.Add(new Tuple<PointD, PointD>(prev.Value, pt));
                        prev = pt;
                    }
                }
                else if (ent is Polyline2D poly)
                {
                    // Only Polyline2D is flattened here; other entity types that pass WashDxf are
                    // ignored.
                    var vertices = poly.Vertexes.ToList();
                    for (int i = 0; i < vertices.Count - 1; i++)
                        AddPolylineSegment(lines, vertices[i], vertices[i + 1]);
                    if (poly.IsClosed && vertices.Count > 0)
                        AddPolylineSegment(lines, vertices.Last(), vertices.First());
                }
            }

            // 以容差做端点拼接，将碎裂的 Line 接成封闭环
            double tol = 0.01;
            // Greedy stitching: a chain starts from the first remaining segment and grows only
            // from its current end, taking any segment whose either end lies within 0.01 in x and
            // y and flipping it as needed. Each step rescans the list, so the cost is quadratic in
            // segment count.
            while (lines.Count > 0)
            {
                var path = new PathD();
                var first = lines[0];
                lines.RemoveAt(0);
                path.Add(first.Item1);
                var curr = first.Item2;
                path.Add(curr);
                bool grew = true;
                while (grew)
                {
                    grew = false;
                    for (int i = 0; i < lines.Count; i++)
                    {
                        var seg = lines[i];
                        if (Math.Abs(seg.Item1.x - curr.x) < tol && Math.Abs(seg.Item1.y - curr.y) < tol)
                        {
                            curr = seg.Item2; lines.RemoveAt(i); grew = true; break;
                        }
                        if (Math.Abs(seg.Item2.x - curr.x) < tol && Math.Abs(seg.Item2.y - curr.y) < tol)
                        {
                            curr = seg.Item1; lines.RemoveAt(i); grew = true; break;
                        }
                    }
                    if (grew) path.Add(curr);
                }
                // A chain counts as closed only when it comes back to its own first point; it
                // needs more than two points.
                bool closed = path.Count > 2
                    && Math.Abs(path[0].x - path[path.Count - 1].x) < tol
                    && Math.Abs(path[0].y - path[path.Count - 1].y) < tol;
                // The closing point duplicates the first and is dropped before the area check.
                if (closed)
                    path.RemoveAt(path.Count - 1);
                // Open chains, and closed chains that fold back on themselves with zero area, are
                // left out of the contours.
                if (closed && Clipper.Area(path) != 0) paths.Add(path);
            }
            return paths;
        }

        /// <summary>多段线的一段：凸度为 0 是直线；否则是圆弧，凸度 = tan(圆心角/4)，正值逆时针，同样细分为 36 段。</summary>
        private static void AddPolylineSegment(List<Tuple<PointD, PointD>> lines, Polyline2DVertex from, Polyline2DVertex to)
        {
            var start = new PointD(from.Position.X, from.Position.Y);
            var end = new PointD(to.Position.X, to.Position.Y);
            // Bulge 0 is a straight segment, so no arc is generated.
            if (from.Bulge == 0)
            {
                lines.Add(new Tuple<PointD, PointD>(start, end));
                return;
            }
            // 圆心在弦中点沿左法线偏移 弦长·(1−b²)/(4b) 处。
            double k = (1 - from.Bulge * from.Bulge) / (4 * from.Bulge);
            // Example: chord from (0,0) to (2,0) with bulge 1 (a half circle) gives k = 0 and
            // centre (1,0); radius 1.
            double cx = (start.x + end.x) / 2 - (end.y - start.y) * k;
            double cy = (start.y + end.y) / 2 + (end.x - start.x) * k;
            double radius = Math.Sqrt(Math.Pow(start.x - cx, 2) + Math.Pow(start.y - cy, 2));
            double startRad = Math.Atan2(start.y - cy, start.x - cx);
            // A negative bulge gives a negative sweep, so the arc runs clockwise.
            double sweepRad = 4 * Math.Atan(from.Bulge);
            int segments = 36;
            var prev = start;
            for (int i = 1; i <= segments; i++)
            {
                double ang = startRad + sweepRad * i / segments;
                // The last point snaps to the exact vertex so stitching finds the next segment
                // without rounding drift.
                var pt = i == segments ? end : new PointD(cx + radius * Math.Cos(ang), cy + radius * Math.Sin(ang));
                lines.Add(new Tuple<PointD, PointD>(prev, pt));
                prev = pt;
            }
        }

        /// <summary>
        /// AutoCAD 图纸清洗：只保留真正的几何切割线，
        /// 拦截标注 / 文字 / 填充图层与各类标题栏，并对精确重叠图元去重。
        /// 图纸缺失、被占用或格式损坏时抛 InvalidDataException（消息带文件名与原因）。
        /// </summary>
        public static List<EntityObject> WashDxf(string dxfPath)
        {
            var list = new List<EntityObject>();
            try
            {
                // Any exception, including a missing or locked file, is wrapped below with the
                // file name.
                var dxf = DxfDocument.Load(dxfPath);
                if (dxf == null) throw new InvalidDataException("不是有效的 DXF 图纸");

                // Signatures are per drawing and cover only lines, circles and arcs.
                var signatures = new HashSet<string>();
                foreach (var ent in dxf.Entities.All)
                {
                    // Text, dimensions, hatches, block inserts and points never describe a cut
                    // path.
                    if (ent is Text || ent is MText || ent is Dimension || ent is Hatch || ent is Insert || ent is Point)
                        continue;

                    // Layers are matched by case-insensitive substring, so any layer name
                    // containing one of these words is dropped.
                    string layerName = ent.Layer.Name.ToLower();
                    if (layerName.Contains("dim") || layerName.Contains("text") || layerName.Contains("title")
                        || layerName.Contains("frame") || layerName.Contains("am_bor") || layerName.Contains("defpoints"))
                        continue;

                    string sig = "";
                    if (ent is Line line)
                    {
                        // Coordinates are rounded to 0.01 for the signature; lines shorter than
                        // 0.1 after rounding are discarded.
                        double sx = Math.Round(line.StartPoint.X, 2), sy = Math.Round(line.StartPoint.Y, 2);
                        double ex = Math.Round(line.EndPoint.X, 2), ey = Math.Round(line.EndPoint.Y, 2);
                        if (Math.Sqrt(Math.Pow(ex - sx, 2) + Math.Pow(ey - sy, 2)) < 0.1)
                            continue;

                        // Ordering the endpoints makes a line and its reverse produce the same
                        // signature.
                        if (sx > ex || (sx == ex && sy > ey))
                        {
                            var tx = sx; var ty = sy; sx = ex; sy = ey; ex = tx; ey = ty;
                        }
                        sig = $"L_{sx}_{sy}_{ex}_{ey}";
                    }
                    else if (ent is Circle cir)
                    {
                        if (cir.Radius < 0.1) continue;
                        sig = $"C_{Math.Round(cir.Center.X, 2)}_{Math.Round(cir.Center.Y, 2)}_{Math.Round(cir.Radius, 2)}";
                    }
                    else if (ent is Arc arc)
                    {
                        if (arc.Radius < 0.1) continue;
                        // Arcs keep their angle order, since start and end define which side of
                        // the circle is drawn.
                        sig = $"A_{Math.Round(arc.Center.X, 2)}_{Math.Round(arc.Center.Y, 2)}_{Math.Round(arc.Radius, 2)}_{Math.Round(arc.StartAngle, 1)}_{Math.Round(arc.EndAngle, 1)}";
                    }

                    // Entities without a signature, such as polylines, are never de-duplicated.
                    if (!string.IsNullOrEmpty(sig))
                    {
                        if (signatures.Contains(sig)) continue;
                        signatures.Add(sig);
                    }
                    list.Add(ent);
                }
            }
            catch (Exception ex)
            {
                // 读不出的图纸要报出来，不能让零件悄悄从套排与报价里消失。
                throw new InvalidDataException($"{Path.GetFileName(dxfPath)} 读取失败：{ex.Message}", ex);
            }
            return list;
        }

        #endregion
    }
}
