/*
 * Stores an access code only as a salted PBKDF2-SHA256 hash in the JSON file at AppPaths.Security
 * and checks candidates against it. Each property and Verify rereads the file, so a reset is seen
 * at once. Within this class, ResetPassword is the only writer, and it replaces the whole file.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace LaserQuotingApp
{
    /// <summary>
    /// 加密空间授权码：只存加盐哈希（PBKDF2-SHA256）与最后一次重置时间，不存授权码本身。
    /// 没有出厂默认码，未设定前一律验证失败。
    /// </summary>
    public static class SecurityStore
    {
        private const int SaltBytes = 16;
        private const int HashBytes = 32;
        /// <summary>
        /// Changing Iterations or HashBytes makes hashes already on disk stop matching; the salt is
        /// read back from the file, so SaltBytes only affects later resets.
        /// </summary>
        private const int Iterations = 100_000;

        public static bool IsInitialized => Read() is { } file && IsSet(file);

        /// <summary>最后一次设定 / 重置的时间（yyyy-MM-dd HH:mm:ss），从未设定时为空。</summary>
        public static string LastResetTime => Read()?.LastResetTime ?? string.Empty;

        public static bool Verify(string code)
        {
            SecurityFile? file = Read();
            // With no file, or an empty salt or hash, nothing verifies, including an empty code.
            if (file == null || !IsSet(file)) return false;
            try
            {
                byte[] expected = Convert.FromBase64String(file.Hash);
                // A null code is hashed as an empty string.
                byte[] actual = Derive(code ?? string.Empty, Convert.FromBase64String(file.Salt));
                // Compares in constant time; arrays of different lengths give false.
                return CryptographicOperations.FixedTimeEquals(expected, actual);
            }
            catch
            {
                // Reached when the stored salt or hash is not valid Base64.
                return false;
            }
        }

        /// <summary>换新盐、存新哈希并记下重置时间；写盘失败返回 false。</summary>
        public static bool ResetPassword(string newCode)
        {
            try
            {
                // A fresh salt each time, so resetting to the same code still stores a different
                // hash.
                byte[] salt = RandomNumberGenerator.GetBytes(SaltBytes);
                var file = new SecurityFile
                {
                    Salt = Convert.ToBase64String(salt),
                    Hash = Convert.ToBase64String(Derive(newCode, salt)),
                    LastResetTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                };
                AppPaths.WriteAtomic(AppPaths.Security, JsonSerializer.Serialize(file, GlobalDatabase.JsonOptions));
                return true;
            }
            catch
            {
                // Also reached for a null newCode, which Pbkdf2 rejects.
                return false;
            }
        }

        private static byte[] Derive(string code, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(code, salt, Iterations, HashAlgorithmName.SHA256, HashBytes);

        private static bool IsSet(SecurityFile file) => file.Salt.Length > 0 && file.Hash.Length > 0;

        private static SecurityFile? Read()
        {
            AppPaths.MigrateLegacyFile(AppPaths.SecurityFileName);
            try
            {
                return File.Exists(AppPaths.Security)
                    ? JsonSerializer.Deserialize<SecurityFile>(File.ReadAllText(AppPaths.Security), GlobalDatabase.JsonOptions)
                    : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Security.json 的落库格式。
    /// </summary>
    public class SecurityFile
    {
        public string Salt { get; set; } = string.Empty;
        public string Hash { get; set; } = string.Empty;
        public string LastResetTime { get; set; } = string.Empty;
    }
}
