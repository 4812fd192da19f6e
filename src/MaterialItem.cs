using System.Text.Json.Serialization;

namespace LaserQuotingApp
{
    /// <summary>
    /// 材料库条目：名称、密度、单价。
    /// </summary>
    public class MaterialItem
    {
        /// <summary>
        /// Shown in the combo box via ToString, so a null name displays as empty.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 密度
        /// </summary>
        public double Density { get; set; }

        /// <summary>
        /// 单价
        /// </summary>
        public double UnitPrice { get; set; }

        /// <summary>
        /// ComboBox展示标签：Name (密度: Density)。
        /// </summary>
        [JsonIgnore]
        public string DensityLabel => $"{Name} (密度: {Density})";

        public override string ToString() => Name;
    }
}
