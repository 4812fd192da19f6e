using System.Windows.Media;

namespace LaserQuotingApp
{
    /// <summary>
    /// 零件在 UI 中展示所需的数据快照
    /// </summary>
    public class PartUIItem
    {
        /// <summary>
        /// Source file of the part, kept beside the display strings so the item can be traced back
        /// to its file.
        /// </summary>
        public string FilePath { get; set; }
        public string Name { get; set; }
        public string GeometryInfo { get; set; }
        public int Quantity { get; set; }
        
        // 在界面上显示的缩略图
        public ImageSource Thumbnail { get; set; }
        /// <summary>
        /// Actual outline of the part, kept apart from the raster thumbnail so it can be drawn at
        /// any scale.
        /// </summary>
        public Geometry TrueShape { get; set; }

        /// <summary>
        /// 零件尺寸，展示用字符串
        /// </summary>
        public string PartSize { get; set; }

        /// <summary>
        /// 零件面积(mm²) 展示字符串
        /// </summary>
        public string PartArea { get; set; }

        /// <summary>
        /// 切割长度，展示字符串
        /// </summary>
        public string CutLength { get; set; }

        /// <summary>
        /// 穿孔数（单个零件）
        /// </summary>
        public int PierceCount { get; set; }
        
        /// <summary>
        /// 用户是否手动调整布局
        /// </summary>
        public bool HasManualLayout { get; set; }
        
        /// <summary>
        /// Flag only; this class holds no check that sets it, so whoever builds the item must set
        /// it.
        /// </summary>
        public bool HasTechDataWarning { get; set; }

        /// <summary>
        /// 是否为「选中」状态。
        /// </summary>
        public bool IsSelected { get; set; }

        /// <summary>
        /// 选中态发光色
        /// </summary>
        public Color AccentColor { get; set; } = Color.FromRgb(0, 255, 255); // 青色
    }
}
