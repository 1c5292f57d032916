/*
 * Keeps a tray icon for a WPF application by calling Shell_NotifyIcon directly. The constructor
 * creates a hidden zero-size message window, registers a private window message, and adds the icon
 * with that message as its callback, so the shell posts mouse events to WndProc. A left-button
 * release shows or creates the main window. A right-button release builds a menu that opens the
 * main window, toggles the drop-zone panel or exits. Dispose removes the icon using the same
 * window handle and id 1 that added it, then frees the icon handle and the window.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CadConverter;

namespace CadConverter.Services
{
    /// <summary>
    /// 托盘服务：通过 Win32 Shell_NotifyIcon 在系统托盘显示应用图标，
    /// 支持单击打开主界面、右键弹出菜单（含打开拖拽面板）。
    /// </summary>
    internal sealed class TrayService : IDisposable
    {
        /// <summary>
        /// Used only to shut down on exit; the main window and dispatcher are reached through
        /// Application.Current.
        /// </summary>
        private readonly Application _app;
        /// <summary>
        /// Called only when Application.Current has no main window, so the application can start
        /// without one and create it on the first click.
        /// </summary>
        private readonly Func<Window> _mainWindowFactory;
        private HwndSource? _source;
        private uint _callbackMessageId;
        /// <summary>
        /// True only if NIM_ADD succeeded; RemoveNotifyIcon does nothing while it is false.
        /// </summary>
        private bool _iconAdded;
        private DropZoneWindow? _dropZone;
        /// <summary>
        /// At most one of these two fields owns the tray icon. _hIcon holds an icon loaded with
        /// LoadImage and is freed with DestroyIcon. _iconRef holds an icon extracted from the
        /// executable and is freed by disposing the Icon object.
        /// </summary>
        private System.Drawing.Icon? _iconRef;
        private IntPtr _hIcon;

        /// <summary>
        /// Mirrors the Win32 NOTIFYICONDATAW layout field by field. cbSize tells the shell which
        /// layout is being passed, so fields must not be reordered or resized.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NOTIFYICONDATA
        {
            public uint cbSize;
            public IntPtr hWnd;
            public uint uID;
            public uint uFlags;
            public uint uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string szTip;
            public uint dwState;
            public uint dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string szInfo;
            public uint uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Shell_NotifyIcon(int dwMessage, ref NOTIFYICONDATA lpdata);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern uint RegisterWindowMessage(string lpString);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadImage(IntPtr hInst, string lpszName, uint uType, int cxDesired, int cyDesired, uint fuLoad);

        private const int NIM_ADD = 0;
        private const int NIM_DELETE = 2;
        private const uint NIF_MESSAGE = 0x00000001;
        private const uint NIF_ICON = 0x00000002;
        private const uint NIF_TIP = 0x00000004;
        private const uint IMAGE_ICON = 1;
        private const uint LR_LOADFROMFILE = 0x00000010;

        public TrayService(Application app, Func<Window> mainWindowFactory)
        {
            _app = app;
            _mainWindowFactory = mainWindowFactory;
            InitializeHwnd();
            AddNotifyIcon();
        }

        private void InitializeHwnd()
        {
            var parameters = new HwndSourceParameters("CadConverter.Tray")
            {
                Width = 0,
                Height = 0,
                WindowStyle = unchecked((int)0x80000000), // WS_POPUP，不可见
                ExtendedWindowStyle = 0x00000080           // WS_EX_TOOLWINDOW，不显示在任务栏
            };
            _source = new HwndSource(parameters);
            _source.AddHook(WndProc);
            // The returned message id is the same for every caller that registers this string.
            // WndProc compares incoming messages against it.
            _callbackMessageId = RegisterWindowMessage("CadConverter_TrayIconMessage");
        }

        private void AddNotifyIcon()
        {
            NOTIFYICONDATA nid = new()
            {
                cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _source!.Handle,
                uID = 1,
                uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
                uCallbackMessage = _callbackMessageId,
                hIcon = LoadAppIcon(),
                szTip = "CAD转换器"
            };
            // A false return leaves _iconAdded false. No tray icon is then shown, and nothing is
            // deleted later.
            _iconAdded = Shell_NotifyIcon(NIM_ADD, ref nid);
        }

        private IntPtr LoadAppIcon()
        {
            try
            {
                // 1. 优先从运行目录加载 app.ico
                string icoPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
                if (File.Exists(icoPath))
                    return _hIcon = LoadImage(IntPtr.Zero, icoPath, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);

                // 2. 尝试从 exe 关联图标提取
                string exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
                if (!string.IsNullOrEmpty(exePath))
                {
                    var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);
                    if (icon != null)
                    {
                        _iconRef = icon;
                        // The handle belongs to the Icon object kept in _iconRef, which is
                        // disposed in Dispose.
                        return icon.Handle;
                    }
                }
            }
            catch { }
            // Zero is passed on as the icon handle when neither source exists or any step throws.
            return IntPtr.Zero;
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == (int)_callbackMessageId)
            {
                // With this callback style, lParam carries the mouse message that occurred over
                // the icon.
                int notifyCode = (int)lParam;
                const int WM_LBUTTONUP = 0x0202;
                const int WM_RBUTTONUP = 0x0205;

                switch (notifyCode)
                {
                    case WM_LBUTTONUP:
                        ShowMainWindow();
                        handled = true;
                        break;
                    case WM_RBUTTONUP:
                        ShowContextMenu();
                        handled = true;
                        break;
                }
            }
            // Zero is returned for every message; only the handled flag tells the source whether
            // the hook consumed it.
            return IntPtr.Zero;
        }

        private void ShowMainWindow()
        {
            // Invoke runs the lambda synchronously on the UI thread, which is required before
            // touching WPF windows.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (Application.Current.MainWindow == null)
                {
                    var win = _mainWindowFactory();
                    Application.Current.MainWindow = win;
                    win.Show();
                }
                else
                {
                    var win = Application.Current.MainWindow;
                    win.Show();
                    // Restores a minimized window before activating it; Show alone would leave it
                    // minimized.
                    win.WindowState = WindowState.Normal;
                    win.Activate();
                }
            });
        }

        private void ShowContextMenu()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                var menu = new ContextMenu();

                var openItem = new MenuItem { Header = "打开主界面" };
                openItem.Click += (s, e) => ShowMainWindow();

                var dropZoneItem = new MenuItem { Header = "打开拖拽面板" };
                dropZoneItem.Click += (s, e) => ToggleDropZone();

                var exitItem = new MenuItem { Header = "退出" };
                exitItem.Click += (s, e) => Exit();

                menu.Items.Add(openItem);
                menu.Items.Add(dropZoneItem);
                menu.Items.Add(new Separator());
                menu.Items.Add(exitItem);

                // The menu is attached to no element, so it opens at the mouse position. A new
                // menu is built on every right click.
                menu.IsOpen = true;
            });
        }

        private void ToggleDropZone()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // A closed or hidden panel counts as absent, so the item opens a fresh
                // DropZoneWindow; only a visible panel gets closed.
                if (_dropZone == null || !_dropZone.IsVisible)
                {
                    _dropZone = new DropZoneWindow();
                    _dropZone.Topmost = true;
                    _dropZone.Show();
                }
                else
                {
                    _dropZone.Close();
                    _dropZone = null;
                }
            });
        }

        private void Exit()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The icon is removed before shutdown so the tray does not keep a stale entry
                // after the process ends.
                Dispose();
                _app.Shutdown();
            });
        }

        private void RemoveNotifyIcon()
        {
            if (!_iconAdded) return;
            var nid = new NOTIFYICONDATA
            {
                cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATA>(),
                hWnd = _source!.Handle,
                uID = 1
            };
            Shell_NotifyIcon(NIM_DELETE, ref nid);
            // Reset so that a second Dispose does not send NIM_DELETE again.
            _iconAdded = false;
        }

        /// <summary>Removes the icon from the tray, then releases the icon it showed and the hidden window.</summary>
        public void Dispose()
        {
            RemoveNotifyIcon();
            if (_hIcon != IntPtr.Zero) DestroyIcon(_hIcon);
            // Cleared after destroying so that repeated Dispose calls do not free the same handle
            // twice.
            _hIcon = IntPtr.Zero;
            _iconRef?.Dispose();
            _iconRef = null;
            _source?.Dispose();
        }
    }
}
