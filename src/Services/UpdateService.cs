/*
 * Asks the update server whether a newer build exists, and on request hands the installation off
 * to a separate updater.exe. CheckForUpdateAsync sends the software number and the fixed
 * CurrentVersion as query parameters, maps the JSON reply onto UpdateInfo, and returns null on any
 * failure. StartUpdate passes the package URL, hash, install folder, executable name and process
 * id to the updater. It then shuts this application down so the updater can replace its files.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace CadConverter.Services
{
    /// <summary>
    /// Property names keep their underscores so that, with case-insensitive matching, snake_case
    /// JSON fields bind to them; for example, has_update binds to Has_update.
    /// </summary>
    public class UpdateInfo
    {
        public bool Has_update { get; set; }
        public string Version { get; set; } = "";
        public long Package_size { get; set; }
        public bool Is_mandatory { get; set; }
        public string Update_log { get; set; } = "";
        public string Download_url { get; set; } = "";
        public string Package_hash { get; set; } = "";
        public string Release_date { get; set; } = "";
    }

    public class UpdateService
    {
        // 软件编号与其他接口相同；服务器地址与 AuthService 相同（CADCONVERTER_SERVER 或官方服务器）
        private static readonly string SoftwareIdentifier = AuthService.SoftwareNumber;
        private static readonly string ApiCheckUrl = AuthService.ServerBase + "/api/v1/updates/check/";

        public static string CurrentVersion => "1.0.0"; // 可从 AssemblyInfo 或配置获取

        /// <summary>
        /// One client shared by every check rather than created per call.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient();

        public static async Task<UpdateInfo?> CheckForUpdateAsync()
        {
            try
            {
                string url = $"{ApiCheckUrl}?software={SoftwareIdentifier}&version={CurrentVersion}";
                
                HttpResponseMessage response = await _httpClient.GetAsync(url);
                // Non-success status codes, network errors and malformed JSON all end in a null
                // result, so the caller cannot tell these cases apart.
                if (response.IsSuccessStatusCode)
                {
                    string content = await response.Content.ReadAsStringAsync();

                    return JsonSerializer.Deserialize<UpdateInfo>(
                        content, 
                        new JsonSerializerOptions { PropertyNameCaseInsensitive = true }
                    );
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static void StartUpdate(UpdateInfo info)
        {
            try
            {
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string updaterPath = Path.Combine(appDir, "updater.exe");
                
                if (!File.Exists(updaterPath))
                {
                    // 开发环境可能位于项目根目录，尝试向上查找
                    updaterPath = Path.Combine(Directory.GetParent(appDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))?.FullName ?? "", "updater.exe");
                }
                
                if (!File.Exists(updaterPath))
                {
                    throw new FileNotFoundException("未找到更新程序 updater.exe，请确保其位于安装目录中。");
                }

                // ProcessName carries no extension, so .exe is appended; for example, CadConverter
                // gives CadConverter.exe.
                string currentExe = System.Diagnostics.Process.GetCurrentProcess().ProcessName + ".exe";
                int currentPid = System.Diagnostics.Process.GetCurrentProcess().Id;

                // Double quotes are stripped and a trailing backslash is trimmed because either
                // would end the quoted argument early. In Windows argument parsing, a backslash
                // before a closing quote escapes that quote.
                string downloadUrl = (info.Download_url ?? "").Replace("\"", "").TrimEnd('\\');
                string packageHash = (info.Package_hash ?? "").Replace("\"", "").TrimEnd('\\');

                string args = $"--url \"{downloadUrl}\" " +
                              $"--hash \"{packageHash}\" " +
                              $"--dir \"{appDir.TrimEnd('\\')}\" " +
                              $"--exe \"{currentExe}\" " +
                              $"--pid {currentPid}";

                System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo(updaterPath)
                {
                    Arguments = args,
                    UseShellExecute = true,
                    CreateNoWindow = false
                };
                System.Diagnostics.Process.Start(psi);

                // 关闭主程序以允许 updater 覆盖文件
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Shown when the updater is missing or cannot be started; the application keeps
                // running in that case.
                ModernMessageBox.Show(Application.Current.MainWindow, "启动更新失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
