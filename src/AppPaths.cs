/*
 * Resolves a single data directory once, when the type is first used, and builds every data-file
 * path from it. It also copies legacy files from the program folder into that directory. Its
 * atomic writer replaces a file through a temporary copy. Each path property recombines DataRoot
 * on every access, so all of them follow whichever root was resolved, including the fallback.
 */
using System;
using System.IO;

namespace LaserQuotingApp
{
    /// <summary>
    /// 程序数据目录统一定义。
    ///
    /// ProcessData / BendOverrides / Security / CustomDensity 这些工艺、材料、授权数据
    /// 若写在 AppContext.BaseDirectory，一旦程序装在 C:\Program Files 这类需要管理员权限的目录，
    /// Directory.CreateDirectory / File.WriteAllText 会直接抛 UnauthorizedAccessException，
    /// 用户录入的配置会静默丢失。
    ///
    /// 因此统一写到 %ProgramData%\LaserQuotingApp\，拿不到 ProgramData 时回退到程序目录。
    /// BaseDirectory 里遗留的文件可通过 MigrateLegacyFile 搬过去，老用户原有的配置不会因为改了路径就「失忆」。
    /// </summary>
    public static class AppPaths
    {
        private const string FolderName = "LaserQuotingApp";

        /// <summary>
        /// Evaluated once by the static initializer; when the CommonApplicationData folder cannot
        /// be created, every path in this class points into the program directory instead.
        /// </summary>
        public static readonly string DataRoot = ResolveDataRoot();

        public const string ProcessDataFileName = "ProcessData.json";
        public const string BendOverrideFileName = "BendOverrides.json";
        public const string SecurityFileName = "Security.json";
        public const string CustomDensityFileName = "CustomDensity.json";
        public const string QuoteHistoryFileName = "QuoteHistory.json";
        public const string DongleKeysFileName = "DongleKeys.json";
        public const string BoardPresetsFileName = "BoardPresets.json";
        public const string LastMatrixInputFileName = "LastMatrixInput.json";
        public static string ProcessData => Path.Combine(DataRoot, ProcessDataFileName);
        public static string BendOverrides => Path.Combine(DataRoot, BendOverrideFileName);
        public static string Security => Path.Combine(DataRoot, SecurityFileName);
        public static string CustomDensity => Path.Combine(DataRoot, CustomDensityFileName);
        public static string QuoteHistory => Path.Combine(DataRoot, QuoteHistoryFileName);
        public static string BoardPresets => Path.Combine(DataRoot, BoardPresetsFileName);
        public static string LastMatrixInput => Path.Combine(DataRoot, LastMatrixInputFileName);
        public static string DongleKeys => Path.Combine(DataRoot, DongleKeysFileName);

        private static string ResolveDataRoot()
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), FolderName);
                // Creating the folder here means any failure to create it lands in the catch,
                // selecting the fallback before any file is written.
                _ = Directory.CreateDirectory(root);
                return root;
            }
            catch
            {
                // ProgramData 不可用时退回程序目录，至少别崩溃。
                return AppContext.BaseDirectory;
            }
        }

        /// <summary>
        /// 把旧版（BaseDirectory 下）那份数据文件搬到新目录——只在新目录里没有同名文件时才动，
        /// 绝不覆盖用户在新目录产生过的新数据；旧文件保留作备份。
        /// </summary>
        public static void MigrateLegacyFile(string fileName)
        {
            try
            {
                string target = Path.Combine(DataRoot, fileName);
                if (File.Exists(target))
                {
                    // An existing file in the new directory always wins, so later runs never
                    // overwrite data written after the first migration.
                    return;
                }

                string legacy = Path.Combine(AppContext.BaseDirectory, fileName);
                // The path comparison ignores case, as Windows paths do, and guards against
                // copying a file onto itself when DataRoot has fallen back to the program
                // directory.
                if (!File.Exists(legacy) || string.Equals(legacy, target, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // File.Copy is called without overwrite, so if a target appears between the check
                // and the copy, it throws and the catch ignores it; the legacy file stays in
                // place.
                File.Copy(legacy, target);
            }
            catch
            {
                // ignore：搬迁是锦上添花，搬不过去就下次继续
            }
        }

        /// <summary>
        /// 原子写：先写临时文件再替换，避免「写到一半被打断」留下一份半截 JSON。
        /// </summary>
        public static void WriteAtomic(string path, string content)
        {
            // The temporary file sits beside the target so that File.Replace and File.Move operate
            // within one volume.
            string tmp = path + ".tmp";
            // UTF8Encoding(false) writes the content without a byte-order mark.
            File.WriteAllText(tmp, content, new System.Text.UTF8Encoding(false));
            if (File.Exists(path))
            {
                // The old content is kept as path.bak, and any earlier .bak is replaced. Unlike
                // MigrateLegacyFile, exceptions here propagate to the caller.
                File.Replace(tmp, path, path + ".bak");
            }
            else
            {
                File.Move(tmp, path);
            }
        }
    }
}
