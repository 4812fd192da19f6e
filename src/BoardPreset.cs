/*
 * Holds the board size in millimetres, the other hours and a note; a new instance defaults to a
 * 3000 × 1500 board.
 */
namespace LaserQuotingApp
{
    /// <summary>
    /// 板型预设：板长、板宽（mm）、其他工时（h）、备注。
    /// </summary>
    public class BoardPreset
    {
        public double BoardLength { get; set; } = 3000;
        public double BoardWidth { get; set; } = 1500;

        /// <summary>
        /// 其他工时（小时），按件数分摊到各零件的加工时长。
        /// </summary>
        public double OtherHours { get; set; }

        public string Note { get; set; } = string.Empty;
    }
}
