/*
 * Writes throwaway ASCII DXF files for the nesting tests and removes the data files that the app
 * tests create. Entity renders one entity as group-code and value line pairs, and WriteDxf wraps
 * any number of them in a bare ENTITIES section with no HEADER or TABLES.
 */
using System.Globalization;

// 测试会读写 AppPaths.DataRoot 与 LocalApplicationData 下的真实文件，必须串行执行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LaserQuotingApp.Tests
{
    /// <summary>测试用的小工具：写 ASCII DXF、删掉测试写过的数据文件。</summary>
    internal static class TestFiles
    {
        public static string WriteDxf(params string[] entities)
        {
            // Gets a fresh name on each call; callers delete the file themselves.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".dxf");
            File.WriteAllText(path, "0\nSECTION\n2\nENTITIES\n" + string.Concat(entities) + "0\nENDSEC\n0\nEOF\n");
            return path;
        }

        public static string Line(double x1, double y1, double x2, double y2, string layer = "0")
            => Entity("LINE", layer, (10, x1), (20, y1), (11, x2), (21, y2));

        public static string Circle(double cx, double cy, double r)
            => Entity("CIRCLE", "0", (10, cx), (20, cy), (40, r));

        /// <summary>闭合的 LWPOLYLINE 矩形。</summary>
        public static string Rectangle(double x, double y, double w, double h)
            => Entity("LWPOLYLINE", "0", (70, 1), (10, x), (20, y), (10, x + w), (20, y), (10, x + w), (20, y + h), (10, x), (20, y + h));

        /// <summary>
        /// Group 0 gives the type and group 8 the layer. Invariant culture keeps '.' as the decimal
        /// point on any locale, so Circle(50, 25, 10) gives
        /// "0\nCIRCLE\n8\n0\n10\n50\n20\n25\n40\n10\n".
        /// </summary>
        public static string Entity(string type, string layer, params (int Code, double Value)[] groups)
            => $"0\n{type}\n8\n{layer}\n" + string.Concat(groups.Select(g => $"{g.Code}\n{g.Value.ToString(CultureInfo.InvariantCulture)}\n"));

        /// <summary>删除数据文件及 WriteAtomic 留下的 .bak / .tmp。</summary>
        public static void Delete(params string[] paths)
        {
            foreach (string path in paths)
            {
                foreach (string file in new[] { path, path + ".bak", path + ".tmp" })
                {
                    if (File.Exists(file)) File.Delete(file);
                }
            }
        }
    }
}
