/*
 * Code-behind for a window that converts drawing and PDF files. The user picks one of five
 * modules, builds a file list, chooses an output folder and starts conversions, which run on a
 * worker thread through CadConverterService. `_fileItems` is bound to the grid and holds only the
 * current module's files; `SelectMenu` swaps it in and out of `_moduleFileCache`, and
 * `_currentMenu` decides the file filters, the visible option controls and the converter called.
 * Every conversion first passes the license gate in `EnsureAuthorizedAsync`. Login, update checks,
 * advertising banners and a plain key=value settings file are handled alongside. The constructor
 * reads the settings, and the network work waits until the window's content has rendered.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Threading;
using System.Windows.Input;
using CadConverter.Services;
using OpenFolderDialog = Microsoft.Win32.OpenFolderDialog;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace CadConverter
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Settings file under the per-user local application data folder. `SaveSettings` rewrites
        /// all of it, and `LoadSettings` reads it back line by line by key prefix.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CadConverter", "settings.txt");

        /// <summary>
        /// Sidebar entry that is highlighted now. It is null after returning to the home page, so
        /// `SelectMenu` only clears a highlight when one exists.
        /// </summary>
        private Border? _selectedMenu;
        /// <summary>
        /// Files of the active module and nothing else; the grid shows this collection. The lists
        /// of other modules stay in `_moduleFileCache` until `SelectMenu` copies them back in here.
        /// </summary>
        private ObservableCollection<FileItem> _fileItems = new ObservableCollection<FileItem>();
        /// <summary>
        /// Module key that every module-dependent branch reads: file filters, option controls and
        /// the converter chosen in `ConvertFile`. Returning to the home page leaves it unchanged.
        /// </summary>
        private string _currentMenu = "CadToPdf";
        /// <summary>
        /// Output folder used whenever `_useSourceDir` is false. `LoadSettings` sets it to the
        /// desktop when the settings give no value.
        /// </summary>
        private string _customOutputPath = "";
        /// <summary>
        /// Output folders used recently, newest first. `AddRecentPath` caps the list at five;
        /// `SaveSettings` and `UpdateOutputPathUI` read only the first five entries.
        /// </summary>
        private List<string> _recentPaths = new List<string>();
        /// <summary>
        /// Replaced on each folder import. The cancel button of the loading popup cancels it.
        /// </summary>
        private CancellationTokenSource? _loadingCts;
        /// <summary>
        /// Spins the loading icon while a folder import runs. It is created once, in
        /// `InitLoadingAnimation`.
        /// </summary>
        private DispatcherTimer? _loadingAnimTimer;
        /// <summary>
        /// When true, each output goes next to its source file. It is saved, and the output path
        /// combo selects it.
        /// </summary>
        private bool _useSourceDir = false;
        /// <summary>
        /// Filled only from the settings file and written back by `SaveSettings`. `ConvertFile`
        /// passes it on, and sends null when it is blank.
        /// </summary>
        private string _fileNameTemplate = "";
        /// <summary>
        /// Last auth code obtained, saved with `_authTime`, which is a Unix time in seconds. Both
        /// feed the 24-hour re-check in `SilentCheckLicenseAsync`.
        /// </summary>
        private string _authCode = "";
        private long _authTime = 0;
        /// <summary>
        /// Kept in memory only, so each run starts unlicensed until `SilentCheckLicenseAsync` or
        /// `EnsureAuthorizedAsync` sets it.
        /// </summary>
        private bool _isLicenseValid = false;
        /// <summary>
        /// Token source for the browser login poll. `CancelLoginBtn_Click` cancels it.
        /// </summary>
        private CancellationTokenSource? _loginCts;

        /// <summary>
        /// One saved file list per module. The keys must match the names passed to `SelectMenu`:
        /// under an unknown key, `SaveCurrentModuleFiles` skips saving and `LoadModuleFiles` loads
        /// an empty list.
        /// </summary>
        private Dictionary<string, List<FileItem>> _moduleFileCache = new Dictionary<string, List<FileItem>>
        {
            { "CadToPdf", new List<FileItem>() },
            { "CadToImage", new List<FileItem>() },
            { "PdfToCad", new List<FileItem>() },
            { "CadVersion", new List<FileItem>() },
            { "CadFormat", new List<FileItem>() }
        };

        public MainWindow()
        {
            // Must run first. `LoadSettings` ends in `UpdateOutputPathUI`, which fills and selects
            // items in combo boxes created here.
            InitializeComponent();
            FileDataGrid.ItemsSource = _fileItems;
            // Runs before the window is shown. The restored auth token is therefore already in
            // AuthService when `InitializeAuthAsync` validates it.
            LoadSettings();
            InitLoadingAnimation();
            // Network calls are started only after the first render, so a slow server does not
            // delay the window appearing.
            ContentRendered += MainWindow_ContentRendered;
            Closing += MainWindow_Closing;
        }

        /// <summary>
        /// The auth step is awaited first so that the login area shows the restored user. The
        /// banner load and the update check are then started and left running without being
        /// awaited.
        /// </summary>
        private async void MainWindow_ContentRendered(object sender, EventArgs e)
        {
            VersionText.Text = "版本号：v" + UpdateService.CurrentVersion;
            await InitializeAuthAsync();
            LoadTopAdv();
            SilentCheckUpdateAsync();
        }

        /// <summary>
        /// Background update check at startup. Any exception, network failures included, is
        /// swallowed, so startup never shows an error from here.
        /// </summary>
        private async Task SilentCheckUpdateAsync()
        {
            try
            {
                var updateInfo = await UpdateService.CheckForUpdateAsync();
                if (updateInfo != null && updateInfo.Has_update)
                {
                    string msg = $"发现新版本 v{updateInfo.Version}\n\n" +
                                 $"更新日志：\n{updateInfo.Update_log}\n\n" +
                                 "是否立即更新？";
                    
                    // A mandatory update only shows an OK box and then starts the update. The user
                    // cannot decline it, and the optional prompt below is skipped.
                    if (updateInfo.Is_mandatory)
                    {
                         ModernMessageBox.Show(this, "必须更新到新版本 v" + updateInfo.Version + " 才能继续使用。\n\n更新日志：\n" + updateInfo.Update_log, "强制更新", MessageBoxButton.OK, MessageBoxImage.Information);
                         UpdateService.StartUpdate(updateInfo);
                         return;
                    }

                    if (ModernMessageBox.Show(this, msg, "发现新版本", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    {
                        UpdateService.StartUpdate(updateInfo);
                    }
                }
            }
            catch (Exception)
            {
                // Silent check, ignore errors
            }
        }

        /// <summary>
        /// Manual update check. The button is disabled while the request runs, and the `finally`
        /// block restores its text and state whether the check succeeds, finds nothing or throws.
        /// </summary>
        private async void CheckUpdateBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CheckUpdateBtn.IsEnabled = false;
                CheckUpdateBtn.Content = "正在检查...";
                var updateInfo = await UpdateService.CheckForUpdateAsync();
                // A null result is treated the same as "no update", so the user is told they
                // already have the latest version.
                if (updateInfo != null && updateInfo.Has_update)
                {
                    string msg = $"发现新版本 v{updateInfo.Version}\n\n" +
                                 $"更新日志：\n{updateInfo.Update_log}\n\n" +
                                 "是否立即更新？";
                    if (ModernMessageBox.Show(this, msg, "发现新版本", MessageBoxButton.YesNo, MessageBoxImage.Question) 
                        == MessageBoxResult.Yes)
                    {
                        UpdateService.StartUpdate(updateInfo);
                    }
                }
                else
                {
                    ModernMessageBox.Show(this, "当前已是最新版本", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(this, "检查更新失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                CheckUpdateBtn.IsEnabled = true;
                CheckUpdateBtn.Content = "检查更新";
            }
        }

        /// <summary>
        /// The license check runs first. Then a token restored from the settings is checked with
        /// the server. A rejected token is cleared and saved at once, so the next start does not
        /// try it again.
        /// </summary>
        private async Task InitializeAuthAsync()
        {
            try
            {
                await SilentCheckLicenseAsync();
                if (!string.IsNullOrEmpty(AuthService.CurrentToken))
                {
                    if (await AuthService.CheckLoginAsync(AuthService.CurrentToken))
                    {
                        await AuthService.GetUserInfoAsync(AuthService.CurrentToken);
                    }
                    else
                    {
                        AuthService.SetToken("");
                        SaveSettings();
                    }
                }
                // Only reached when no call above throws. After an exception the login area keeps
                // its initial layout.
                UpdateLoginUI();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Sets `_isLicenseValid` without any dialog. With `Is_need_auth_code` equal to 1, a code
        /// sent by the server is adopted; otherwise a stored code is verified again only when it is
        /// less than a day old. A value of 0 means no code is needed. Any other value, or a null
        /// reply, clears the flag. An exception leaves the flag as it was, which is false at
        /// startup.
        /// </summary>
        private async Task SilentCheckLicenseAsync()
        {
            try
            {
                string machineCode = await AuthService.GetMachineCodeAsync();
                var authInfo = await AuthService.CheckNeedAuthCodeAsync(machineCode);
                
                if (authInfo != null)
                {
                    if (authInfo.Is_need_auth_code == 1)
                    {
                        if (!string.IsNullOrEmpty(authInfo.Auth_code))
                        {
                            _authCode = authInfo.Auth_code;
                            // `Auth_time` from the server is optional. Without it, the current
                            // time starts the 24-hour window.
                            _authTime = authInfo.Auth_time ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                            _isLicenseValid = true;
                            SaveSettings();
                        }
                        else if (!string.IsNullOrEmpty(_authCode))
                        {
                             long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                             // 86400 seconds is one day. Example: a code stored at t=1000 and
                             // checked at t=80000 has an age of 79000, so it is verified with the
                             // server. Checked at t=90000 the age is 89000, and the flag is
                             // cleared without a network call.
                             if (now - _authTime < 86400)
                             {
                                 _isLicenseValid = await AuthService.VerifyAuthCodeAsync(machineCode, _authCode);
                             }
                             else
                             {
                                 _isLicenseValid = false;
                             }
                        }
                        else
                        {
                             _isLicenseValid = false;
                        }
                    }
                    else if (authInfo.Is_need_auth_code == 0)
                    {
                        _isLicenseValid = true;
                    }
                    else
                    {
                        _isLicenseValid = false;
                    }
                }
                else
                {
                    _isLicenseValid = false;
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// License gate used before every conversion. When the flag is already set it returns at
        /// once. Otherwise it asks the server again and, if a code is still required and none is
        /// supplied, opens `AuthCodeDialog` pre-filled with the stored code. It returns true only
        /// when one of those routes grants the license.
        /// </summary>
        private async Task<bool> EnsureAuthorizedAsync()
        {
            if (_isLicenseValid) return true;

            try
            {
                string machineCode = await AuthService.GetMachineCodeAsync();
                var authInfo = await AuthService.CheckNeedAuthCodeAsync(machineCode);
                // Unlike the silent check, a failed request here is reported to the user, because
                // the user is waiting to convert.
                if (authInfo == null)
                {
                    ModernMessageBox.Show(this, "授权验证请求失败，请检查网络连接", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                if (authInfo.Is_need_auth_code == 0)
                {
                    _isLicenseValid = true;
                    return true;
                }

                if (!string.IsNullOrEmpty(authInfo.Auth_code))
                {
                    _authCode = authInfo.Auth_code;
                    _authTime = authInfo.Auth_time ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    _isLicenseValid = true;
                    SaveSettings();
                    return true;
                }

                // The dialog link is the server-supplied base URL with the machine code appended,
                // so the code the user obtains belongs to this device.
                string authUrl = $"{authInfo.Auth_code_url}?device_id={machineCode}&software_code=10015";
                var dialog = new AuthCodeDialog(authUrl, machineCode, _authCode);
                dialog.Owner = this;
                
                if (dialog.ShowDialog() == true)
                {
                    _authCode = dialog.ResultAuthCode;
                    // A code entered by hand gets the current time, which restarts the 24-hour
                    // window used at the next startup.
                    _authTime = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    _isLicenseValid = true;
                    SaveSettings();
                    return true;
                }
                // A cancelled dialog still keeps whatever code it returned, in memory only and
                // unsaved. The next dialog in this session opens pre-filled with it.
                _authCode = dialog.ResultAuthCode;
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(this, "授权验证出错: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        private async Task CheckLicenseAsync()
        {
            await Task.CompletedTask;
        }

        /// <summary>
        /// Switches between the login button and the user panel, based on
        /// `AuthService.CurrentUser`. It runs through `Dispatcher.Invoke`, so it can be called from
        /// any thread. The "logging in" panel is hidden in both branches.
        /// </summary>
        private void UpdateLoginUI()
        {
            Dispatcher.Invoke(() =>
            {
                if (AuthService.CurrentUser != null)
                {
                    LoginBtn.Visibility = Visibility.Collapsed;
                    LoggingInPanel.Visibility = Visibility.Collapsed;
                    UserPanelBtn.Visibility = Visibility.Visible;
                    UserNicknameTxt.Text = AuthService.CurrentUser.Nickname;
                    PopupNicknameTxt.Text = AuthService.CurrentUser.Nickname;
                    if (!string.IsNullOrEmpty(AuthService.CurrentUser.Avatar))
                    {
                        try
                        {
                            // An invalid avatar address makes the Uri or bitmap constructor throw.
                            // The `catch` leaves the previous pictures in place.
                            var img = new BitmapImage(new Uri(AuthService.CurrentUser.Avatar));
                            UserAvatarImg.ImageSource = img;
                            PopupAvatarImg.ImageSource = img;
                        }
                        catch { }
                    }
                }
                else
                {
                    UserPanelBtn.Visibility = Visibility.Collapsed;
                    LoggingInPanel.Visibility = Visibility.Collapsed;
                    LoginBtn.Visibility = Visibility.Visible;
                }
            });
        }

        /// <summary>
        /// Browser login. A nonce is generated and the web login page is opened with it. The token
        /// for that nonce is then polled for up to five minutes, or until cancelled. On success the
        /// user info is fetched and `SaveSettings` stores `AuthService.CurrentToken`. The `finally`
        /// block always resets the login area, whatever the outcome.
        /// </summary>
        private async void LoginBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LoginBtn.Visibility = Visibility.Collapsed;
                LoggingInPanel.Visibility = Visibility.Visible;
                var (encodedNonce, rawNonce) = AuthService.GenerateSignedNonce();
                string webLoginBase = await AuthService.GetWebLoginUrlAsync();
                string url = webLoginBase + "?client_type=desktop&client_nonce=" + encodedNonce;
                AuthService.OpenBrowser(url);

                // A new source for each attempt, so the cancel button only affects the poll that
                // is running now.
                _loginCts = new CancellationTokenSource();
                _loginCts.CancelAfter(TimeSpan.FromSeconds(300));
                string? token = await AuthService.PollTokenAsync(encodedNonce, _loginCts.Token);
                // An empty or null token is not an error: nothing is saved, and `UpdateLoginUI`
                // brings the login button back.
                if (!string.IsNullOrEmpty(token))
                {
                    await AuthService.GetUserInfoAsync(token);
                    SaveSettings();
                }
            }
            catch (OperationCanceledException)
            {
                ModernMessageBox.Show(this, "登录超时或已取消", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ModernMessageBox.Show(this, "登录异常：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                UpdateLoginUI();
            }
        }

        /// <summary>
        /// Cancels the token handed to `PollTokenAsync` in `LoginBtn_Click`. If no login was ever
        /// started, the null-conditional call does nothing.
        /// </summary>
        private void CancelLoginBtn_Click(object sender, RoutedEventArgs e)
        {
            _loginCts?.Cancel();
        }

        private void UserPanelBtn_Click(object sender, RoutedEventArgs e)
        {
            UserPopup.IsOpen = true;
        }

        /// <summary>
        /// Only acts when a token exists. `SaveSettings` then writes whatever token AuthService
        /// holds after the logout, and the popup is closed.
        /// </summary>
        private async void LogoutBtn_Click(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(AuthService.CurrentToken))
            {
                await AuthService.LogoutAsync(AuthService.CurrentToken);
                SaveSettings();
                UpdateLoginUI();
                UserPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Each line is matched by its key prefix, and the number passed to `Substring` is that
        /// prefix's length; "UseSourceDir=" has 13 characters, for example. Unknown lines are
        /// ignored, and a repeated single-valued key keeps its last value. `RecentPath` lines are
        /// appended in file order, which is newest first as `SaveSettings` writes them. Any read
        /// error is swallowed and the defaults stay.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    string[] lines = File.ReadAllLines(SettingsPath);
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("UseSourceDir="))
                        {
                            // Only the exact text "true" enables the flag. Any other value,
                            // including "True", counts as false.
                            _useSourceDir = line.Substring(13) == "true";
                        }
                        else if (line.StartsWith("CustomPath="))
                        {
                            _customOutputPath = line.Substring(11);
                        }
                        else if (line.StartsWith("RecentPath="))
                        {
                            _recentPaths.Add(line.Substring(11));
                        }
                        else if (line.StartsWith("AuthToken="))
                        {
                            AuthService.SetToken(line.Substring(10));
                        }
                        else if (line.StartsWith("AuthCode="))
                        {
                            _authCode = line.Substring(9);
                        }
                        else if (line.StartsWith("AuthTime="))
                        {
                            // A value that fails to parse leaves `_authTime` at 0. The code's age
                            // then exceeds one day, and the silent check marks the license
                            // invalid.
                            if (long.TryParse(line.Substring(9), out long t))
                            {
                                _authTime = t;
                            }
                        }
                        else if (line.StartsWith("NameTemplate="))
                        {
                            _fileNameTemplate = line.Substring(13);
                        }
                    }
                }
            }
            catch { }

            // 如果没有设置过自定义路径，默认使用桌面
            if (string.IsNullOrEmpty(_customOutputPath))
            {
                _customOutputPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }

            // Rebuilds the output combo from the values just loaded. This is why
            // `InitializeComponent` must have run before this point.
            UpdateOutputPathUI();
        }

        /// <summary>
        /// Rewrites the whole file on each call. It creates the folder on first use, writes one
        /// line per setting and then up to five recent paths. Values are written raw after their
        /// key. Any I/O error is ignored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                // `SettingsPath` is built from a rooted special folder, so its directory part is
                // never null here.
                string dir = Path.GetDirectoryName(SettingsPath)!;
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                List<string> lines = new List<string>
                {
                    "UseSourceDir=" + (_useSourceDir ? "true" : "false"),
                    "CustomPath=" + _customOutputPath,
                    "NameTemplate=" + _fileNameTemplate,
                    "AuthToken=" + AuthService.CurrentToken,
                    "AuthCode=" + _authCode,
                    "AuthTime=" + _authTime
                };

                foreach (string path in _recentPaths.Take(5))
                {
                    lines.Add("RecentPath=" + path);
                }

                File.WriteAllLines(SettingsPath, lines);
            }
            catch { }
        }

        /// <summary>
        /// Combo layout: index 0 is the "source folder" item and index 1 the "custom folder" item,
        /// recognised by their tags "source" and "custom" in the selection handler. Recent paths
        /// follow from index 2, so the loop removes only those.
        /// </summary>
        private void UpdateOutputPathUI()
        {
            // 清除之前添加的历史路径项
            while (OutputPathCombo.Items.Count > 2)
            {
                OutputPathCombo.Items.RemoveAt(2);
            }

            // 添加历史路径
            foreach (string path in _recentPaths.Take(5))
            {
                // Long paths are shortened for display; the Tag keeps the full path. Example: a
                // 50-character path becomes its first 20 characters, "...", and its last 17
                // characters, 40 characters in all.
                string displayPath = path.Length > 40 ? path.Substring(0, 20) + "..." + path.Substring(path.Length - 17) : path;
                OutputPathCombo.Items.Add(new ComboBoxItem { Content = displayPath, Tag = path });
            }

            if (_useSourceDir)
            {
                OutputPathCombo.SelectedIndex = 0;
                OutputPathText.Visibility = Visibility.Collapsed;
            }
            else
            {
                bool found = false;
                // Selects the recent entry whose full path equals the custom path. If none
                // matches, the generic custom item at index 1 is selected, and the text line below
                // still shows the path.
                for (int i = 2; i < OutputPathCombo.Items.Count; i++)
                {
                    if (OutputPathCombo.Items[i] is ComboBoxItem item)
                    {
                        if (item.Tag?.ToString() == _customOutputPath)
                        {
                            OutputPathCombo.SelectedIndex = i;
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    OutputPathCombo.SelectedIndex = 1;
                }
                OutputPathText.Text = _customOutputPath;
                OutputPathText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// The tag decides the mode. "custom" keeps the current `_customOutputPath` and opens no
        /// dialog, and a recent entry becomes the custom path without being moved to the front of
        /// `_recentPaths`. Every selection is saved at once.
        /// </summary>
        private void OutputPathCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (OutputPathCombo.SelectedItem is ComboBoxItem item)
            {
                string tag = item.Tag?.ToString() ?? "";
                if (tag == "source")
                {
                    _useSourceDir = true;
                    OutputPathText.Visibility = Visibility.Collapsed;
                }
                else if (tag == "custom")
                {
                    _useSourceDir = false;
                    OutputPathText.Visibility = Visibility.Visible;
                }
                else if (!string.IsNullOrEmpty(tag))
                {
                    // 历史路径
                    _useSourceDir = false;
                    _customOutputPath = tag;
                    OutputPathText.Text = tag;
                    OutputPathText.Visibility = Visibility.Visible;
                }
                SaveSettings();
            }
        }

        /// <summary>
        /// Output folder for one input. The source file's folder is used only in source-folder mode
        /// and only when a path is given. Example: "C:\in\a.dwg" gives "C:\in". A bare file name
        /// such as "a.dwg" has an empty directory, so it falls back to the custom path.
        /// </summary>
        private string GetOutputPath(string? sourceFilePath = null)
        {
            if (_useSourceDir && !string.IsNullOrEmpty(sourceFilePath))
            {
                string? dir = Path.GetDirectoryName(sourceFilePath);
                return string.IsNullOrEmpty(dir) ? _customOutputPath : dir;
            }
            return _customOutputPath;
        }

        /// <summary>
        /// Moves the path to the front with an exact, case-sensitive string match, then drops the
        /// sixth entry. Example: [A,B,C,D,E] plus C gives [C,A,B,D,E]; plus F gives [F,A,B,C,D,E],
        /// and removing index 5 drops E. The new order is saved and shown.
        /// </summary>
        private void AddRecentPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            
            // 移除已存在的相同路径
            _recentPaths.Remove(path);
            // 添加到最前面
            _recentPaths.Insert(0, path);
            // 只保留最近5个
            if (_recentPaths.Count > 5)
            {
                _recentPaths.RemoveAt(5);
            }
            SaveSettings();
            UpdateOutputPathUI();
        }

        /// <summary>
        /// Creates the spinner timer but does not start it. Each 30 ms tick turns the icon 10
        /// degrees, one full turn per 36 ticks, about 1.08 seconds.
        /// </summary>
        private void InitLoadingAnimation()
        {
            _loadingAnimTimer = new DispatcherTimer();
            _loadingAnimTimer.Interval = TimeSpan.FromMilliseconds(30);
            _loadingAnimTimer.Tick += (s, e) =>
            {
                LoadingRotate.Angle = (LoadingRotate.Angle + 10) % 360;
            };
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses on the top banner neither drag nor maximise the window. The banner's own
            // preview handler also marks the press as handled.
            if (IsDescendantOf(e.OriginalSource as DependencyObject, TopAdvBorder))
            {
                return; // 点击广告时不允许拖拽窗口
            }
            if (e.ClickCount == 2)
            {
                MaxBtn_Click(sender, e);
            }
            else
            {
                // `DragMove` only works while the left button is held, which is why it is called
                // from the button-down handler.
                DragMove();
            }
        }

        /// <summary>
        /// Walks up the visual tree from `source`. It returns true when it meets `ancestor`,
        /// including when `source` is `ancestor` itself, and false for null arguments or on
        /// reaching the root.
        /// </summary>
        private static bool IsDescendantOf(DependencyObject? source, DependencyObject? ancestor)
        {
            if (source == null || ancestor == null) return false;
            DependencyObject? current = source;
            while (current != null)
            {
                if (current == ancestor) return true;
                current = VisualTreeHelper.GetParent(current);
            }
            return false;
        }

        private void MinBtn_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Toggles between maximised and normal, and changes the button glyph to show which state a
        /// click will restore.
        /// </summary>
        private void MaxBtn_Click(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Maximized)
            {
                WindowState = WindowState.Normal;
                MaxBtn.Content = "☐";
            }
            else
            {
                WindowState = WindowState.Maximized;
                MaxBtn.Content = "❐";
            }
        }

        private void CloseBtn_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Public entry for choosing a module by name. The input is trimmed; null or an unknown
        /// name opens CadToPdf. Each case performs a full navigation, so the home page is hidden
        /// and the sidebar banners are reloaded.
        /// </summary>
        public void SetMode(string mode)
        {
            mode = mode?.Trim() ?? "";
            switch (mode)
            {
                case "CadToPdf":
                    NavigateToWorkPage("CadToPdf", MenuCadToPdf);
                    break;
                case "CadToImage":
                    NavigateToWorkPage("CadToImage", MenuCadToImage);
                    break;
                case "PdfToCad":
                    NavigateToWorkPage("PdfToCad", MenuPdfToCad);
                    break;
                case "CadVersion":
                    NavigateToWorkPage("CadVersion", MenuCadVersion);
                    break;
                case "CadFormat":
                    NavigateToWorkPage("CadFormat", MenuCadFormat);
                    break;
                default:
                    NavigateToWorkPage("CadToPdf", MenuCadToPdf);
                    break;
            }
        }

        /// <summary>
        /// A lazy sequence. Folders are searched through every subfolder and files are checked
        /// directly; paths that are neither are skipped. Extensions are lower-cased before
        /// comparison, so `validExts` entries must be lower-case with a leading dot. Callers copy
        /// the result to a list before it changes the file list.
        /// </summary>
        private IEnumerable<string> ExpandPaths(IEnumerable<string> paths, string[] validExts)
        {
            foreach (var path in paths)
            {
                if (System.IO.Directory.Exists(path))
                {
                    foreach (var file in System.IO.Directory.EnumerateFiles(path, "*.*", new System.IO.EnumerationOptions { RecurseSubdirectories = true }))
                    {
                        var ext = System.IO.Path.GetExtension(file).ToLower();
                        if (validExts.Contains(ext)) yield return file;
                    }
                }
                else if (System.IO.File.Exists(path))
                {
                    var ext = System.IO.Path.GetExtension(path).ToLower();
                    if (validExts.Contains(ext)) yield return path;
                }
            }
        }

        /// <summary>
        /// Files from outside the window, such as command-line arguments, can switch mode.
        /// ExpandPaths keeps every extension the program converts, so a file of the other kind
        /// switches the module below.
        /// </summary>
        public void AddFilesFromExternal(IEnumerable<string> files)
        {
            if (files == null) return;
            
            // The extensions of the current module. A file outside this set triggers a module
            // switch below.
            string[] validExts = _currentMenu == "PdfToCad" 
                ? new[] { ".pdf" } 
                : new[] { ".dwg", ".dxf" };

            foreach (var file in ExpandPaths(files, new[] { ".dwg", ".dxf", ".pdf" }).ToList())
            {
                var ext = System.IO.Path.GetExtension(file).ToLower();
                // Example, starting in CadToPdf with [a.dwg, b.pdf, c.dxf]. a.dwg is added. b.pdf
                // switches to PdfToCad, which caches the CadToPdf list, and is added there. c.dxf
                // switches back to CadToPdf, restoring a.dwg, and is added. Files end up in the
                // module that fits them, but the module shown is the last one switched to.
                if (!validExts.Contains(ext))
                {
                    if (ext == ".pdf") SetMode("PdfToCad");
                    else SetMode("CadToPdf");
                    
                    // Recomputed because `SetMode` has just changed `_currentMenu`.
                    validExts = _currentMenu == "PdfToCad" ? new[] { ".pdf" } : new[] { ".dwg", ".dxf" };
                }
                AddFileItem(file);
            }
            UpdateFileListVisibility();
        }

        /// <summary>
        /// Runs the same handler as the start button, license gate included. The handler is async
        /// void, so this returns before the conversions finish.
        /// </summary>
        public void StartConvertFromExternal()
        {
            StartConvert_Click(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Closing is always cancelled and the window is only hidden, so the instance and its state
        /// live on and can be shown again.
        /// </summary>
        private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (e != null)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        // 卡片导航事件处理
        private void CardCadToPdf_Click(object sender, MouseButtonEventArgs e)
        {
            NavigateToWorkPage("CadToPdf", MenuCadToPdf);
        }

        private void CardCadToImage_Click(object sender, MouseButtonEventArgs e)
        {
            NavigateToWorkPage("CadToImage", MenuCadToImage);
        }

        private void CardPdfToCad_Click(object sender, MouseButtonEventArgs e)
        {
            NavigateToWorkPage("PdfToCad", MenuPdfToCad);
        }

        private void CardCadVersion_Click(object sender, MouseButtonEventArgs e)
        {
            NavigateToWorkPage("CadVersion", MenuCadVersion);
        }

        private void CardCadFormat_Click(object sender, MouseButtonEventArgs e)
        {
            NavigateToWorkPage("CadFormat", MenuCadFormat);
        }

        /// <summary>
        /// Shows the work page, selects the module's files and options, and starts reloading the
        /// sidebar banners without waiting for them.
        /// </summary>
        private void NavigateToWorkPage(string menuName, Border menuItem)
        {
            HomePage.Visibility = Visibility.Collapsed;
            WorkPage.Visibility = Visibility.Visible;
            SelectMenu(menuItem, menuName);
            _ = LoadSidebarAdv();
        }

        /// <summary>
        /// Banners and their decoded images are parallel lists that share an index. The click
        /// handler matches `_sidebarAdvList` by the index of the image shown, so both lists must
        /// keep the same order and length.
        /// </summary>
        private List<AdvItem> _sidebarAdvList = new List<AdvItem>();
        private List<BitmapImage> _sidebarAdvImages = new List<BitmapImage>();
        /// <summary>
        /// Index into both lists above. Reset to 0 on each reload.
        /// </summary>
        private int _currentSidebarAdvIndex = 0;
        private DispatcherTimer? _sidebarAdvTimer;

        /// <summary>
        /// Fetches two banner positions and keeps the first banner of each, so there are at most
        /// two slides. Each image comes from a local copy cached for up to three days when one
        /// exists, otherwise straight from its URL. Any exception hides the banner area.
        /// </summary>
        private async Task LoadSidebarAdv()
        {
            try
            {
                var advList04 = await AdvService.GetAdvListAsync(AuthService.SoftwareNumber, "adv_position_04");
                var advList05 = await AdvService.GetAdvListAsync(AuthService.SoftwareNumber, "adv_position_05");
                
                _sidebarAdvList.Clear();
                _sidebarAdvImages.Clear();
                
                // 取第一个广告
                if (advList04 != null && advList04.Count > 0) _sidebarAdvList.Add(advList04[0]);
                if (advList05 != null && advList05.Count > 0) _sidebarAdvList.Add(advList05[0]);
                
                if (_sidebarAdvList.Count > 0)
                {
                    // Loops over a copy because a failing image removes its banner from
                    // `_sidebarAdvList` inside the loop.
                    foreach (var adv in _sidebarAdvList.ToList())
                    {
                        string? cachedPath = await AdvService.GetCachedAdImagePathAsync(adv.Adv_url, TimeSpan.FromDays(3));
                        await Dispatcher.InvokeAsync(() =>
                        {
                            try
                            {
                                var bitmap = new BitmapImage();
                                bitmap.BeginInit();
                                bitmap.UriSource = !string.IsNullOrWhiteSpace(cachedPath)
                                    ? new Uri(cachedPath!, UriKind.Absolute)
                                    : new Uri(adv.Adv_url, UriKind.Absolute);
                                // `OnLoad` makes the bitmap read all of its data when it loads,
                                // instead of keeping the source open for later reads.
                                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                                bitmap.EndInit();
                                // A slide whose image fails is dropped from both lists, so a click
                                // matched by position opens the banner that is shown.
                                _sidebarAdvImages.Add(bitmap);
                            }
                            catch (Exception) { _sidebarAdvList.Remove(adv); }
                        });
                    }
                    // Shows the area and starts rotation only if at least one image was built. The
                    // timer also starts for a single slide, but `NextSidebarAdv` then does
                    // nothing.
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (_sidebarAdvImages.Count > 0)
                        {
                            _currentSidebarAdvIndex = 0;
                            UpdateSidebarAdvDisplay();
                            AdvBorder.Visibility = Visibility.Visible;
                            StartSidebarAdvTimer();
                        }
                        else
                        {
                            AdvBorder.Visibility = Visibility.Collapsed;
                        }
                    });
                }
                else
                {
                    Dispatcher.Invoke(() => AdvBorder.Visibility = Visibility.Collapsed);
                }
            }
            catch (Exception)
            {
                Dispatcher.Invoke(() => AdvBorder.Visibility = Visibility.Collapsed);
            }
        }

        /// <summary>
        /// The timer is created once and reused. Later calls only restart it, so repeated banner
        /// loads do not add more Tick handlers.
        /// </summary>
        private void StartSidebarAdvTimer()
        {
            if (_sidebarAdvTimer == null)
            {
                _sidebarAdvTimer = new DispatcherTimer();
                _sidebarAdvTimer.Interval = TimeSpan.FromSeconds(5);
                _sidebarAdvTimer.Tick += (s, e) => NextSidebarAdv();
            }
            _sidebarAdvTimer.Start();
        }

        private void NextSidebarAdv()
        {
            if (_sidebarAdvImages.Count <= 1) return;
            // Wraps to the first slide: with two images the index goes 0, 1, 0.
            _currentSidebarAdvIndex = (_currentSidebarAdvIndex + 1) % _sidebarAdvImages.Count;
            UpdateSidebarAdvDisplay();
        }

        private void PrevSidebarAdv()
        {
            if (_sidebarAdvImages.Count <= 1) return;
            // The count is added before the modulo so the result never goes negative: at index 0
            // of 2, (0 - 1 + 2) % 2 = 1.
            _currentSidebarAdvIndex = (_currentSidebarAdvIndex - 1 + _sidebarAdvImages.Count) % _sidebarAdvImages.Count;
            UpdateSidebarAdvDisplay();
        }

        /// <summary>
        /// Shows the current image and updates the two indicator dots. The active dot is solid
        /// white; the other is white at alpha 128 of 255, half transparent. With one slide or none,
        /// the dots, the second dot and the arrows are hidden. An index outside the image list
        /// changes nothing.
        /// </summary>
        private void UpdateSidebarAdvDisplay()
        {
            if (_currentSidebarAdvIndex >= 0 && _currentSidebarAdvIndex < _sidebarAdvImages.Count)
            {
                AdvImage.Source = _sidebarAdvImages[_currentSidebarAdvIndex];
                if (Dot0 != null) Dot0.Fill = _currentSidebarAdvIndex == 0 ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 255, 255, 255));
                if (Dot1 != null) 
                {
                    Dot1.Fill = _currentSidebarAdvIndex == 1 ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(128, 255, 255, 255));
                    Dot1.Visibility = _sidebarAdvImages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                }
                AdvIndicators.Visibility = _sidebarAdvImages.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                if (_sidebarAdvImages.Count <= 1)
                {
                    BtnPrevAdv.Visibility = Visibility.Collapsed;
                    BtnNextAdv.Visibility = Visibility.Collapsed;
                }
            }
        }

        private void AdvBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Opens the target of the slide being shown. This relies on the banner list staying
            // aligned with the image list.
            if (_currentSidebarAdvIndex >= 0 && _currentSidebarAdvIndex < _sidebarAdvList.Count)
            {
                var adv = _sidebarAdvList[_currentSidebarAdvIndex];
                if (!string.IsNullOrEmpty(adv.Target_url))
                {
                    AuthService.OpenBrowser(adv.Target_url);
                }
            }
        }

        /// <summary>
        /// Hovering pauses rotation and shows the arrows. With only one slide the arrows stay
        /// hidden.
        /// </summary>
        private void AdvBorder_MouseEnter(object sender, MouseEventArgs e)
        {
            if (_sidebarAdvTimer != null) _sidebarAdvTimer.Stop();
            if (_sidebarAdvImages.Count > 1)
            {
                BtnPrevAdv.Visibility = Visibility.Visible;
                BtnNextAdv.Visibility = Visibility.Visible;
            }
        }

        private void AdvBorder_MouseLeave(object sender, MouseEventArgs e)
        {
            // Rotation resumes only when there is more than one slide to rotate.
            if (_sidebarAdvTimer != null && _sidebarAdvImages.Count > 1) _sidebarAdvTimer.Start();
            BtnPrevAdv.Visibility = Visibility.Collapsed;
            BtnNextAdv.Visibility = Visibility.Collapsed;
        }

        private void BtnPrevAdv_Click(object sender, RoutedEventArgs e)
        {
            PrevSidebarAdv();
            // Marks the click handled so it does not bubble on to the parent elements.
            e.Handled = true;
        }

        private void BtnNextAdv_Click(object sender, RoutedEventArgs e)
        {
            NextSidebarAdv();
            e.Handled = true;
        }

        /// <summary>
        /// The dot's Tag holds the slide index. A tag that is not a number, or is out of range, is
        /// ignored. The event is always handled, so a dot press does not also count as a banner
        /// click.
        /// </summary>
        private void Dot_Click(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                if (int.TryParse(fe.Tag?.ToString(), out int index) && index >= 0 && index < _sidebarAdvImages.Count)
                {
                    _currentSidebarAdvIndex = index;
                    UpdateSidebarAdvDisplay();
                }
            }
            e.Handled = true;
        }

        private async void SoftwareCustomization_Click(object sender, MouseButtonEventArgs e)
        {
            string? url = await AdvService.GetCustomUrlAsync();
            // A fixed address is used when the service returns no URL.
            AuthService.OpenBrowser(url ?? "https://vendor.example/");
        }

        private async void Feedback_Click(object sender, MouseButtonEventArgs e)
        {
            string? url = await AdvService.GetFeedbackUrlAsync();
            AuthService.OpenBrowser(url ?? "https://www.vendorsite.example/feedback?soft_number=10015");
        }

        /// <summary>
        /// Holds the whole list for the top position. Only its first banner is shown and opened.
        /// </summary>
        private List<AdvItem> _topAdvList = new List<AdvItem>();

        /// <summary>
        /// Loads only the first banner of the top position, preferring the three-day cached copy. A
        /// build failure, an empty list or any exception hides the top banner.
        /// </summary>
        private async Task LoadTopAdv()
        {
            try
            {
                var advList = await AdvService.GetAdvListAsync(AuthService.SoftwareNumber, "adv_position_01");
                if (advList != null && advList.Count > 0)
                {
                    _topAdvList = advList;
                    var adv = advList[0];
                    string? cachedPath = await AdvService.GetCachedAdImagePathAsync(adv.Adv_url, TimeSpan.FromDays(3));
                    await Dispatcher.InvokeAsync(() =>
                    {
                        try
                        {
                            var bitmap = new BitmapImage();
                            bitmap.BeginInit();
                            bitmap.UriSource = !string.IsNullOrWhiteSpace(cachedPath)
                                ? new Uri(cachedPath!, UriKind.Absolute)
                                : new Uri(adv.Adv_url, UriKind.Absolute);
                            bitmap.CacheOption = BitmapCacheOption.OnLoad;
                            bitmap.EndInit();
                            TopAdvImage.Source = bitmap;
                            TopAdvBorder.Visibility = Visibility.Visible;
                        }
                        catch (Exception) { TopAdvBorder.Visibility = Visibility.Collapsed; }
                    });
                }
                else
                {
                    Dispatcher.Invoke(() => TopAdvBorder.Visibility = Visibility.Collapsed);
                }
            }
            catch (Exception)
            {
                Dispatcher.Invoke(() => TopAdvBorder.Visibility = Visibility.Collapsed);
            }
        }

        /// <summary>
        /// Set by a press on the top banner and checked on release. A release with no press on the
        /// banner, such as a drag that ends over it, opens nothing.
        /// </summary>
        private bool _isTopAdvPressed = false;

        private void TopAdvBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _isTopAdvPressed = true;
            // Handling the preview press also stops the bubbling press, so the title bar does not
            // drag or maximise.
            e.Handled = true;
        }

        private void TopAdvBorder_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isTopAdvPressed) return;
            _isTopAdvPressed = false;
            
            if (_topAdvList.Count > 0 && !string.IsNullOrEmpty(_topAdvList[0].Target_url))
            {
                AuthService.OpenBrowser(_topAdvList[0].Target_url);
            }
        }

        /// <summary>
        /// The order of steps matters. The old module's files must be saved while `_currentMenu`
        /// still names that module; saved after the change, they would overwrite the new module's
        /// cache. Only then is the new list loaded and the panels updated. Choosing the module
        /// already selected just saves and reloads its own list.
        /// </summary>
        private void SelectMenu(Border menu, string menuName)
        {
            if (_selectedMenu != null)
            {
                _selectedMenu.Background = Brushes.Transparent;
            }
            
            // 保存当前模块的文件列表
            SaveCurrentModuleFiles();
            
            // Highlights the chosen entry; the previous one was cleared above.
            menu.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ECF5FF"));
            _selectedMenu = menu;
            _currentMenu = menuName;
            
            // 加载目标模块的文件列表
            LoadModuleFiles(menuName);
            
            UpdateFileListVisibility();
            UpdateSettingsForCurrentMenu();
        }

        private void SaveCurrentModuleFiles()
        {
            // Stores a copy of the list. The FileItem objects themselves are shared, so their
            // statuses and progress survive a switch between modules.
            if (!string.IsNullOrEmpty(_currentMenu) && _moduleFileCache.ContainsKey(_currentMenu))
            {
                _moduleFileCache[_currentMenu] = _fileItems.ToList();
            }
        }

        /// <summary>
        /// Clears the bound list and fills it from the cache. An unknown key leaves the list empty.
        /// </summary>
        private void LoadModuleFiles(string menuName)
        {
            _fileItems.Clear();
            if (_moduleFileCache.ContainsKey(menuName))
            {
                foreach (var fileItem in _moduleFileCache[menuName])
                {
                    _fileItems.Add(fileItem);
                }
            }
        }

        /// <summary>
        /// Hides every optional control and then shows those the module uses. The `PaperSize` combo
        /// is reused: CadToPdf fills it with paper sizes and CadVersion with target versions. The
        /// first output format is always selected.
        /// </summary>
        private void UpdateSettingsForCurrentMenu()
        {
            // 清空设置
            OutputFormat.Items.Clear();
            LblLineColor.Visibility = Visibility.Collapsed;
            LineColor.Visibility = Visibility.Collapsed;
            LblBgColor.Visibility = Visibility.Collapsed;
            BgColor.Visibility = Visibility.Collapsed;
            SettingsRow2.Visibility = Visibility.Collapsed;
            LblExtra.Visibility = Visibility.Collapsed;
            PaperSize.Visibility = Visibility.Collapsed;
            RbSplit.Visibility = Visibility.Collapsed;
            RbMerge.Visibility = Visibility.Collapsed;
            LblQuality.Visibility = Visibility.Collapsed;
            ImageQuality.Visibility = Visibility.Collapsed;

            switch (_currentMenu)
            {
                case "CadToPdf":
                    SupportedFormats.Text = "支持dxf、dwg格式文件";
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.pdf" });
                    LblLineColor.Visibility = Visibility.Visible;
                    LineColor.Visibility = Visibility.Visible;
                    LblBgColor.Visibility = Visibility.Visible;
                    BgColor.Visibility = Visibility.Visible;
                    SettingsRow2.Visibility = Visibility.Visible;
                    LblExtra.Visibility = Visibility.Visible;
                    LblExtra.Text = "纸张大小";
                    PaperSize.Visibility = Visibility.Visible;
                    UpdatePaperSizeOptions();
                    break;
                case "CadToImage":
                    SupportedFormats.Text = "支持dxf、dwg格式文件";
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.jpg" });
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.png" });
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.bmp" });
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.svg" });
                    LblLineColor.Visibility = Visibility.Visible;
                    LineColor.Visibility = Visibility.Visible;
                    LblBgColor.Visibility = Visibility.Visible;
                    BgColor.Visibility = Visibility.Visible;
                    SettingsRow2.Visibility = Visibility.Visible;
                    LblQuality.Visibility = Visibility.Visible;
                    ImageQuality.Visibility = Visibility.Visible;
                    break;
                case "PdfToCad":
                    SupportedFormats.Text = "支持pdf格式文件";
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.dwg (R2018-R2022 DWG)" });
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.dxf (R2018-R2022 ASCII DXF)" });
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.dxf (R2018-R2022 Binary DXF)" });
                    SettingsRow2.Visibility = Visibility.Visible;
                    LblExtra.Visibility = Visibility.Visible;
                    LblExtra.Text = "输出文件";
                    RbSplit.Visibility = Visibility.Visible;
                    RbMerge.Visibility = Visibility.Visible;
                    break;
                case "CadVersion":
                    SupportedFormats.Text = "支持dxf、dwg格式文件";
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "dwg" });
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "dxf" });
                    SettingsRow2.Visibility = Visibility.Visible;
                    LblExtra.Visibility = Visibility.Visible;
                    LblExtra.Text = "目标版本";
                    PaperSize.Visibility = Visibility.Visible;
                    UpdateVersionOptions();
                    break;
                case "CadFormat":
                    SupportedFormats.Text = "支持dxf、dwg格式文件";
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.dwf (ASCII DWF)" });
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.dwg (R2018-R2022 DWG)" });
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.dxf (R2018-R2022 ASCII DXF)" });
                    OutputFormat.Items.Add(new ComboBoxItem { Content = "*.dxf (R2018-R2022 Binary DXF)" });
                    break;
            }
            OutputFormat.SelectedIndex = 0;
        }

        /// <summary>
        /// Fills the paper list. Index 4 is A4, the default.
        /// </summary>
        private void UpdatePaperSizeOptions()
        {
            PaperSize.Items.Clear();
            PaperSize.Items.Add(new ComboBoxItem { Content = "A0 (841mmx1189mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "A1 (594mmx841mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "A2 (420mmx594mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "A3 (297mmx420mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "A4 (210mmx297mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "A5 (148mmx210mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "B0 (1000mmx1414mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "B1 (707mmx1000mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "B2 (500mmx707mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "B3 (353mmx500mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "B4 (250mmx353mm)" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "B5 (176mmx250mm)" });
            PaperSize.SelectedIndex = 4;
        }

        /// <summary>
        /// Fills the same combo with target versions, newest first, and selects the newest.
        /// </summary>
        private void UpdateVersionOptions()
        {
            PaperSize.Items.Clear();
            PaperSize.Items.Add(new ComboBoxItem { Content = "R2018-R2022 DWG" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "R2013-R2017 DWG" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "R2010-R2012 DWG" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "R2007-R2009 DWG" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "R2004-R2006 DWG" });
            PaperSize.Items.Add(new ComboBoxItem { Content = "R2000-R2003 DWG" });
            PaperSize.SelectedIndex = 0;
        }

        /// <summary>
        /// Saves the current module's files but keeps `_currentMenu`. A later navigation therefore
        /// saves and reloads that same list before switching.
        /// </summary>
        private void MenuHome_Click(object sender, MouseButtonEventArgs e)
        {
            // 保存当前模块的文件列表
            SaveCurrentModuleFiles();
            
            WorkPage.Visibility = Visibility.Collapsed;
            HomePage.Visibility = Visibility.Visible;
            
            // 清除菜单高亮
            if (_selectedMenu != null)
            {
                _selectedMenu.Background = Brushes.Transparent;
            }
            _selectedMenu = null;
        }

        private void MenuCadToPdf_Click(object sender, MouseButtonEventArgs e)
        {
            SelectMenu(MenuCadToPdf, "CadToPdf");
        }

        private void MenuCadToImage_Click(object sender, MouseButtonEventArgs e)
        {
            SelectMenu(MenuCadToImage, "CadToImage");
        }

        private void MenuPdfToCad_Click(object sender, MouseButtonEventArgs e)
        {
            SelectMenu(MenuPdfToCad, "PdfToCad");
        }

        private void MenuCadVersion_Click(object sender, MouseButtonEventArgs e)
        {
            SelectMenu(MenuCadVersion, "CadVersion");
        }

        private void MenuCadFormat_Click(object sender, MouseButtonEventArgs e)
        {

            SelectMenu(MenuCadFormat, "CadFormat");
        }

        /// <summary>
        /// Dialog filter follows the module. Files already in the list are skipped by
        /// `AddFileItem`.
        /// </summary>
        private void AddFile_Click(object sender, RoutedEventArgs e)
        {
            var filter = _currentMenu == "PdfToCad" ? "PDF文件|*.pdf" : "CAD文件|*.dwg;*.dxf|DWG文件|*.dwg|DXF文件|*.dxf";
            var fileDialog = new OpenFileDialog
            {
                Filter = filter,
                Multiselect = true
            };
            if (fileDialog.ShowDialog() == true)
            {
                foreach (var file in fileDialog.FileNames)
                {
                    AddFileItem(file);
                }
                UpdateFileListVisibility();
            }
        }

        /// <summary>
        /// Folder import. The whole tree is listed first and split by extension. Matching files are
        /// then added one at a time from a worker loop while a popup counts them. Files that do not
        /// match are reported in a dialog afterwards, not added.
        /// </summary>
        private async void AddFolder_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new OpenFolderDialog();
            if (folderDialog.ShowDialog() == true)
            {
                // A new token for each import, so a cancel from an earlier import does not stop
                // this one.
                _loadingCts = new CancellationTokenSource();
                
                string[] validExts = _currentMenu == "PdfToCad" 
                    ? new[] { ".pdf" } 
                    : new[] { ".dwg", ".dxf" };
                
                var allFiles = new List<string>();
                var invalidFiles = new List<string>();
                int countBefore = _fileItems.Count;
                
                // Subfolders that can't be read are passed over.
                foreach (var file in System.IO.Directory.GetFiles(folderDialog.FolderName, "*.*", new System.IO.EnumerationOptions { RecurseSubdirectories = true }))
                {
                    string ext = System.IO.Path.GetExtension(file).ToLower();
                    if (validExts.Contains(ext))
                    {
                        allFiles.Add(file);
                    }
                    else
                    {
                        invalidFiles.Add(file);
                    }
                }
                
                if (allFiles.Count > 0)
                {
                    LoadingPopup.Visibility = Visibility.Visible;
                    _loadingAnimTimer?.Start();
                    
                    int processed = 0;
                    int total = allFiles.Count;
                    
                    // The loop runs off the UI thread, but each add goes through
                    // `Dispatcher.Invoke`, because the bound collection and the popup text belong
                    // to the UI thread. The 10 ms pause lets the counter repaint: 300 files take
                    // at least about three seconds.
                    await Task.Run(() =>
                    {
                        foreach (var file in allFiles)
                        {
                            // Cancellation is checked before each file, so files already added
                            // stay in the list.
                            if (_loadingCts.Token.IsCancellationRequested) break;
                            
                            Dispatcher.Invoke(() => 
                            {
                                processed++;
                                LoadingText.Text = $"正在打开 {processed}/{total}";
                                AddFileItem(file);
                            });
                            Thread.Sleep(10);
                        }
                    });
                    
                    _loadingAnimTimer?.Stop();
                    LoadingPopup.Visibility = Visibility.Collapsed;
                }
                
                if (invalidFiles.Count > 0)
                {
                    // Only files that were added count: loading may be cancelled, and files already
                    // in the list are skipped.
                    ShowUnsupportedFilesDialog(_fileItems.Count - countBefore, invalidFiles);
                }
                
                UpdateFileListVisibility();
            }
        }

        /// <summary>
        /// Stops the import loop before its next file, and hides the popup and spinner at once.
        /// </summary>
        private void CancelLoading_Click(object sender, RoutedEventArgs e)
        {
            _loadingCts?.Cancel();
            _loadingAnimTimer?.Stop();
            LoadingPopup.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Builds a modal summary dialog in code. Its rows are a 45-pixel title bar, the message
        /// and file list, and a 60-pixel button bar. The count line reports every rejected file.
        /// Both bottom buttons, like the close glyph, only close the dialog.
        /// </summary>
        private void ShowUnsupportedFilesDialog(int successCount, List<string> invalidFiles)
        {
            var dialog = new Window
            {
                Title = "提示",
                Width = 550,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize
            };
            
            var mainBorder = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(8),
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0")),
                BorderThickness = new Thickness(1)
            };
            
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(45) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(60) });
            
            var titleBar = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EBEEF5")),
                BorderThickness = new Thickness(0, 0, 0, 1)
            };
            var titleGrid = new Grid { Margin = new Thickness(15, 0, 15, 0) };
            titleGrid.Children.Add(new TextBlock 
            { 
                Text = "提示", 
                FontSize = 14, 
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#303133")),
                VerticalAlignment = VerticalAlignment.Center
            });
            var closeBtn = new Button
            {
                Content = "✕",
                Width = 30,
                Height = 30,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#909399")),
                HorizontalAlignment = HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            closeBtn.Click += (s, e) => dialog.Close();
            titleGrid.Children.Add(closeBtn);
            titleBar.Child = titleGrid;
            Grid.SetRow(titleBar, 0);
            grid.Children.Add(titleBar);
            
            var stackPanel = new StackPanel { Margin = new Thickness(20) };
            
            var warningBorder = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FDF6EC")),
                Padding = new Thickness(15, 10, 15, 10),
                Margin = new Thickness(0, 0, 0, 15)
            };
            var warningPanel = new StackPanel { Orientation = Orientation.Horizontal };
            warningPanel.Children.Add(new TextBlock 
            { 
                Text = "⚠", 
                FontSize = 16, 
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6A23C")),
                Margin = new Thickness(0, 0, 10, 0)
            });
            warningPanel.Children.Add(new TextBlock 
            { 
                Text = $"成功导入文件{successCount}个，失败{invalidFiles.Count}个，失败原因如下", 
                FontSize = 13, 
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E6A23C"))
            });
            warningBorder.Child = warningPanel;
            stackPanel.Children.Add(warningBorder);
            
            var reasonPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            
            var reasonHeader = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            reasonHeader.Children.Add(new TextBlock 
            { 
                Text = "❗", 
                FontSize = 14, 
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F56C6C")),
                Margin = new Thickness(0, 0, 8, 0)
            });
            reasonHeader.Children.Add(new TextBlock 
            { 
                Text = "不支持该文件格式！", 
                FontSize = 13, 
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#303133"))
            });
            reasonPanel.Children.Add(reasonHeader);
            
            var scrollViewer = new ScrollViewer { MaxHeight = 200, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var fileListPanel = new StackPanel();
            
            // At most 50 rejected paths are listed. Each is trimmed to fit, and its tooltip shows
            // the full path.
            foreach (var file in invalidFiles.Take(50))
            {
                var fileText = new TextBlock 
                { 
                    Text = file,
                    FontSize = 12,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#606266")),
                    Margin = new Thickness(20, 3, 0, 3),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    ToolTip = file
                };
                fileListPanel.Children.Add(fileText);
            }
            scrollViewer.Content = fileListPanel;
            reasonPanel.Children.Add(scrollViewer);
            stackPanel.Children.Add(reasonPanel);
            
            Grid.SetRow(stackPanel, 1);
            grid.Children.Add(stackPanel);
            
            var bottomBar = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EBEEF5")),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            var bottomGrid = new Grid { Margin = new Thickness(20, 0, 20, 0) };
            
            var supportPanel = new StackPanel 
            { 
                Orientation = Orientation.Horizontal, 
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            supportPanel.Children.Add(new TextBlock { Text = "🎧", FontSize = 14, Margin = new Thickness(0, 0, 5, 0) });
            supportPanel.Children.Add(new TextBlock { Text = "联系客服", FontSize = 12, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#606266")) });
            bottomGrid.Children.Add(supportPanel);
            
            var buttonPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            var feedbackBtn = new Button
            {
                Content = "问题反馈",
                Width = 80,
                Height = 32,
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DCDFE6")),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#606266")),
                Margin = new Thickness(0, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            feedbackBtn.Click += (s, e) => dialog.Close();
            buttonPanel.Children.Add(feedbackBtn);
            
            var confirmBtn = new Button
            {
                Content = "确定",
                Width = 80,
                Height = 32,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#409EFF")),
                BorderThickness = new Thickness(0),
                Foreground = Brushes.White,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            confirmBtn.Click += (s, e) => dialog.Close();
            buttonPanel.Children.Add(confirmBtn);
            bottomGrid.Children.Add(buttonPanel);
            
            bottomBar.Child = bottomGrid;
            Grid.SetRow(bottomBar, 2);
            grid.Children.Add(bottomBar);
            
            mainBorder.Child = grid;
            dialog.Content = mainBorder;
            dialog.ShowDialog();
        }

        /// <summary>
        /// Ignores a path already in the current list, compared as an exact string. Otherwise it
        /// reads the file's size and adds a row whose page fields start at 1. `FileInfo.Length`
        /// throws if the file is gone.
        /// </summary>
        private void AddFileItem(string filePath)
        {
            // 检查是否已添加
            if (_fileItems.Any(f => f.FilePath == filePath)) return;

            var file = new System.IO.FileInfo(filePath);
            var fileItem = new FileItem
            {
                FilePath = filePath,
                FileName = file.Name,
                FileSize = FormatFileSize(file.Length),
                PageCount = 1,
                StartPage = 1,
                EndPage = 1
            };
            _fileItems.Add(fileItem);
        }

        /// <summary>
        /// Examples: 1023 gives "1023B"; 1536 gives "1.50KB"; 5242880 gives "5.00MB". Division is
        /// by 1024, and the number uses the current culture's decimal separator.
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes}B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F2}KB";
            return $"{bytes / (1024.0 * 1024.0):F2}MB";
        }

        /// <summary>
        /// Clears only the bound list. The module cache takes the empty list at the next switch.
        /// </summary>
        private void ClearFiles_Click(object sender, RoutedEventArgs e)
        {
            _fileItems.Clear();
            UpdateFileListVisibility();
        }

        private void DropArea_Click(object sender, MouseButtonEventArgs e)
        {
            AddFile_Click(sender, e);
        }

        /// <summary>
        /// Shows the copy cursor only for file drops; anything else is refused.
        /// </summary>
        private void DropArea_DragOver(object sender, DragEventArgs e)
        {
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Unlike external input, a drop never switches modules. Files of other types, and folder
        /// contents that do not match, are silently left out.
        /// </summary>
        private void DropArea_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                var files = (string[])e.Data.GetData(DataFormats.FileDrop);
                string[] validExts = _currentMenu == "PdfToCad" 
                    ? new[] { ".pdf" } 
                    : new[] { ".dwg", ".dxf" };

                foreach (var file in ExpandPaths(files, validExts).ToList())
                {
                    AddFileItem(file);
                }
                UpdateFileListVisibility();
            }
        }

        private void UpdateFileListVisibility()
        {
            if (_fileItems.Count > 0)
            {
                EmptyState.Visibility = Visibility.Collapsed;
                FileListPanel.Visibility = Visibility.Visible;
            }
            else
            {
                EmptyState.Visibility = Visibility.Visible;
                FileListPanel.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Converts one row. The button's Tag carries its FileItem. The license gate comes first,
        /// then the output check; the conversion runs on a worker thread. The grid is refreshed on
        /// each status or progress change.
        /// </summary>
        private async void ConvertSingle_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedAsync()) return;

            if (sender is Button btn && btn.Tag is FileItem item)
            {
                string outputDir = GetOutputPath(item.FilePath);
                // An empty custom path only blocks conversion when outputs are not going beside
                // their sources.
                if (!_useSourceDir && string.IsNullOrEmpty(_customOutputPath))
                {
                    ModernMessageBox.Show(this, "请先选择输出路径", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                item.Status = "转换中...";
                item.Progress = 5;
                FileDataGrid.Items.Refresh();

                var result = await Task.Run(() => ConvertFile(item.FilePath, progress =>
                {
                    // `Invoke` is synchronous, so the worker waits until each progress value has
                    // reached the grid.
                    Dispatcher.Invoke(() =>
                    {
                        item.Progress = progress;
                        FileDataGrid.Items.Refresh();
                    });
                }));

                item.Progress = result.Success ? 100 : 0;
                item.Status = result.Success ? "转换成功" : "转换失败";
                FileDataGrid.Items.Refresh();
                
                if (result.Success)
                {
                    // A success message other than the plain success text is shown to the user.
                    if (!string.IsNullOrEmpty(result.Message) && result.Message != "转换成功")
                    {
                        ModernMessageBox.Show(this, result.Message, "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    if (ChkOpenFolder.IsChecked == true)
                    {
                        if (!string.IsNullOrEmpty(result.OutputPath) && File.Exists(result.OutputPath))
                        {
                            // Selects the output file in Explorer when it exists; otherwise the
                            // output folder is opened if it exists.
                            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + result.OutputPath + "\"");
                        }
                        else if (Directory.Exists(outputDir))
                        {
                            System.Diagnostics.Process.Start("explorer.exe", outputDir);
                        }
                    }
                }
                else
                {
                    ModernMessageBox.Show(this, result.Message, "转换失败", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Opens Explorer with the source file selected, but only when its folder still exists.
        /// </summary>
        private void OpenLocation_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is FileItem item)
            {
                string dir = Path.GetDirectoryName(item.FilePath)!;
                if (Directory.Exists(dir))
                {
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + item.FilePath + "\"");
                }
            }
        }

        /// <summary>
        /// Removes the clicked row. The empty-state view returns when the list becomes empty.
        /// </summary>
        private void RemoveSingle_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is FileItem item)
            {
                _fileItems.Remove(item);
                UpdateFileListVisibility();
            }
        }

        /// <summary>
        /// Choosing a folder turns off source-folder mode. `AddRecentPath` then saves the change
        /// and rebuilds the combo, which selects the new recent entry.
        /// </summary>
        private void BrowseOutput_Click(object sender, RoutedEventArgs e)
        {
            var folderDialog = new OpenFolderDialog();
            if (folderDialog.ShowDialog() == true)
            {
                _customOutputPath = folderDialog.FolderName;
                _useSourceDir = false;
                OutputPathText.Text = folderDialog.FolderName;
                AddRecentPath(folderDialog.FolderName);
            }
        }

        /// <summary>
        /// Converts the list one file at a time, awaiting each before starting the next. A failure
        /// marks its row but does not stop the rest, and no per-file message is shown. At the end,
        /// Explorer can open the folder of the last successful output.
        /// </summary>
        private async void StartConvert_Click(object sender, RoutedEventArgs e)
        {
            if (!await EnsureAuthorizedAsync()) return;

            if (_fileItems.Count == 0)
            {
                ModernMessageBox.Show(this, "请先添加要转换的文件", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!_useSourceDir && string.IsNullOrEmpty(_customOutputPath))
            {
                ModernMessageBox.Show(this, "请选择输出路径", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Holds the folder of the latest successful output. It stays null when nothing
            // succeeds, and then no folder is opened.
            string? lastOutputDir = null;
            // Iterates a copy, since rows may be added or removed, or the module switched, while a
            // file converts; a row no longer in the list is not converted.
            foreach (var item in _fileItems.ToList())
            {
                if (item.Status == "转换成功" || !_fileItems.Contains(item)) continue; // 已转换成功的跳过

                item.Status = "转换中...";
                item.Progress = 5;
                FileDataGrid.Items.Refresh();

                var result = await Task.Run(() => ConvertFile(item.FilePath, progress =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        item.Progress = progress;
                        FileDataGrid.Items.Refresh();
                    });
                }));

                item.Progress = result.Success ? 100 : 0;
                item.Status = result.Success ? "转换成功" : "转换失败";
                FileDataGrid.Items.Refresh();
                if (result.Success && !string.IsNullOrEmpty(result.OutputPath))
                {
                    lastOutputDir = Path.GetDirectoryName(result.OutputPath);
                }
            }

            if (ChkOpenFolder.IsChecked == true && !string.IsNullOrEmpty(lastOutputDir) && Directory.Exists(lastOutputDir))
            {
                System.Diagnostics.Process.Start("explorer.exe", lastOutputDir);
            }
        }

        /// <summary>
        /// Runs on a worker thread. All option controls are read in a single `Dispatcher.Invoke`
        /// because they belong to the UI thread. Empty selections fall back to fixed defaults. The
        /// module in `_currentMenu` then picks the converter, which receives the source path, the
        /// output folder and the options.
        /// </summary>
        private ConvertResult ConvertFile(string filePath, Action<int>? progressCallback = null)
        {
            string outputDir = "";
            var options = new ConvertOptions();
            
            Dispatcher.Invoke(() =>
            {
                options.OutputFormat = (OutputFormat.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "pdf";
                options.LineColor = (LineColor.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "彩色";
                options.BgColor = (BgColor.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "白色";
                options.SplitPages = RbSplit.IsChecked == true;
                options.PaperSize = (PaperSize.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "A4 (210mmx297mm)";
                var qualityText = (ImageQuality.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "普通 (推荐)";
                // The first quality keyword tested wins. A label with neither keyword maps to the
                // normal level.
                options.ImageQuality = qualityText.Contains("高清") ? "高清" : qualityText.Contains("超清") ? "超清" : "普通";
                options.FileNameTemplate = string.IsNullOrWhiteSpace(_fileNameTemplate) ? null : _fileNameTemplate;
                
                if (_currentMenu == "CadVersion")
                {
                    // In CadVersion the `PaperSize` combo holds the version list, so its text is
                    // the target version.
                    options.TargetVersion = options.PaperSize;
                }
                
                outputDir = GetOutputPath(filePath);
            });
            
            // Set outside the Invoke block: the callback itself marshals to the UI thread when it
            // reports.
            options.ProgressCallback = progressCallback;

            // Dispatches on the module key. An unknown key returns a failed result instead of
            // throwing.
            return _currentMenu switch
            {
                "CadToPdf" => CadConverterService.ConvertCadToPdf(filePath, outputDir, options),
                "CadToImage" => CadConverterService.ConvertCadToImage(filePath, outputDir, options),
                "PdfToCad" => CadConverterService.ConvertPdfToCad(filePath, outputDir, options),
                "CadVersion" => CadConverterService.ConvertCadVersion(filePath, outputDir, options),
                "CadFormat" => CadConverterService.ConvertCadFormat(filePath, outputDir, options),
                _ => new ConvertResult { Success = false, Message = "未知的转换类型" }
            };
        }
    }
}
