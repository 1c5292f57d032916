/*
 * Talks to a licensing and account server over one shared HTTP client. It derives a per-machine
 * code, checks and verifies authorization codes, and supports a browser login made of a signed
 * nonce, a login URL, a browser launcher and a poll that waits for a token. GetJsonAsync carries
 * every JSON request except logout. The signed-in token and user are process-wide static state,
 * set by GetUserInfoAsync and SetToken and cleared by LogoutAsync.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CadConverter.Services
{
    /// <summary>
    /// 授权检查的服务端应答；字段按 snake_case 命名，读取时不区分大小写。
    /// </summary>
    public class AuthCodeInfo
    {
        public int Is_need_auth_code { get; set; }
        public string Auth_code { get; set; } = "";
        public long? Auth_time { get; set; }
        public string Auth_code_url { get; set; } = "";
    }

    public class UserInfo
    {
        public string Nickname { get; set; } = "";
        public string Avatar { get; set; } = "";
    }

    /// <summary>
    /// 授权码与网页登录服务。服务器地址取环境变量 CADCONVERTER_SERVER，未设置时使用官方服务器。
    /// </summary>
    public static class AuthService
    {
        internal const string SoftwareNumber = "10015";
        /// <summary>
        /// A trailing slash on the configured address is trimmed so the leading-slash paths
        /// appended below join with exactly one slash.
        /// </summary>
        internal static readonly string ServerBase =
            (Environment.GetEnvironmentVariable("CADCONVERTER_SERVER") ?? "http://software.meldalin.com:8000").TrimEnd('/');

        /// <summary>
        /// One client serves every request, AdvService image downloads included; the 15-second
        /// timeout applies to each request separately.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        internal static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// The first caller starts the hash on the thread pool, and every later caller gets the
        /// same task, so adapters are enumerated once per process.
        /// </summary>
        private static readonly Lazy<Task<string>> _machineCode = new Lazy<Task<string>>(() => Task.Run(ComputeMachineCode));

        public static string CurrentToken { get; private set; } = "";
        public static UserInfo? CurrentUser { get; private set; }

        /// <summary>
        /// 机器码：机器名、处理器数、系统版本与物理网卡地址的 SHA-256，每次运行只计算一次。
        /// </summary>
        public static Task<string> GetMachineCodeAsync() => _machineCode.Value;

        private static string ComputeMachineCode()
        {
            string macs = "";
            try
            {
                // Loopback adapters and empty or all-zero addresses are dropped, and sorting
                // removes any dependence on adapter order; if enumeration throws, the code is
                // still built without addresses.
                macs = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .Select(n => n.GetPhysicalAddress().ToString())
                    .Where(m => m.Length > 0 && m != "000000000000")
                    .OrderBy(m => m));
            }
            catch { }
            // Platform is the enum value such as Win32NT, not a version number, so system updates
            // do not change the code.
            string source = $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.Platform}|{macs}";
            // Only the first 32 of the 64 hex characters are kept.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..32];
        }

        /// <summary>
        /// A non-success status returns default, while network errors, timeouts and malformed JSON
        /// throw, which is why several callers wrap this in a catch.
        /// </summary>
        internal static async Task<T?> GetJsonAsync<T>(string pathAndQuery, string? token = null, CancellationToken cancel = default)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, ServerBase + pathAndQuery);
            if (!string.IsNullOrEmpty(token)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var response = await Http.SendAsync(request, cancel);
            if (!response.IsSuccessStatusCode) return default;
            return JsonSerializer.Deserialize<T>(await response.Content.ReadAsStringAsync(cancel), JsonOptions);
        }

        /// <summary>服务器不可达时返回 null。</summary>
        public static async Task<AuthCodeInfo?> CheckNeedAuthCodeAsync(string machineCode)
        {
            try
            {
                return await GetJsonAsync<AuthCodeInfo>($"/api/v1/auth/check/?software={SoftwareNumber}&device_id={Uri.EscapeDataString(machineCode)}");
            }
            catch
            {
                return null;
            }
        }

        private class SuccessReply
        {
            public bool Success { get; set; }
        }

        public static async Task<bool> VerifyAuthCodeAsync(string machineCode, string authCode)
        {
            // Unlike the check above, network and parsing failures reach the caller; a non-success
            // status or missing reply counts as false.
            var reply = await GetJsonAsync<SuccessReply>($"/api/v1/auth/verify/?software={SoftwareNumber}&device_id={Uri.EscapeDataString(machineCode)}&auth_code={Uri.EscapeDataString(authCode)}");
            return reply?.Success == true;
        }

        /// <summary>
        /// 随机 nonce 加时间戳，附带其 SHA-256 摘要作签名，再做 URL 安全的 Base64 编码。
        /// </summary>
        public static (string encodedNonce, string rawNonce) GenerateSignedNonce()
        {
            // The raw value is 32 hex characters of randomness, a dot and the current Unix time in
            // seconds.
            string raw = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)) + "." + DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The signature keeps 16 hex characters of the hash of the raw value joined by a dot
            // to SoftwareNumber.
            string signature = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw + "." + SoftwareNumber)))[..16];
            // Padding is removed and + and / become - and _, so the value passes through a URL
            // unchanged.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(raw + "." + signature)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            return (encoded, raw);
        }

        private class UrlReply
        {
            public string Url { get; set; } = "";
        }

        internal static async Task<string?> GetUrlAsync(string pathAndQuery)
        {
            try
            {
                var reply = await GetJsonAsync<UrlReply>(pathAndQuery);
                // An empty or absent Url is reported as null, the same as a failure, so callers
                // see a single null case.
                return string.IsNullOrEmpty(reply?.Url) ? null : reply.Url;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// When the server offers no login URL, the /login page on the configured server is used.
        /// </summary>
        public static async Task<string> GetWebLoginUrlAsync() =>
            await GetUrlAsync($"/api/v1/user/web_login_url/?software={SoftwareNumber}") ?? ServerBase + "/login";

        public static void OpenBrowser(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        private class TokenReply
        {
            public string Token { get; set; } = "";
        }

        /// <summary>
        /// 每 2 秒询问一次该 nonce 是否已登录；取消时抛出 OperationCanceledException。
        /// </summary>
        public static async Task<string?> PollTokenAsync(string encodedNonce, CancellationToken cancel)
        {
            while (true)
            {
                cancel.ThrowIfCancellationRequested();
                try
                {
                    // Only HttpRequestException is swallowed and retried; malformed JSON
                    // propagates, and a request exceeding the client timeout throws
                    // TaskCanceledException, which also ends the loop.
                    var reply = await GetJsonAsync<TokenReply>($"/api/v1/user/token/?client_nonce={Uri.EscapeDataString(encodedNonce)}", null, cancel);
                    if (!string.IsNullOrEmpty(reply?.Token)) return reply.Token;
                }
                catch (HttpRequestException) { }
                // Each cycle waits for the reply and then 2 seconds, so the period exceeds 2
                // seconds; cancelling during the delay throws too.
                await Task.Delay(TimeSpan.FromSeconds(2), cancel);
            }
        }

        public static async Task<UserInfo?> GetUserInfoAsync(string token)
        {
            var user = await GetJsonAsync<UserInfo>("/api/v1/user/info/", token);
            // State changes only when the server returns a user; otherwise the previous token and
            // user stay, and network errors propagate.
            if (user != null)
            {
                CurrentUser = user;
                CurrentToken = token;
            }
            return user;
        }

        public static async Task<bool> CheckLoginAsync(string token)
        {
            try
            {
                // Sends the same request as GetUserInfoAsync but only tests the token, leaving the
                // current token and user untouched.
                return await GetJsonAsync<UserInfo>("/api/v1/user/info/", token) != null;
            }
            catch
            {
                return false;
            }
        }

        public static async Task LogoutAsync(string token)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, ServerBase + "/api/v1/user/logout/");
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await Http.SendAsync(request);
            }
            catch { }
            // Local state is cleared whether or not the server call succeeded, and the reply's
            // status is never examined.
            CurrentUser = null;
            CurrentToken = "";
        }

        public static void SetToken(string token)
        {
            // A null token is stored as an empty string, and CurrentUser is left as it was.
            CurrentToken = token ?? "";
        }
    }
}
