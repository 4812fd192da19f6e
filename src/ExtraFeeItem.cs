namespace LaserQuotingApp.Models
{
    /// <summary>
    /// 附加费条目：名称、金额、计费方式。
    /// </summary>
    public class ExtraFeeItem
    {
        public string FeeName { get; set; } = string.Empty;

        /// <summary>
        /// 金额
        /// </summary>
        public double UnitAmount { get; set; }

        /// <summary>
        /// 计费方式：「按单笔订单」每单收一次，「按零件件数」按零件件数计。
        /// </summary>
        public string FeeType { get; set; } = string.Empty;
    }
}
