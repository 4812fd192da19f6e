/*
 * Holds what a nesting run produces and what QuoteCalculator and the report read: one placement
 * per piece, the geometry of each part keyed by name, shortfalls, and totals of area and length.
 * Placements are linked to geometries only through the part name.
 */
using System.Collections.Generic;
using Clipper2Lib;

namespace LaserQuotingApp
{
    /// <summary>
    /// 板材套排结果：用板数、每件的落位、各零件几何与汇总指标。
    /// </summary>
    public class NestingResult
    {
        /// <summary>
        /// Counts the distinct sheet indices used by placements, which need not equal the highest
        /// index plus one.
        /// </summary>
        public int Sheets { get; set; }
        public List<NestedRect> PlacedRects { get; set; } = new();
        /// <summary>有零件在任何允许方向上都放不进板材可用区。</summary>
        public bool HasOversizedPart { get; set; }
        /// <summary>
        /// Keyed by part name. QuoteCalculator makes one cost line per entry and matches placements
        /// to it by the same name.
        /// </summary>
        public Dictionary<string, PartGeometry> PartGeometries { get; set; } = new();
        /// <summary>零件名 → 没能排进去的件数（只记正数）。</summary>
        public Dictionary<string, int> Shortfalls { get; set; } = new();
        /// <summary>已排零件净面积合计（mm²）。</summary>
        public double TotalNetArea { get; set; }
        /// <summary>已排零件外包矩形面积合计（mm²）。</summary>
        public double TotalRectArea { get; set; }
        /// <summary>已排零件切割长度合计（m）。</summary>
        public double TotalLength { get; set; }
        public int TotalParts { get; set; }
        public string StrategyName { get; set; } = string.Empty;
    }

    /// <summary>
    /// 一件零件在板上的落位：SheetIndex 从 0 起，X/Y 为距板角的 mm，宽高为摆放后的占位。
    /// </summary>
    public class NestedRect
    {
        public string? PartName { get; set; }
        public int SheetIndex { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>是否转了 90° 摆放。</summary>
        public bool Rotated { get; set; }
    }

    /// <summary>
    /// 零件几何：DXF 轮廓、面积、最小外接矩形、可挂板的内孔与旋转约束。
    /// </summary>
    public class PartGeometry
    {
        public string? Name { get; set; }
        public int Quantity { get; set; }
        /// <summary>
        /// One closed path per cut contour; the number of paths is charged as the number of pierces
        /// per piece.
        /// </summary>
        public PathsD Contours { get; set; } = new();
        /// <summary>净面积（mm²，已扣孔）。</summary>
        public double NetArea { get; set; }
        /// <summary>外轮廓面积（mm²）。</summary>
        public double OuterArea { get; set; }
        public List<HoleSlot> HoleSlots { get; set; } = new();
        /// <summary>最小外接矩形宽（mm）。</summary>
        public double Width { get; set; }
        /// <summary>最小外接矩形高（mm）。</summary>
        public double Height { get; set; }
        public double CutLengthMeters { get; set; }
        /// <summary>
        /// Only FreeOrthogonal lets the packer try a 90° turn; any other value keeps the drawn
        /// direction.
        /// </summary>
        public RotationConstraint RotationRule { get; set; }
    }

    /// <summary>
    /// 零件内孔里可挂板的矩形，偏移量从零件外包矩形的角算起（mm）。
    /// </summary>
    public class HoleSlot
    {
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
