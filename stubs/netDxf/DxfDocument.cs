// 替身：代替 NuGet 上取不到的 netDxf 包，只提供 IntelligentNestingEngine 用到的成员。
// 读 ASCII DXF（组码 / 值 两行一对）的 ENTITIES 段，按文件顺序给出图元。
using System.Globalization;
using netDxf.Entities;

namespace netDxf
{
    /// <summary>二维坐标。</summary>
    public readonly record struct Vector2(double X, double Y);

    /// <summary>图层，只有名称。</summary>
    public class Layer
    {
        public string Name { get; set; } = "0";
    }

    /// <summary>图纸中的图元集合。</summary>
    public class DrawingEntities
    {
        public List<EntityObject> All { get; } = new();
    }

    public class DxfDocument
    {
        public DrawingEntities Entities { get; } = new();

        /// <summary>读取 ASCII DXF；文件读不了或组码不是整数时抛异常。</summary>
        public static DxfDocument Load(string path)
        {
            // Reads the file only as text lines in code/value pairs, so a binary DXF, which netDxf
            // can load, fails here.
            string[] lines = File.ReadAllLines(path);
            var pairs = new List<(int Code, string Value)>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                pairs.Add((int.Parse(lines[i].Trim(), CultureInfo.InvariantCulture), lines[i + 1].Trim()));
            }

            var doc = new DxfDocument();
            bool inEntities = false;
            for (int i = 0; i < pairs.Count; i++)
            {
                var (code, value) = pairs[i];
                if (code != 0) continue;
                if (value == "SECTION")
                {
                    inEntities = i + 1 < pairs.Count && pairs[i + 1] == (2, "ENTITIES");
                    continue;
                }
                if (value == "ENDSEC" || value == "EOF")
                {
                    inEntities = false;
                    continue;
                }
                if (!inEntities) continue;

                int end = i + 1;
                while (end < pairs.Count && pairs[end].Code != 0) end++;
                var entity = Build(value, pairs.GetRange(i + 1, end - i - 1));
                if (entity != null) doc.Entities.All.Add(entity);
                i = end - 1;
            }
            return doc;
        }

        private static EntityObject? Build(string type, List<(int Code, string Value)> groups)
        {
            double Get(int code) => groups.Where(g => g.Code == code)
                .Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture)).FirstOrDefault();

            // Only these types are built. Others that netDxf reads, such as ELLIPSE or SPLINE, are
            // dropped. TEXT, MTEXT, DIMENSION, HATCH, INSERT and POINT come back empty, with no
            // block contents behind an INSERT.
            EntityObject? entity = type switch
            {
                "LINE" => new Line { StartPoint = new Vector2(Get(10), Get(20)), EndPoint = new Vector2(Get(11), Get(21)) },
                "CIRCLE" => new Circle { Center = new Vector2(Get(10), Get(20)), Radius = Get(40) },
                "ARC" => new Arc { Center = new Vector2(Get(10), Get(20)), Radius = Get(40), StartAngle = Get(50), EndAngle = Get(51) },
                "LWPOLYLINE" => BuildPolyline(groups),
                "TEXT" => new Text(),
                "MTEXT" => new MText(),
                "DIMENSION" => new Dimension(),
                "HATCH" => new Hatch(),
                "INSERT" => new Insert(),
                "POINT" => new Point(),
                _ => null
            };
            if (entity != null)
            {
                entity.Layer.Name = groups.FirstOrDefault(g => g.Code == 8).Value ?? "0";
            }
            return entity;
        }

        private static Polyline2D BuildPolyline(List<(int Code, string Value)> groups)
        {
            var poly = new Polyline2D();
            double x = 0;
            foreach (var (code, value) in groups)
            {
                double number = code is 10 or 20 or 42 or 70 ? double.Parse(value, CultureInfo.InvariantCulture) : 0;
                if (code == 10) x = number;
                else if (code == 20) poly.Vertexes.Add(new Polyline2DVertex { Position = new Vector2(x, number) });
                else if (code == 42 && poly.Vertexes.Count > 0) poly.Vertexes[^1].Bulge = number;
                else if (code == 70) poly.IsClosed = ((int)number & 1) != 0;
            }
            return poly;
        }
    }
}
