/*
 * Reads and writes the dongle credential file keyed by hardware ID, and can fetch a credential
 * from the configured server. Every call rereads the file after MigrateLegacyFile, so nothing is
 * cached between calls. Register rewrites the whole file, keeping ServerUrl and the other entries
 * it read. A missing or unreadable file reads as empty, so lookups fail and the server refresh is
 * skipped.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;

namespace LaserQuotingApp
{
    /// <summary>
    /// 加密狗凭据登记表：按硬件ID 存 ApiKey 与用户 / 管理员密码，落在 AppPaths.DongleKeys。
    /// 登记服务器地址 ServerUrl 也在同一文件里，留空即不联网刷新。
    /// </summary>
    public static class DongleKeyStore
    {
        /// <summary>
        /// One shared client; Send blocks the calling thread for up to these 3 seconds before the
        /// refresh gives up.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

        /// <summary>登记（或替换）一把狗的凭据并立即落盘。</summary>
        public static void Register(uint hid, DongleCredential credential)
        {
            DongleKeyFile file = Read();
            // Keys are the decimal form of the ID, so registering the same dongle again replaces
            // its entry.
            file.Dongles[hid.ToString()] = credential;
            // Write errors are not caught here; inside TryRefreshFromServer they turn into false.
            AppPaths.WriteAtomic(AppPaths.DongleKeys, JsonSerializer.Serialize(file, GlobalDatabase.JsonOptions));
        }

        public static bool TryGetCredential(uint hid, [MaybeNullWhen(false)] out DongleCredential credential)
        {
            return Read().Dongles.TryGetValue(hid.ToString(), out credential);
        }

        /// <summary>
        /// 向登记服务器 GET {ServerUrl}/dongles/{hid}，拿到带 ApiKey 的凭据就登记下来并返回 true；
        /// 未配置地址、连不上或应答不对时返回 false，已登记的凭据不动。
        /// </summary>
        public static bool TryRefreshFromServer(uint hid)
        {
            string serverUrl = Read().ServerUrl;
            if (string.IsNullOrWhiteSpace(serverUrl)) return false;
            try
            {
                // TrimEnd stops a trailing slash in ServerUrl from doubling before /dongles/.
                using var request = new HttpRequestMessage(HttpMethod.Get, serverUrl.TrimEnd('/') + "/dongles/" + hid);
                using HttpResponseMessage response = Http.Send(request);
                // Only 200 counts; any other status, including other 2xx codes, returns false.
                if (response.StatusCode != HttpStatusCode.OK) return false;
                using var reader = new StreamReader(response.Content.ReadAsStream());
                DongleCredential? credential = JsonSerializer.Deserialize<DongleCredential>(reader.ReadToEnd(), GlobalDatabase.JsonOptions);
                if (string.IsNullOrWhiteSpace(credential?.ApiKey)) return false;
                Register(hid, credential);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static DongleKeyFile Read()
        {
            AppPaths.MigrateLegacyFile(AppPaths.DongleKeysFileName);
            try
            {
                return File.Exists(AppPaths.DongleKeys)
                    ? JsonSerializer.Deserialize<DongleKeyFile>(File.ReadAllText(AppPaths.DongleKeys), GlobalDatabase.JsonOptions) ?? new DongleKeyFile()
                    : new DongleKeyFile();
            }
            catch
            {
                return new DongleKeyFile();
            }
        }
    }

    /// <summary>
    /// DongleKeys.json 的落库格式：登记服务器地址 + 硬件ID → 凭据。
    /// </summary>
    public class DongleKeyFile
    {
        public string ServerUrl { get; set; } = string.Empty;
        public Dictionary<string, DongleCredential> Dongles { get; set; } = new();
    }
}
