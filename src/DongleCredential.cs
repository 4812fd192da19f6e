/*
 * Plain data for one dongle's credentials; properties missing from the JSON stay empty rather than
 * null.
 */
namespace LaserQuotingApp
{
    /// <summary>
    /// 一把加密狗登记的凭据：ApiKey、用户密码、管理员密码、备注。
    /// </summary>
    public class DongleCredential
    {
        public string ApiKey { get; set; } = string.Empty;
        public string UserPassword { get; set; } = string.Empty;
        public string AdminPassword { get; set; } = string.Empty;
        public string Note { get; set; } = string.Empty;
    }
}
