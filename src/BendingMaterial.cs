using System.Text.Json.Serialization;

namespace LaserQuotingApp
{
    /// <summary>
    /// 折弯材料：名称、材料系数 K、是否系统默认。
    /// </summary>
    public class BendingMaterial
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// 材料系数 K，折弯吨位按它放大或缩小。
        /// </summary>
        public double KFactor { get; set; }

        /// <summary>
        /// 系统默认材料不可删除。
        /// </summary>
        public bool IsSystemDefault { get; set; }

        /// <summary>
        /// ComboBox展示标签：Name (K=KFactor)。
        /// </summary>
        [JsonIgnore]
        public string DisplayLabel => $"{Name} (K={KFactor})";
    }
}
