namespace LaserQuotingApp
{
    /// <summary>
    /// 文件列表条目的类型：
    ///      File   文件
    ///      Folder 文件夹
    ///      Text   占位文本
    /// </summary>
    public enum VaultItemKind
    {
        /// <summary>
        /// Member order fixes the underlying values 0, 1, 2, so reordering changes any stored
        /// numbers.
        /// </summary>
        File,
        Folder,
        Text
    }
}
