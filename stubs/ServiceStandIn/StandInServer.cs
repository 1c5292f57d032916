// Stand-in for the vendor's server (licence, web sign-in, banners, update check), which can't be
// had here. One HttpListener on loopback answers the calls that AuthService, AdvService and
// UpdateService make. The licence always refuses: a code is needed, none is issued, every code
// fails. Start it with `dotnet run --project stubs/ServiceStandIn -- 5080` and point the program at
// it with CADCONVERTER_SERVER=http://127.0.0.1:5080.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ServiceStandIn
{
    public sealed class StandInServer : IDisposable
    {
        public const string OfferedVersion = "1.0.1";

        private readonly HttpListener _listener = new HttpListener();
        private readonly ConcurrentDictionary<string, string> _tokensByNonce = new ConcurrentDictionary<string, string>();
        private readonly ConcurrentDictionary<string, bool> _liveTokens = new ConcurrentDictionary<string, bool>();
        private readonly byte[] _package;

        public string BaseUrl { get; }

        public StandInServer(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _package = BuildPackage();
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
            using var server = new StandInServer(port);
            server.Start();
            Console.WriteLine($"Service stand-in listening on {server.BaseUrl}; Ctrl+C stops it.");
            Task.Delay(-1).Wait();
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = await _listener.GetContextAsync(); }
                    catch { return; }
                    _ = Task.Run(() => Handle(ctx));
                }
            });
        }

        public void Dispose() => _listener.Close();

        /// <summary>The update package offered: a zip holding the offered version's marker file.</summary>
        private static byte[] BuildPackage()
        {
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(zip.CreateEntry("version.txt").Open()))
                w.Write(OfferedVersion);
            return ms.ToArray();
        }

        // A white 1x1 PNG: the blank placeholder that every banner shows.
        private static readonly byte[] BlankPng = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAIAAACQd1PeAAAADElEQVR4nGP4//8/AAX+Av4N70a4AAAAAElFTkSuQmCC");

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url!.AbsolutePath.TrimEnd('/');
            string Query(string name) => req.QueryString[name] ?? "";
            string? token = req.Headers["Authorization"]?.Replace("Bearer ", "");
            try
            {
                switch (path)
                {
                    case "/api/v1/auth/check":
                        Json(ctx, new { is_need_auth_code = 1, auth_code = "", auth_time = (long?)null, auth_code_url = BaseUrl + "/auth" });
                        break;
                    case "/api/v1/auth/verify":
                        Json(ctx, new { success = false });
                        break;
                    case "/auth":
                        Html(ctx, "授权码由软件供应商发放；此替代服务器不发放授权码。");
                        break;
                    case "/api/v1/user/web_login_url":
                        Json(ctx, new { url = BaseUrl + "/login" });
                        break;
                    case "/login":
                        // Opening the login page with a nonce signs that nonce in.
                        string nonce = Query("client_nonce");
                        // Any nonce is signed in without credentials. A second visit with the same
                        // nonce replaces its token, but the earlier token stays live until logout.
                        if (nonce.Length == 0) { Html(ctx, "缺少 client_nonce", 400); break; }
                        string newToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
                        _liveTokens[newToken] = true;
                        _tokensByNonce[nonce] = newToken;
                        Html(ctx, "登录成功，请返回 CAD转换器。");
                        break;
                    case "/api/v1/user/token":
                        Json(ctx, new { token = _tokensByNonce.TryGetValue(Query("client_nonce"), out var t) ? t : "" });
                        break;
                    case "/api/v1/user/info":
                        if (token != null && _liveTokens.ContainsKey(token))
                            Json(ctx, new { nickname = "测试用户", avatar = BaseUrl + "/static/avatar.png" });
                        else Json(ctx, new { error = "unauthorized" }, 401);
                        break;
                    case "/api/v1/user/logout":
                        if (token != null) _liveTokens.TryRemove(token, out _);
                        Json(ctx, new { success = true });
                        break;
                    case "/api/v1/adv/list":
                        string position = Query("position");
                        Json(ctx, new[] { new { adv_url = $"{BaseUrl}/static/adv/{position}.png", target_url = $"{BaseUrl}/adv/{position}" } });
                        break;
                    case "/api/v1/adv/custom_url":
                        Json(ctx, new { url = BaseUrl + "/custom" });
                        break;
                    case "/api/v1/adv/feedback_url":
                        Json(ctx, new { url = BaseUrl + "/feedback" });
                        break;
                    case "/api/v1/updates/check":
                        // An update is offered only for a version that parses and is lower than
                        // OfferedVersion. For example, "1.0.0" gets the offer, while "1.0.1",
                        // "2.0" or unparseable text gets has_update false.
                        bool older = Version.TryParse(Query("version"), out var asked) && asked < Version.Parse(OfferedVersion);
                        if (!older) { Json(ctx, new { has_update = false }); break; }
                        Json(ctx, new
                        {
                            has_update = true,
                            version = OfferedVersion,
                            package_size = _package.LongLength,
                            is_mandatory = false,
                            update_log = "替代服务器提供的测试更新包",
                            download_url = $"{BaseUrl}/static/update/CadConverter_{OfferedVersion}.zip",
                            package_hash = Convert.ToHexString(SHA256.HashData(_package)).ToLowerInvariant(),
                            release_date = "2026-12-01"
                        });
                        break;
                    default:
                        // Every /static/ path outside /static/update/ returns the same blank PNG,
                        // so the avatar and all banners look alike.
                        if (path.StartsWith("/static/update/")) Send(ctx, _package, "application/zip");
                        else if (path.StartsWith("/static/")) Send(ctx, BlankPng, "image/png");
                        else if (path.StartsWith("/adv/") || path == "/custom" || path == "/feedback") Html(ctx, "替代服务器页面：" + path);
                        else Html(ctx, "未找到", 404);
                        break;
                }
            }
            catch (Exception ex)
            {
                try { Html(ctx, ex.Message, 500); } catch { }
            }
        }

        private static void Json(HttpListenerContext ctx, object value, int status = 200) =>
            Send(ctx, JsonSerializer.SerializeToUtf8Bytes(value), "application/json; charset=utf-8", status);

        private static void Html(HttpListenerContext ctx, string text, int status = 200) =>
            Send(ctx, Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>"),
                "text/html; charset=utf-8", status);

        private static void Send(HttpListenerContext ctx, byte[] body, string contentType, int status = 200)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
