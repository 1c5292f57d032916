/*
 * Runs AuthService, AdvService and UpdateService over HTTP against a StandInServer on a free
 * loopback port. The tests cover licence checks, browser login with token polling, banner lists
 * with an on-disk image cache, and update offers with package size and hash. The server is created
 * lazily by the first test class instance and points CADCONVERTER_SERVER at itself, so tests reach
 * the services only after that variable is set. AuthService keeps the signed-in user and token in
 * static state, which the login test reads and clears.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CadConverter.Services;
using ServiceStandIn;
using Xunit;

namespace CadConverter.Tests
{
    /// <summary>
    /// AuthService, AdvService and UpdateService against the server stand-in on a loopback port.
    /// The server setting is read once, so it is set before any of them is first used.
    /// </summary>
    public class ServiceTests
    {
        private static readonly Lazy<StandInServer> Server = new Lazy<StandInServer>(() =>
        {
            // Binding port 0 lets the OS pick a free port; the probe is stopped so the server can
            // bind that same port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new StandInServer(port);
            server.Start();
            // This has to happen before any service reads the setting, and the constructor below
            // makes sure it does.
            Environment.SetEnvironmentVariable("CADCONVERTER_SERVER", server.BaseUrl);
            return server;
        });

        public ServiceTests()
        {
            // Touching Server.Value starts the server in whichever test instance xUnit constructs
            // first. The assert also checks that the URL is loopback over plain HTTP.
            Assert.StartsWith("http://127.0.0.1:", Server.Value.BaseUrl);
        }

        [Fact]
        public async Task Licence_NeedsACode_NoneIsIssued_AndEveryCodeIsRefused()
        {
            string machineCode = await AuthService.GetMachineCodeAsync();
            // The machine code must stay the same across calls.
            Assert.Equal(machineCode, await AuthService.GetMachineCodeAsync());

            var info = await AuthService.CheckNeedAuthCodeAsync(machineCode);
            Assert.NotNull(info);
            Assert.Equal(1, info!.Is_need_auth_code);
            Assert.Equal("", info.Auth_code);
            Assert.StartsWith(Server.Value.BaseUrl, info.Auth_code_url);
            // With no code issued, even a well-formed code is refused.
            Assert.False(await AuthService.VerifyAuthCodeAsync(machineCode, "ANY-CODE-1234"));
        }

        [Fact]
        public async Task Login_PollGetsTheTokenOnceTheBrowserSignsIn_AndLogoutClearsIt()
        {
            // Only the encoded nonce is needed; it ties the poll to the sign-in below.
            var (nonce, _) = AuthService.GenerateSignedNonce();
            string loginUrl = await AuthService.GetWebLoginUrlAsync() + "?client_type=desktop&client_nonce=" + nonce;
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The poll starts before the browser request and is not awaited yet, so it is already
            // waiting when sign-in happens. The 30-second token ends it if sign-in never arrives.
            var poll = AuthService.PollTokenAsync(nonce, cts.Token);

            using (var browser = new HttpClient())
                Assert.Contains("登录成功", await browser.GetStringAsync(loginUrl));
            string? token = await poll;
            Assert.False(string.IsNullOrEmpty(token));

            // GetUserInfoAsync is what fills CurrentUser and CurrentToken, as the next asserts
            // show.
            await AuthService.GetUserInfoAsync(token!);
            Assert.Equal("测试用户", AuthService.CurrentUser?.Nickname);
            Assert.Equal(token, AuthService.CurrentToken);
            Assert.True(await AuthService.CheckLoginAsync(token!));

            // After logout the server no longer accepts the same token.
            await AuthService.LogoutAsync(token!);
            Assert.Null(AuthService.CurrentUser);
            Assert.Equal("", AuthService.CurrentToken);
            Assert.False(await AuthService.CheckLoginAsync(token!));

            // a poll that nobody signs in for ends when it is cancelled
            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            // After 300 ms with nobody signing in, any OperationCanceledException subtype, such as
            // TaskCanceledException, passes.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AuthService.PollTokenAsync(AuthService.GenerateSignedNonce().encodedNonce, cancel.Token));
        }

        [Fact]
        public async Task Banners_ListAndCachedImage()
        {
            // The server returns exactly one banner for this position.
            var list = await AdvService.GetAdvListAsync("10015", "adv_position_04");
            var adv = Assert.Single(list!);
            Assert.False(string.IsNullOrEmpty(adv.Target_url));

            string? path = await AdvService.GetCachedAdImagePathAsync(adv.Adv_url, TimeSpan.FromDays(3));
            Assert.True(File.Exists(path));
            // Backdating by an hour lets the test tell a reused file from a fresh download by its
            // write time.
            var written = DateTime.Now.AddHours(-1);
            File.SetLastWriteTime(path!, written);

            // younger than the limit: the cached file, not downloaded again
            Assert.Equal(path, await AdvService.GetCachedAdImagePathAsync(adv.Adv_url, TimeSpan.FromDays(3)));
            Assert.Equal(written, File.GetLastWriteTime(path!));
            // older than the limit: downloaded again
            Assert.Equal(path, await AdvService.GetCachedAdImagePathAsync(adv.Adv_url, TimeSpan.FromMinutes(1)));
            // A fresh download writes the file now, well over 30 minutes after the backdated time.
            Assert.True(File.GetLastWriteTime(path!) > written.AddMinutes(30));

            // Nothing listens on loopback port 1, so the download fails and the method returns
            // null.
            Assert.Null(await AdvService.GetCachedAdImagePathAsync("http://127.0.0.1:1/none.png", TimeSpan.FromDays(3)));
            Assert.StartsWith(Server.Value.BaseUrl, await AdvService.GetFeedbackUrlAsync());
        }

        [Fact]
        public async Task UpdateCheck_OffersTheNewerPackageWithItsHash()
        {
            var info = await UpdateService.CheckForUpdateAsync();
            Assert.NotNull(info);
            Assert.True(info!.Has_update);
            Assert.Equal(StandInServer.OfferedVersion, info.Version);

            using var http = new HttpClient();
            byte[] package = await http.GetByteArrayAsync(info.Download_url);
            // Size and hash are checked against the bytes actually served at Download_url.
            Assert.Equal(package.LongLength, info.Package_size);
            // Convert.ToHexString writes upper case, so the comparison ignores case.
            Assert.Equal(Convert.ToHexString(SHA256.HashData(package)), info.Package_hash, ignoreCase: true);
        }
    }
}
