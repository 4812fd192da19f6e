namespace LaserQuotingApp.Models
{
    /// <summary>
    /// 余料库条目：随 ProcessData.json 读写，暂无字段。
    /// </summary>
    public class RemnantItem
    {
    }
}
