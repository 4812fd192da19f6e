/*
 * Scrap library entry holding a name and a unit price. ToString returns the name.
 */
namespace LaserQuotingApp
{
    /// <summary>
    /// 废料库条目：名称、单价。
    /// </summary>
    public class ScrapItem
    {
        public string Name { get; set; }

        public double UnitPrice { get; set; }

        public override string ToString() => Name;
    }
}
