/*
 * Wraps a VaultItem for list display, deriving an icon, a readable size and a local-time added
 * stamp from the item on every read, so the text follows later changes to the wrapped item.
 */
namespace LaserQuotingApp
{
    /// <summary>保险柜列表条目视图模型：展示用，不直接持久化。</summary>
    public sealed class VaultListItem
    {
        public VaultItem Item { get; }

        public string DisplayName => Item.DisplayName;

        public string KindIcon
        {
            get
            {
                switch (Item.Kind)
                {
                    case VaultItemKind.Folder:
                        return "📁";
                    case VaultItemKind.Text:
                        return "📄";
                    default:
                        return "🗎";
                }
            }
        }

        public string SizeText => FormatSize(Item.SizeBytes);

        public string AddedText => Item.AddedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm");

        public VaultListItem(VaultItem item)
        {
            Item = item;
        }

        /// <summary>
        /// Thresholds step by 1024: 1536 bytes gives "1.5 KB", while 3145728 gives "3 MB" because
        /// the "0.#" format drops a zero fraction.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024)
            {
                return $"{bytes} B";
            }
            if (bytes < 1024 * 1024)
            {
                return $"{bytes / 1024.0:0.#} KB";
            }
            return $"{bytes / 1024.0 / 1024.0:0.#} MB";
        }
    }
}
