/*
 * Wraps the ViKey dongle's native stdcall API in a static class; most public methods return a bool
 * and put a Chinese error text in an out parameter. Every native sequence runs under one lock.
 * Each starts with a handshake that sets the developer user SN and counts attached dongles, and
 * every later call addresses dongle index 0. Operations that need rights read the hardware ID,
 * refresh and look up the credential DongleKeyStore holds for that ID, set the ApiKey, log in as
 * user or admin, make the call and log off in a finally block. Dongle times cross the boundary as
 * six-byte structs whose year is an offset from 2000.
 */
using System;
using System.Runtime.InteropServices;

namespace LaserQuotingApp
{
    /// <summary>
    /// 封装 ViKey 加密狗的 C API。
    ///
    /// 加密狗类型：ViKeyTIME（时钟型，支持到期时间功能）。
    ///
    /// 密钥管理：每把加密狗的 ApiKey 与用户/管理员密码按硬件ID(VikeyGetHID)登记在
    /// DongleKeyStore 中（先尝试从服务器刷新，再读取）。未登记的加密狗需先通过
    /// TryRegisterCurrentDevice 登记一次，之后才能登录并调用业务 API。
    ///</summary>
    public static class ViKeyManager
    {
        /// <summary>
        /// Every native call returns 0 on success. Any other value is a status code that
        /// DescribeError turns into text.
        /// </summary>
        private const uint VIKEY_SUCCESS = 0;

        /// <summary>
        ///  ViKey UserID（开发商专有识别码）。
        /// </summary>
        public const string USER_SN = "YOUR_VIKEY_USER_SN";

        /// <summary>
        /// Serialises all native calls, so one caller's handshake, login, call and logoff sequence
        /// cannot interleave with another caller's sequence on the same dongle.
        /// </summary>
        private static readonly object _nativeGate = new object();
        /// <summary>
        /// Once set, this flag stays true for the process lifetime. Only CheckDevice reads it, so
        /// later checks return false without touching the native library again.
        /// </summary>
        private static bool _nativeLayerUnavailable;

        // 底层 C API 全部使用 __stdcall 调用约定。
        // 时间参数均为 VIKEY_TIME 结构体的指针（ref VikeyTimeNative）。

        /// <summary>设置用户识别码（必须是开发商分配的专有识别码）。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        public static extern uint VikeySetUserSN(byte[] pUserSN);

        /// <summary>检测本机所有 ViKey 加密狗的数量。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        public static extern uint VikeyFind(ref uint pdwCount);

        /// <summary>结束使用 ViKey（清除所有识别码和密码）。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        public static extern uint VikeyUninitialization();

        /// <summary>读取加密狗类型代码（UINT 整型值）。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyGetType(ushort index, ref uint pType);

        /// <summary>读取加密狗固件版本号（16 字节 ASCII）。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyGetFirmVersion(ushort index, byte[] pVersion);

        /// <summary>读取加密狗硬件 ID（UINT 整型值，每片硬件唯一）。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyGetHID(ushort index, ref uint pdwHID);

        /// <summary>
        /// 设置 API 密钥（登录前必须设置正确的 ApiKey）。
        /// </summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeySetApiKey(ushort index, byte[] pApiKey);

        /// <summary>用户登录（用户密码，默认 11111111）。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyUserLogin(ushort index, byte[] pUserPassword);

        /// <summary>管理员登录（管理员密码，默认 00000000）。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyAdminLogin(ushort index, byte[] pAdminPassword);

        /// <summary>退出登录。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyLogoff(ushort index);

        /// <summary>
        /// 读取内部时钟（VIKEY_TIME 结构体，年份 = 2000 + Year）。
        /// </summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyGetTime(ushort index, ref VikeyTimeNative pTime);

        /// <summary>读取时间有效期上限。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyGetValidTime(ushort index, ref VikeyTimeNative pTime);

        /// <summary>设置时间有效期上限。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeySetValidTime(ushort index, ref VikeyTimeNative pTime);

        /// <summary>读取加密狗时间是否有效。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyCheckValidTime(ushort index, ref byte pIsValid);

        /// <summary>读取动态码。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyGetDynamicCode(ushort index, byte[] pDynamicCodeString);

