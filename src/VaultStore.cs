/*
 * Stores files, folders and text snippets in an encrypted directory under local application data.
 * Each entry's bytes are AES-encrypted into a blob named by its Id. A JSON index of entry metadata
 * is encrypted into its own file, and every action appends a plain JSON line to an audit log.
 * Callers load the index once with a key, then pass that same index and key to each add, update or
 * remove; these change the in-memory list and then rewrite the whole index. Folders pass through a
 * temporary zip in both directions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LaserQuotingApp
{
    /// <summary>
    /// 保险柜条目。以 Id 命名的二进制密文寄存于 Vault 目录；
    /// 索引文件与单条目文件均为 AES 密文，密钥为应用内置的固定密钥。
    /// </summary>
    public sealed class VaultItem
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");

        public string DisplayName { get; set; } = string.Empty;

        public string Extension { get; set; } = string.Empty;

        public VaultItemKind Kind { get; set; }

        /// <summary>
        /// Holds the plaintext length, or the zip length for folders, not the size of the encrypted
        /// blob.
        /// </summary>
        public long SizeBytes { get; set; }

        public DateTime AddedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>保险柜索引模型。</summary>
    public sealed class VaultIndex
    {
        /// <summary>JSON 反序列化要求无参构造函数，必须保留。</summary>
        public VaultIndex() { }

        public List<VaultItem> Items { get; set; } = new List<VaultItem>();
    }

    /// <summary>单条动作日志，按 JSONL 追加落盘。</summary>
    public sealed class VaultLogEntry
    {
        public DateTime TimestampUtc { get; set; }

        public string Action { get; set; } = string.Empty;

        public string ItemName { get; set; } = string.Empty;
    }

    /// <summary>保险柜持久化：固定密钥 AES 加密；不监控原文件，文件夹走临时 zip 归档。</summary>
    public static class VaultStore
    {
        /// <summary>
        /// 应用内置种子串，经 SHA256 导出保险柜固定密钥。
        /// 任何改动都会使已存盘条目失去解密能力。
        /// </summary>
        private static readonly byte[] FixedKey = SHA256.HashData(
            Encoding.UTF8.GetBytes("VAULT_KEY_SEED_PLACEHOLDER"));

        /// <summary>
        /// 返回内置的保险柜固定密钥副本（不需要任何用户输入）。
        /// 返回副本以防止上层逻辑篡改。
        /// </summary>
        public static byte[] GetKey()
        {
            return (byte[])FixedKey.Clone();
        }

        // ---- 路径 ----

        private static string VaultDir
        {
            get
            {
                // Every access rebuilds the path and creates the directory if it is missing, so
                // callers need no setup step before the first read or write.
                var dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LaserQuotingApp", "Vault");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        private static string IndexPath => Path.Combine(VaultDir, "index.dat");

        private static string BlobPath(string id) => Path.Combine(VaultDir, id + ".bin");

        // ---- 索引 ----

        public static VaultIndex LoadIndex(byte[] key)
        {
            if (!File.Exists(IndexPath))
            {
                return new VaultIndex();
            }
            try
            {
                // A wrong key usually fails padding removal in DecryptBytes, a file shorter than
                // 16 bytes fails the IV copy, and bad JSON fails deserialization; all three end up
                // wrapped below.
                var cipher = File.ReadAllBytes(IndexPath);
                var plain = DecryptBytes(key, cipher);
                // A stored literal JSON null deserializes to null and is treated as an empty
                // index.
                return JsonSerializer.Deserialize<VaultIndex>(plain) ?? new VaultIndex();
            }
            catch (Exception ex)
            {
                // 读不出的索引不能当成空的：否则下一次增删会用空索引盖掉全部条目。
                throw new InvalidDataException("加密空间索引读取失败：" + ex.Message, ex);
            }
        }

        public static void SaveIndex(byte[] key, VaultIndex index)
        {
            var json = JsonSerializer.SerializeToUtf8Bytes(index);
            var cipher = EncryptBytes(key, json);
            Directory.CreateDirectory(VaultDir);
            File.WriteAllBytes(IndexPath, cipher);
        }

        // ---- 条目操作 ----

        public static VaultItem AddFile(byte[] key, VaultIndex index, string filePath)
        {
            var data = File.ReadAllBytes(filePath);
            var cipher = EncryptBytes(key, data);
            var item = new VaultItem
            {
                DisplayName = Path.GetFileName(filePath),
                Kind = VaultItemKind.File,
                Extension = Path.GetExtension(filePath),
                SizeBytes = data.Length
            };
            // The blob is written before the item enters the index, so an index entry always
            // points at a blob already on disk.
            File.WriteAllBytes(BlobPath(item.Id), cipher);
            index.Items.Add(item);
            // Saving rewrites the index from every item in the caller's list, so callers must pass
            // the index they loaded, not a new one.
            SaveIndex(key, index);
            AppendLog("添加文件", item.DisplayName);
            return item;
        }

        public static VaultItem AddFolder(byte[] key, VaultIndex index, string folderPath)
        {
            var tempZip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            try
            {
                // With includeBaseDirectory false, the folder's contents sit at the zip root, so
                // extraction places them directly in the chosen destination rather than in a
                // nested folder.
                ZipFile.CreateFromDirectory(folderPath, tempZip, CompressionLevel.Optimal, includeBaseDirectory: false);
                var data = File.ReadAllBytes(tempZip);
                var cipher = EncryptBytes(key, data);
                var item = new VaultItem
                {
                    DisplayName = new DirectoryInfo(folderPath).Name,
                    Kind = VaultItemKind.Folder,
                    Extension = string.Empty,
                    SizeBytes = data.Length
                };
                File.WriteAllBytes(BlobPath(item.Id), cipher);
                index.Items.Add(item);
                SaveIndex(key, index);
                AppendLog("添加文件夹", item.DisplayName);
                return item;
            }
            finally
            {
                // Cleanup errors are ignored so they cannot hide an exception from the zip or
                // write steps, or fail an add that succeeded.
                try
                {
                    if (File.Exists(tempZip))
                    {
                        File.Delete(tempZip);
                    }
                }
                catch { }
            }
        }

        public static VaultItem AddText(byte[] key, VaultIndex index, string displayName, string text)
        {
            // A null text is stored as a 0-byte entry; its blob is then a 16-byte IV plus one
            // 16-byte padding block.
            var data = Encoding.UTF8.GetBytes(text ?? string.Empty);
            var cipher = EncryptBytes(key, data);
            var item = new VaultItem
            {
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? "未命名文本" : displayName.Trim(),
                Kind = VaultItemKind.Text,
                Extension = ".txt",
                SizeBytes = data.Length
            };
            File.WriteAllBytes(BlobPath(item.Id), cipher);
            index.Items.Add(item);
            SaveIndex(key, index);
            AppendLog("添加文本", item.DisplayName);
            return item;
        }

        public static string ReadText(byte[] key, VaultItem item)
        {
            var cipher = File.ReadAllBytes(BlobPath(item.Id));
            var data = DecryptBytes(key, cipher);
            // The log entry is written only after decryption succeeds, so a failed read records no
            // view.
            var text = Encoding.UTF8.GetString(data);
            AppendLog("查看文本", item.DisplayName);
            return text;
        }

        public static void UpdateText(byte[] key, VaultIndex index, VaultItem item, string newText)
        {
            var data = Encoding.UTF8.GetBytes(newText ?? string.Empty);
            var cipher = EncryptBytes(key, data);
            // The item keeps its Id, so the blob is overwritten in place and only SizeBytes
            // changes in the index. The item must be the instance held in index.Items for the
            // saved index to show the new size.
            File.WriteAllBytes(BlobPath(item.Id), cipher);
            item.SizeBytes = data.Length;
            SaveIndex(key, index);
            AppendLog("修改文本", item.DisplayName);
        }

        /// <summary>条目的"取出"：文件夹经临时 zip 解密还原后解压至目标目录，其余直接写入目标文件。</summary>
        public static void ExtractItem(byte[] key, VaultItem item, string destPath)
        {
            var cipher = File.ReadAllBytes(BlobPath(item.Id));
            var data = DecryptBytes(key, cipher);

            if (item.Kind == VaultItemKind.Folder)
            {
                var tempZip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
                try
                {
                    File.WriteAllBytes(tempZip, data);
                    Directory.CreateDirectory(destPath);
                    // overwriteFiles true replaces same-named files already in destPath and leaves
                    // other files there untouched.
                    ZipFile.ExtractToDirectory(tempZip, destPath, overwriteFiles: true);
                }
                finally
                {
                    try
                    {
                        if (File.Exists(tempZip))
                        {
                            File.Delete(tempZip);
                        }
                    }
                    catch { }
                }
            }
            else
            {
                File.WriteAllBytes(destPath, data);
            }

            AppendLog(item.Kind == VaultItemKind.Folder ? "取出文件夹" : "取出文件", item.DisplayName);
        }

        public static void RemoveItem(byte[] key, VaultIndex index, VaultItem item)
        {
            // Matching is by Id, so a different instance with the same Id also works. The index is
            // saved before the delete, so a blob that cannot be deleted stays on disk
            // unreferenced, and no index entry is left without a blob.
            index.Items.RemoveAll(x => x.Id == item.Id);
            SaveIndex(key, index);
            try
            {
                File.Delete(BlobPath(item.Id));
            }
            catch { }
            AppendLog("删除条目", item.DisplayName);
        }

        // ---- 动作日志 ----

        private static string LogPath => Path.Combine(VaultDir, "audit.log");

        private static void AppendLog(string action, string itemName)
        {
            // Every exception is swallowed, so an audit write never fails the vault operation that
            // called it.
            try
            {
                Directory.CreateDirectory(VaultDir);
                var entry = new VaultLogEntry
                {
                    TimestampUtc = DateTime.UtcNow,
                    Action = action,
                    ItemName = itemName
                };
                var line = JsonSerializer.Serialize(entry);
                // The log is plain UTF-8 text with one JSON object per line, which ReadLogEntries
                // parses line by line.
                File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>读取全部动作日志，按写入顺序返回（最新在末尾）。</summary>
        public static List<VaultLogEntry> ReadLogEntries()
        {
            var list = new List<VaultLogEntry>();
            if (!File.Exists(LogPath))
            {
                return list;
            }
            foreach (var line in File.ReadLines(LogPath))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }
                try
                {
                    var entry = JsonSerializer.Deserialize<VaultLogEntry>(line);
                    if (entry != null)
                    {
                        list.Add(entry);
                    }
                }
                catch { }
            }
            return list;
        }

        // ---- AES 密文工具 ----

        private static byte[] EncryptBytes(byte[] key, byte[] plain)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                // A new random IV is made on each call, so encrypting the same data twice gives
                // different blobs.
                aes.GenerateIV();
                using (var enc = aes.CreateEncryptor())
                {
                    var encBytes = enc.TransformFinalBlock(plain, 0, plain.Length);
                    // The blob holds the IV followed by the ciphertext. For example, 20 plaintext
                    // bytes pad to 32, giving a 16 + 32 = 48 byte blob.
                    var combined = new byte[aes.IV.Length + encBytes.Length];
                    Buffer.BlockCopy(aes.IV, 0, combined, 0, aes.IV.Length);
                    Buffer.BlockCopy(encBytes, 0, combined, aes.IV.Length, encBytes.Length);
                    return combined;
                }
            }
        }

        private static byte[] DecryptBytes(byte[] key, byte[] blob)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                const int ivLen = 16; // AES-256-CBC IV 固定 128 bit（16 字节）
                var iv = new byte[ivLen];
                // Takes the IV from the first 16 bytes that EncryptBytes wrote; the rest of the
                // blob is ciphertext.
                Buffer.BlockCopy(blob, 0, iv, 0, ivLen);
                aes.IV = iv;
                using (var dec = aes.CreateDecryptor())
                {
                    // GetKey always returns the same bytes, so a blob written in any run can be
                    // decrypted with the key from any later run.
                    return dec.TransformFinalBlock(blob, ivLen, blob.Length - ivLen);
                }
            }
        }
    }
}
