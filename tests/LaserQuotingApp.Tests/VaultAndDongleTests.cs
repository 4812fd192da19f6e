/*
 * Tests the local security stores against real files: SecurityStore's lock password,
 * DongleKeyStore's credential registry and server refresh, VaultStore's encrypted items and audit
 * log, and ViKeyManager's device check. xUnit creates a new instance for each test, so the
 * constructor and Dispose wrap every test. They clear the Security and DongleKeys files and point
 * XDG_DATA_HOME at a scratch folder, which .NET on Unix uses for LocalApplicationData.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace LaserQuotingApp.Tests
{
    public class VaultAndDongleTests : IDisposable
    {
        private readonly string _scratch = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the original value, possibly null, so Dispose can restore or unset it.
        /// </summary>
        private readonly string? _dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public VaultAndDongleTests()
        {
            // Clears leftovers so each test starts with no password and no dongle registry.
            TestFiles.Delete(AppPaths.Security, AppPaths.DongleKeys);
            // 保险柜落在 LocalApplicationData 下：指向临时目录，不碰本机真实数据。
            Directory.CreateDirectory(_scratch);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _scratch);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
            Directory.Delete(_scratch, true);
            TestFiles.Delete(AppPaths.Security, AppPaths.DongleKeys);
        }

        [Fact]
        public void VaultLockHasNoDefaultCodeAndStoresOnlyAHash()
        {
            Assert.False(SecurityStore.IsInitialized);
            // Before any reset, even an empty password is refused and the reset time is empty.
            Assert.False(SecurityStore.Verify(""));
            Assert.Equal(string.Empty, SecurityStore.LastResetTime);

            Assert.True(SecurityStore.ResetPassword("激光2026"));

            Assert.True(SecurityStore.IsInitialized);
            Assert.True(SecurityStore.Verify("激光2026"));
            Assert.False(SecurityStore.Verify("激光2027"));
            // The plain password must not appear anywhere in the stored file.
            Assert.DoesNotContain("激光2026", File.ReadAllText(AppPaths.Security));
            DateTime reset = DateTime.ParseExact(SecurityStore.LastResetTime, "yyyy-MM-dd HH:mm:ss", null);
            Assert.InRange(reset, DateTime.Now.AddMinutes(-1), DateTime.Now.AddSeconds(1));
        }

        [Fact]
        public async Task DongleRegistryKeepsCredentialsAndRefreshesOnlyFromAnAnsweringServer()
        {
            DongleKeyStore.Register(42, new DongleCredential { ApiKey = "KEY-1", UserPassword = "11111111", AdminPassword = "00000000", Note = "一号机" });
            Assert.True(DongleKeyStore.TryGetCredential(42, out var stored));
            Assert.Equal(("KEY-1", "一号机"), (stored.ApiKey, stored.Note));
            Assert.False(DongleKeyStore.TryGetCredential(43, out _));
            Assert.False(DongleKeyStore.TryRefreshFromServer(42));

            // A port that was just freed has no listener, so the refresh fails and the registered
            // credential is kept.
            SetServerUrl($"http://127.0.0.1:{FreePort()}");
            Assert.False(DongleKeyStore.TryRefreshFromServer(42));
            Assert.True(DongleKeyStore.TryGetCredential(42, out stored));
            Assert.Equal("KEY-1", stored.ApiKey);

            // 本机回环上的服务器应答凭据时才刷新登记。
            int port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The listener answers exactly one request. An assert that fails inside this task is
            // rethrown when serve is awaited, and WaitAsync throws if no request comes within 5 s.
            Task serve = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                Assert.Equal("/dongles/42", context.Request.Url!.AbsolutePath);
                // The reply carries no AdminPassword or Note, and only the two fields it sends are
                // checked.
                byte[] body = Encoding.UTF8.GetBytes("{\"ApiKey\":\"KEY-2\",\"UserPassword\":\"22222222\"}");
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            });
            SetServerUrl($"http://127.0.0.1:{port}");
            Assert.True(DongleKeyStore.TryRefreshFromServer(42));
            await serve.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.True(DongleKeyStore.TryGetCredential(42, out stored));
            Assert.Equal(("KEY-2", "22222222"), (stored.ApiKey, stored.UserPassword));
        }

        private static void SetServerUrl(string url)
        {
            // Relies on Register having written the DongleKeys file; round-trips it through
            // DongleKeyFile and replaces only ServerUrl.
            var file = JsonSerializer.Deserialize<DongleKeyFile>(File.ReadAllText(AppPaths.DongleKeys))!;
            file.ServerUrl = url;
            File.WriteAllText(AppPaths.DongleKeys, JsonSerializer.Serialize(file));
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        [Fact]
        public void VaultStoresEncryptedItemsAndLogsEveryAction()
        {
            byte[] key = VaultStore.GetKey();
            VaultIndex index = VaultStore.LoadIndex(key);
            // A fresh scratch folder has no vault yet, so the index loads empty.
            Assert.Empty(index.Items);

            VaultItem note = VaultStore.AddText(key, index, "报价底价", "304 不锈钢底价 13.2");
            Assert.Equal("304 不锈钢底价 13.2", VaultStore.ReadText(key, note));
            VaultStore.UpdateText(key, index, note, "底价改为 13.8");
            Assert.Equal("底价改为 13.8", VaultStore.ReadText(key, VaultStore.LoadIndex(key).Items.Single()));

            string source = Path.Combine(_scratch, "图纸");
            Directory.CreateDirectory(Path.Combine(source, "子目录"));
            File.WriteAllText(Path.Combine(source, "子目录", "a.txt"), "零件 A");
            string single = Path.Combine(_scratch, "b.bin");
            // Byte 250 lies outside ASCII, so the round trip checks raw bytes and not just text.
            File.WriteAllBytes(single, new byte[] { 1, 2, 3, 250 });
            VaultItem folder = VaultStore.AddFolder(key, index, source);
            VaultItem file = VaultStore.AddFile(key, index, single);

            string restoredFolder = Path.Combine(_scratch, "取出");
            VaultStore.ExtractItem(key, folder, restoredFolder);
            Assert.Equal("零件 A", File.ReadAllText(Path.Combine(restoredFolder, "子目录", "a.txt")));
            string restoredFile = Path.Combine(_scratch, "b-out.bin");
            VaultStore.ExtractItem(key, file, restoredFile);
            Assert.Equal(new byte[] { 1, 2, 3, 250 }, File.ReadAllBytes(restoredFile));

            string vaultDir = Path.Combine(_scratch, "LaserQuotingApp", "Vault");
            // Every vault file except audit.log is read as UTF-8. None may contain "底价", which
            // appears in both the note's text and its display name, or the source file name, so
            // both contents and index must be stored encrypted.
            foreach (string stored in Directory.GetFiles(vaultDir).Where(f => !f.EndsWith("audit.log")))
            {
                string raw = Encoding.UTF8.GetString(File.ReadAllBytes(stored));
                Assert.DoesNotContain("底价", raw);
                Assert.DoesNotContain("b.bin", raw);
            }

            VaultStore.RemoveItem(key, index, file);
            // Removal deletes the item's Id-named .bin as well as its index entry; the remaining
            // items keep the order they were added in.
            Assert.False(File.Exists(Path.Combine(vaultDir, file.Id + ".bin")));
            Assert.Equal(new[] { "报价底价", "图纸" }, VaultStore.LoadIndex(key).Items.Select(i => i.DisplayName));
            // Each ReadText call is logged as a view, so the two reads above give two entries; the
            // actions appear in call order.
            Assert.Equal(
                new[] { "添加文本", "查看文本", "修改文本", "查看文本", "添加文件夹", "添加文件", "取出文件夹", "取出文件", "删除条目" },
                VaultStore.ReadLogEntries().Select(e => e.Action));
        }

        [Fact]
        public void UnreadableVaultIndexIsReportedAndKept()
        {
            string indexPath = Path.Combine(_scratch, "LaserQuotingApp", "Vault", "index.dat");
            Directory.CreateDirectory(Path.GetDirectoryName(indexPath)!);
            byte[] damaged = Encoding.UTF8.GetBytes("不是密文的索引");
            File.WriteAllBytes(indexPath, damaged);

            Assert.Throws<InvalidDataException>(() => VaultStore.LoadIndex(VaultStore.GetKey()));
            // The load must throw instead of starting an empty index, and it must leave the
            // damaged file byte for byte as it was.
            Assert.Equal(damaged, File.ReadAllBytes(indexPath));
        }

        [Fact]
        public void DongleCheckFailsWithoutTheViKeyLibrary()
        {
            // Where the ViKey library cannot be loaded, the check must return false rather than
            // throw.
            Assert.False(ViKeyManager.CheckDevice());
        }
    }
}
