// 替身：代替 NuGet 上取不到的 netDxf 包的图元类型，只有 IntelligentNestingEngine 读到的成员。
namespace netDxf.Entities
{
    public abstract class EntityObject
    {
        public Layer Layer { get; } = new();
    }

    public class Line : EntityObject
    {
        /// <summary>
        /// Points are Vector2 here; in netDxf a Line's StartPoint and EndPoint are Vector3, so this
        /// stub carries no Z.
        /// </summary>
        public Vector2 StartPoint { get; set; }
        public Vector2 EndPoint { get; set; }
    }

    public class Circle : EntityObject
    {
        public Vector2 Center { get; set; }
        public double Radius { get; set; }
    }

    /// <summary>圆弧，起止角为度。</summary>
    public class Arc : EntityObject
    {
        public Vector2 Center { get; set; }
        public double Radius { get; set; }
        public double StartAngle { get; set; }
        public double EndAngle { get; set; }
    }

    /// <summary>LWPOLYLINE 轻量多段线。</summary>
    public class Polyline2D : EntityObject
    {
        public List<Polyline2DVertex> Vertexes { get; } = new();
        public bool IsClosed { get; set; }
    }

    public class Polyline2DVertex
    {
        public Vector2 Position { get; set; }
        /// <summary>到下一顶点这段的凸度 tan(θ/4)：0 为直线，正值逆时针。</summary>
        public double Bulge { get; set; }
    }

    // 以下图元只用到图层，清洗时整类剔除。
    public class Text : EntityObject { }
    public class MText : EntityObject { }
    public class Dimension : EntityObject { }
    public class Hatch : EntityObject { }
    public class Insert : EntityObject { }
    public class Point : EntityObject { }
}