        /// <summary>刷新动态码。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyRefreshDynamicCode(ushort index, byte[] pDynamicCodeString);

        /// <summary>用续期码(或授权码)更新有效期上限。</summary>
        [DllImport("ViKey", CallingConvention = CallingConvention.StdCall)]
        private static extern uint VikeyUpdateValidTime(
            ushort index,
            byte[] pUpdateCodeString,
            ref VikeyTimeNative pNewValidTime);

        /// <summary>不做任何登录，只检测本机有没有狗。</summary>
        public static bool CheckDevice()
        {
            // Short-circuits after a load failure was seen, so a missing or wrong-architecture
            // ViKey library is not probed on every poll.
            if (_nativeLayerUnavailable) return false;
            try
            {
                lock (_nativeGate)
                {
                    // Only the SN handshake and device count run here; no ApiKey or login is
                    // needed, so an unregistered dongle still counts as present.
                    return HandshakeNoLock(out uint count);
                }
            }
            catch (DllNotFoundException)
            {
                // These three exception types mean the native library or its entry point cannot be
                // used at all, so the failure is cached. Any other exception returns false without
                // setting the flag.
                _nativeLayerUnavailable = true;
                return false;
            }
            catch (BadImageFormatException)
            {
                _nativeLayerUnavailable = true;
                return false;
            }
            catch (EntryPointNotFoundException)
            {
                _nativeLayerUnavailable = true;
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>释放 ViKey 的识别码/密码。</summary>
        public static void SafeUninitialize()
        {
            try
            {
                // Any exception, including a missing library, is swallowed, so this can run during
                // shutdown without throwing.
                lock (_nativeGate) VikeyUninitialization();
            }
            catch
            {
            }
        }

        /// <summary>型号是不是"有时间限制的"。</summary>
        public static bool TryIsTimeLimitedDevice(out bool isTimeLimited, out string error)
        {
            isTimeLimited = false;
            error = null;
            try
            {
                lock (_nativeGate)
                {
                    // Reading the type needs only the handshake, not a login, so this works before
                    // the dongle is registered.
                    if (!HandshakeNoLock(out _)) { error = "未检测到加密狗"; return false; }

                    uint typeCode = 0;
                    uint rc = VikeyGetType(0, ref typeCode);
                    if (rc != VIKEY_SUCCESS) { error = DescribeError(rc); return false; }

                    // 5 is the clock model and 11 is the multifunction clock model. These are the
                    // same codes TryGetDeviceInfo uses for IsTimeLimited.
                    isTimeLimited = typeCode == 5 || typeCode == 11;
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = "读取型号时发生异常：" + ex.Message;
                return false;
            }
        }

        /// <summary>读取当前插着的这把狗的：型号、固件版本号、硬件 ID、内部时钟等信息。</summary>
        public static bool TryGetDeviceInfo(out DongleInfo info, out string error)
        {
            info = default;
            error = null;
            try
            {
                lock (_nativeGate)
                {
                    if (!HandshakeNoLock(out _)) { error = "未检测到加密狗"; return false; }

                    uint typeCode = 0;
                    uint rc = VikeyGetType(0, ref typeCode);
                    if (rc != VIKEY_SUCCESS) { error = DescribeError(rc); return false; }

                    // The 16-byte buffer receives the firmware version. ASCII decoding turns any
                    // non-ASCII byte into '?', and only trailing NULs are trimmed.
                    byte[]? version = new byte[16];
                    rc = VikeyGetFirmVersion(0, version);
                    // If the version cannot be read, the call does not fail; a placeholder text is
                    // stored instead.
                    string firmVersion = rc == VIKEY_SUCCESS
                        ? System.Text.Encoding.ASCII.GetString(version).TrimEnd('\0')
                        : "未知";

                    uint hardwareId = 0;
                    VikeyGetHID(0, ref hardwareId);

                    // 读到硬件ID后，向服务器刷新一次该狗的登记信息。
                    DongleKeyStore.TryRefreshFromServer(hardwareId);

                    VikeyTimeNative t = default;
                    rc = VikeyGetTime(0, ref t);
                    // The clock is null when the read fails or when ToDateTimeOrNull rejects the
                    // fields.
                    DateTime? clock = rc == VIKEY_SUCCESS ? ToDateTimeOrNull(t) : null;

                    // 时钟型(ViKeyTIME)=0x05，多功能时钟型=0x0B
                    bool isTimeLimited = typeCode == 5 || typeCode == 11;

                    // 当前插着的狗是否已经按硬件ID登记过凭据。
                    bool registered = DongleKeyStore.TryGetCredential(hardwareId, out _);

                    // No login happens anywhere in this method. IsRegistered only reports whether
                    // DongleKeyStore has a credential for this hardware ID; it does not check that
                    // the stored ApiKey is correct.
                    info = new DongleInfo
                    {
                        TypeCode = typeCode,
                        TypeName = DescribeType(typeCode),
                        IsTimeLimited = isTimeLimited,
                        FirmwareVersion = firmVersion,
                        HardwareId = hardwareId,
                        InternalClock = clock,
                        IsRegistered = registered,
                    };
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = "读取设备信息时发生异常：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 用户登录后查询有效期上限以及当前时间是否有效。
        /// </summary>
        public static bool TryGetLicenseStatus(out DateTime? validUntil, out bool isValid, out string? error)
        {
            validUntil = null;
            isValid = false;
            error = null;

            try
            {
                lock (_nativeGate)
                {
                    // On failure, LoginNoLock has left the dongle logged out, so it returns here
                    // before the try whose finally would log off.
                    if (!LoginNoLock(out error)) return false;
                    try
                    {
                        VikeyTimeNative tmp = default;
                        uint rc = VikeyGetValidTime(0, ref tmp);
                        if (rc != VIKEY_SUCCESS) { error = DescribeError(rc); return false; }
                        // validUntil can be null even when the call succeeds, if the dongle
                        // returns out-of-range fields such as month 0.
                        validUntil = ToDateTimeOrNull(tmp);

                        byte valid = 0;
                        rc = VikeyCheckValidTime(0, ref valid);
                        if (rc != VIKEY_SUCCESS) { error = DescribeError(rc); return false; }
                        // Any non-zero byte counts as valid.
                        isValid = valid != 0;
                        return true;
                    }
                    finally
                    {
                        // Runs on success, on an error code and on an exception, so the dongle
                        // never stays logged in after this method.
                        VikeyLogoff(0);
                    }
                }
            }
            catch (Exception ex)
            {
                error = "查询到期时间时发生异常：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 把当前插着的这把狗登记进来。
        ///
        /// 先用给定的 ApiKey 和用户密码验证（SetApiKey + UserLogin），验证通过后
        /// 按这把狗的硬件ID 把整组凭据保存到 DongleKeyStore。
        /// </summary>
        public static bool TryRegisterCurrentDevice(string apiKey, string userPassword, string adminPassword, string note, out uint hardwareId, out string error)
        {
            error = null;
            hardwareId = 0;
            // Only the ApiKey is required. Blank passwords fall back to the fixed factory defaults
            // on the next two lines.
            if (string.IsNullOrWhiteSpace(apiKey)) { error = "ApiKey 不能为空"; return false; }

            string u = string.IsNullOrWhiteSpace(userPassword)  ? "11111111" : userPassword.Trim();
            string a = string.IsNullOrWhiteSpace(adminPassword) ? "00000000" : adminPassword.Trim();

            try
            {
                lock (_nativeGate)
                {
                    if (!HandshakeNoLock(out _)) { error = "未检测到加密狗"; return false; }

                    uint hid = 0;
                    uint rc = VikeyGetHID(0, ref hid);
                    if (rc != VIKEY_SUCCESS) { error = "读取硬件ID失败：" + DescribeError(rc); return false; }
                    // The hardware ID is set before verification, so the caller still gets it when
                    // the ApiKey or password check fails afterwards.
                    hardwareId = hid;

                    // The ApiKey is encoded with Encoding.Default and passwords with ASCII, the
                    // same as in LoginNoLock. A stored credential therefore gives the same bytes
                    // at registration and at later logins.
                    byte[] apiKeyBytes = System.Text.Encoding.Default.GetBytes(apiKey.Trim());
                    rc = VikeySetApiKey(0, apiKeyBytes);
                    // Status 0x80000026 or 0x80000027 from here, or from the login below, usually
                    // means a malformed key or a key that belongs to another dongle (see
                    // DescribeError).
                    if (rc != VIKEY_SUCCESS) { error = "验证失败——ApiKey 本身：" + DescribeError(rc); return false; }

                    byte[] pwBytes = System.Text.Encoding.ASCII.GetBytes(u);
                    // Only the ApiKey and the user password are checked against the device. The
                    // admin password is stored as given, and in this class only TrySetValidTime
                    // uses it.
                    rc = VikeyUserLogin(0, pwBytes);
                    if (rc != VIKEY_SUCCESS) { error = "验证失败——ApiKey 或用户密码不对：" + DescribeError(rc); return false; }

                    // The session is closed before the store is written, because registration only
                    // needs proof that the pair works.
                    VikeyLogoff(0);

                    // SetApiKey+UserLogin 都通过，保存这组凭据。
                    DongleKeyStore.Register(hid, new DongleCredential
                    {
                        ApiKey        = apiKey.Trim(),
                        UserPassword  = u,
                        AdminPassword = a,
                        Note          = note?.Trim() ?? "",
                    });
                    return true;
                }
            }
            catch (Exception ex)
            {
                error = "登记时发生异常：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// 管理员权限登录后设置有效期上限。
        /// </summary>
        public static bool TrySetValidTime(DateTime validUntil, out string? error)
        {
            error = null;
            try
            {
                lock (_nativeGate)
                {
                    // Setting the expiry needs admin rights. The admin password registered for
                    // this hardware ID is used.
                    if (!LoginNoLock(out error, requireAdmin: true)) return false;
                    try
                    {
                        // Only the date and time fields are copied; DateTime.Kind is ignored. For
                        // example, 2030-12-31 23:59:59 is sent as Year 30, Month 12, Day 31,
                        // 23:59:59.
                        VikeyTimeNative t = FromDateTime(validUntil);
                        uint rc = VikeySetValidTime(0, ref t);
                        if (rc != VIKEY_SUCCESS) { error = DescribeError(rc); return false; }
                        return true;
                    }
                    finally
                    {
                        VikeyLogoff(0);
                    }
                }
            }
            catch (Exception ex)
            {
                error = "设置到期时间时发生异常：" + ex.Message;
                return false;
            }
        }

        /// <summary>读取当前加密狗的动态码。</summary>
        public static bool TryGetDynamicCode(out string? dynamicCode, out string? error)
        {
            dynamicCode = null;
            error = null;
            
            try
            {
                lock (_nativeGate)
                {
                    if (!LoginNoLock(out error)) return false;
                    try
                    {

                        // The native call writes the dynamic code as ASCII into this 65-byte
                        // buffer, and trailing NULs are trimmed after decoding.
                        byte[]? code = new byte[65];
                        uint rc = VikeyGetDynamicCode(0, code);
                        if (rc != VIKEY_SUCCESS) { error = DescribeError(rc); return false; }
                        dynamicCode = System.Text.Encoding.ASCII.GetString(code).TrimEnd('\0');
                        return true;
                    }
                    finally
                    {
                        VikeyLogoff(0);
                    }
                }
            }
            catch (Exception ex)
            {
                error = "生成动态码时发生异常：" + ex.Message;
                return false;
            }
        }

        /// <summary>用续期码(或授权码)更新有效期上限。</summary>
        public static bool TryUpdateValidTime(string updateCode, out DateTime? newValidUntil, out string? error)
        {
            error = null;
            newValidUntil = null;
            // Whitespace-only codes are rejected here. Otherwise the code is sent untrimmed,
            // unlike the ApiKey.
            if (string.IsNullOrWhiteSpace(updateCode)) { error = "续期码不能为空"; return false; }

            try
            {
                lock (_nativeGate)
                {
                    if (!LoginNoLock(out error)) return false;
                    try
                    {
                        byte[] dyn = System.Text.Encoding.ASCII.GetBytes(updateCode);
                        VikeyTimeNative newTime = default;
                        // The dongle checks the code against its own dynamic code, hardware and
                        // password (status codes 0x80000029 to 0x8000002C). On success it fills
                        // newTime with the new upper limit.
                        uint rc = VikeyUpdateValidTime(0, dyn, ref newTime);
                        if (rc != VIKEY_SUCCESS) { error = DescribeError(rc); return false; }
                        // The new limit is reported even if its fields fail conversion; in that
                        // case the call succeeds with a null date.
                        newValidUntil = ToDateTimeOrNull(newTime);
                        return true;
                    }
                    finally
                    {
                        VikeyLogoff(0);
                    }
                }
            }
            catch (Exception ex)
            {
                error = "续期时发生异常：" + ex.Message;
                return false;
            }
        }

        // ---------------- 内部工具 ----------------

        private static bool HandshakeNoLock(out uint count)
        {
            // Each native sequence repeats this handshake. It succeeds only when the user SN is
            // accepted and at least one dongle is found. The count is not used to choose a device;
            // callers always use index 0.
            count = 0;
            // USER_SN is encoded with Encoding.Default, like the ApiKey.
            uint rc = VikeySetUserSN(System.Text.Encoding.Default.GetBytes(USER_SN));
            if (rc != VIKEY_SUCCESS) return false;

            rc = VikeyFind(ref count);
            if (rc != VIKEY_SUCCESS) return false;

            return count != 0;
        }

        /// <summary>
        /// 按当前插着的这把狗的硬件ID 取出登记过的凭据 → 设置 ApiKey → 用户/管理员登录。
        ///
        /// requireAdmin：为 true 时用登记的管理员密码做管理员登录，否则用用户密码做用户登录。
        /// </summary>
        private static bool LoginNoLock(out string? error, bool requireAdmin = false)
        {
            // Callers must hold _nativeGate. On success the dongle stays logged in, so the caller
            // must call VikeyLogoff, as every caller does in a finally block.
            error = null;

            if (!HandshakeNoLock(out _)) { error = "未检测到加密狗"; return false; }

            uint hwid = 0;
            uint rc = VikeyGetHID(0, ref hwid);
            if (rc != VIKEY_SUCCESS) { error = "读取硬件ID失败：" + DescribeError(rc); return false; }

            // 先尝试从服务器刷新该狗的登记信息，失败时读已有的。
            DongleKeyStore.TryRefreshFromServer(hwid);

            if (!DongleKeyStore.TryGetCredential(hwid, out var cred))
            {
                // The message tells the user to register this dongle in the dongle authorisation
                // window first, which is the path handled by TryRegisterCurrentDevice.
                error = $"这把加密狗（硬件ID={hwid}）还没有登记 ApiKey，请在【加密狗授权管理】窗口里登记后再试";
                return false;
            }

            byte[] apiKeyBytes = System.Text.Encoding.Default.GetBytes(cred.ApiKey);
            // The ApiKey must be set before either login. Without it the login fails, and
            // DescribeError maps status 0x80000025 to "no API key set".
            rc = VikeySetApiKey(0, apiKeyBytes);
            if (rc != VIKEY_SUCCESS) { error = "设置 ApiKey 失败：" + DescribeError(rc); return false; }

            string pass = requireAdmin ? cred.AdminPassword : cred.UserPassword;
            byte[] pwBytes = System.Text.Encoding.ASCII.GetBytes(pass);
            // Exactly one login runs: admin with the admin password, or user with the user
            // password. Nothing needs to be undone on failure, because no session was opened.
            rc = requireAdmin ? VikeyAdminLogin(0, pwBytes) : VikeyUserLogin(0, pwBytes);
            if (rc != VIKEY_SUCCESS)
            {
                error = (requireAdmin ? "管理员登录失败：" : "用户登录失败：") + DescribeError(rc);
                return false;
            }

            return true;
        }

        /// <summary>把 VIKEY_TIME（Year 为 2000 年偏移）转成 DateTime，无效返回 null。</summary>
        private static DateTime? ToDateTimeOrNull(VikeyTimeNative t)
        {
            // Month 0 or day 0 is rejected up front, so an unset or all-zero struct gives null
            // rather than an exception.
            if (t.Month == 0 || t.Day == 0 || t.Month > 12 || t.Day > 31) return null;
            try
            {
                // The constructor still throws for dates such as 30 February or for hour 24. The
                // catch turns those into null. Example: Year 25, Month 6, Day 1, 08:00:00 gives
                // 2025-06-01 08:00:00.
                return new DateTime(2000 + t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The year is stored as an offset from 2000 in one byte, so only years 2000 to 2255 give
        /// the same year back from ToDateTimeOrNull. The other fields fit in a byte by DateTime's
        /// own ranges.
        /// </summary>
        private static VikeyTimeNative FromDateTime(DateTime dt)
        {
            return new VikeyTimeNative
            {
                Year = (byte)(dt.Year - 2000),
                Month = (byte)dt.Month,
                Day = (byte)dt.Day,
                Hour = (byte)dt.Hour,
                Minute = (byte)dt.Minute,
                Second = (byte)dt.Second
            };
        }

        /// <summary>
        /// 产品型号名称。
        /// </summary>
        private static string DescribeType(uint type) => type switch
        {
            0x00 => "ViKeyAPP 实用型",
            0x01 => "ViKeySTD 标准型",
            0x02 => "ViKeyNET 网络型",
            0x03 => "ViKeyPRO 专业型",
            0x04 => "ViKeyWEB 身份认证型",
            0x05 => "ViKeyTIME 时钟型",
            0x0A => "多功能型",
            0x0B => "多功能时钟型",
            _    => $"未知型号(0x{type:X})",
        };

        /// <summary>
        /// Unlisted codes are shown in 8-digit hex; for example, 0x80000030 gives the text "未知错误码
        /// 0x80000030". DescribeType uses the same fallback with unpadded hex, so 7 gives
        /// "未知型号(0x7)".
        /// </summary>
        private static string DescribeError(uint code) => code switch
        {
            0x00000000 => "成功",
            0x80000001 => "没有找到 ViKey 加密狗",
            0x80000002 => "密码错误",
            0x8000000E => "通信错误",
            0x8000000A => "权限不足，需要先登录",
            0x80000016 => "当前加密狗不支持此功能（不是时钟型狗）",
            0x80000017 => "驱动内部发生异常",
            0x8000001A => "硬件时钟模块异常",
            0x8000001B => "硬件时钟曾发生断电，时间可能不准确，需校准",
            0x8000001E => "加密狗时间错误，需校准时间",
            0x8000001F => "加密狗时间限制已经到期",
            0x80000020 => "加密狗时间失调，需校准时间",
            0x80000023 => "加密狗的用户 SN 错误",
            0x80000024 => "加密狗尚未激活",
            0x80000025 => "没有设置 API 密钥",
            0x80000026 => "计算 API 密钥错误1（多半是 ApiKey 本身没填/格式不对）",
            0x80000027 => "计算 API 密钥错误2（ApiKey 填错了，或者拿了别的狗的 ApiKey 用在这把狗上）",
            0x80000029 => "续期码/授权码长度错误",
            0x8000002A => "续期码/授权码与动态码不匹配（可能已过期或用过一次）",
            0x8000002B => "续期码/授权码与本机这把加密狗不匹配",
            0x8000002C => "续期码/授权码与加密狗密码不匹配",
            0xFFFFFFFF => "未知错误",
            _          => $"未知错误码 0x{code:X8}",
        };

        // ---------------- 数据结构 ----------------

        /// <summary>按 SDK 头文件 VIKEY_TIME 结构定义（年份相对 2000 年的偏移）。</summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct VikeyTimeNative
        {
            /// <summary>
            /// Sequential layout with Pack = 1 makes the struct six bytes in exactly this field
            /// order. Reordering or widening a field would shift what the native time functions
            /// read and write.
            /// </summary>
            public byte Year;
            public byte Month;
            public byte Day;
            public byte Hour;
            public byte Minute;
            public byte Second;
        }

        /// <summary>插着的这把狗的信息快照，未知字段留 null。</summary>
        public struct DongleInfo
        {
            public uint TypeCode;                // 型号代码，比如 0x0A（多功能型）、0x0B（多功能时钟型）、0x05（时钟型）
            public string TypeName;              // 人类可读
            public bool IsTimeLimited;           // 这个型号有没有「有效期上限」能力
            public string FirmwareVersion;       // 固件版本号
            public uint HardwareId;              // 硬件 ID，每把狗出厂就固定
            public DateTime? InternalClock;      // 加密狗内部时钟的当前读数（不是电脑时间）
            public bool IsRegistered;            // 这把狗是否已按硬件ID 登记过凭据
        }
    }
}
