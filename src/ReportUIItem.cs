namespace LaserQuotingApp
{
    /// <summary>
    /// 报表表格中一行的展示数据
    /// </summary>
    public class ReportUIItem
    {
        /// <summary>
        /// Rows hold preformatted strings, so sorting by these columns sorts text, not numbers.
        /// </summary>
        public int Rank { get; set; }
        public string PartName { get; set; }
        
        public string OuterUtilization { get; set; }   // 外包围利用率
        public string NetUtilization { get; set; }     // 真实面积利用率
        
        /// <summary>
        /// 处理时长
        /// </summary>
        public string ProcessingTime { get; set; }     // 加工时长
        
        public int Sheets { get; set; }                // 物料：用了几张板
        
        /// <summary>
        /// 板内算几件
        /// </summary>
        public string NestedParts { get; set; }        // 装图：一块板上摆了几件
        
        /// <summary>
        /// 毛利
        /// </summary>
        public string ProfitPerHour { get; set; }      // 毛利/时
        
        /// <summary>
        /// Unit price and net weight share one preformatted cell.
        /// </summary>
        public string UnitPriceNetWeight { get; set; } // 单价 / 净重
        /// <summary>
        /// 整板摊薄单价
        /// </summary>
        public string WholeBoardAmortizedUnitPrice { get; set; }
    }
}
