/*
 * Holds one process entry: a cutting rate, a per-pierce fee, and a thickness that defaults to 1.0.
 * ToString shows Name.
 */
namespace LaserQuotingApp
{
    /// <summary>
    /// 工艺条目：Name（名称）、Rate（切割费单价）、PierceFee（穿孔费）。
    /// </summary>
    public class RateItem
    {
        public string Name { get; set; }
        public double Rate { get; set; }
        public double PierceFee { get; set; }
        /// <summary>
        /// 工艺条目对应厚度（mm）。
        /// </summary>
        public double Thickness { get; set; } = 1.0;

        public override string ToString() => Name;
    }
}
