/*
 * Starts the application by hooking three global exception sources into a logger, starting
 * machine-code collection without awaiting it, and then reading command-line switches. The shell
 * install and uninstall switches do their work and exit before any UI appears. The --convert
 * switch queues a conversion on the dispatcher. Otherwise, and also after queuing a conversion, a
 * tray service is created with a factory that builds new main windows.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CadConverter.Services;

namespace CadConverter
{
    public partial class App : Application
    {
        /// <summary>
        /// Set once at the end of OnStartup; it stays null when a shell switch ends startup early.
        /// </summary>
        private TrayService? _tray;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            AppDomain.CurrentDomain.UnhandledException += (s, ex) => LogException("AppDomain", ex.ExceptionObject as Exception);
            // Marking dispatcher exceptions handled keeps the UI thread running after logging; the
            // other two handlers only log.
            DispatcherUnhandledException += (s, ex) => { LogException("Dispatcher", ex.Exception); ex.Handled = true; };
            TaskScheduler.UnobservedTaskException += (s, ex) => LogException("TaskScheduler", ex.Exception);

            // 启动时后台收集机器码
            var _ = AuthService.GetMachineCodeAsync();

            // Switches are tested in the order install, uninstall, convert, so when several are
            // given the earliest match in that order decides.
            if (e.Args?.Length > 0)
            {
                var argList = new List<string>(e.Args);
                if (argList.Contains("--install-shell"))
                {
                    ShellIntegration.RegisterContextMenus();
                    // Shutdown followed by return skips tray creation, so these switches run
                    // without UI and exit.
                    Shutdown();
                    return;
                }
                if (argList.Contains("--uninstall-shell"))
                {
                    ShellIntegration.UnregisterContextMenus();
                    Shutdown();
                    return;
                }
                if (argList.Contains("--convert"))
                {
                    // BeginInvoke defers the work until the dispatcher runs, which is after
                    // OnStartup has returned and the tray exists.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        try
                        {
                            var list = new List<string>(e.Args);
                            int idx = list.IndexOf("--convert");
                            if (idx >= 0 && idx + 1 < list.Count)
                            {
                                // The token after --convert is the mode and later tokens are
                                // candidate paths; for "--convert X a.dwg gone.dwg" where only
                                // a.dwg exists, mode is X and files is [a.dwg]. With no token
                                // after --convert, nothing happens.
                                var mode = list[idx + 1];

                                var files = list.Skip(idx + 2).Where(System.IO.File.Exists).ToArray();
                                // Paths that do not exist are dropped silently; if none remain, no
                                // window is opened.
                                if (files.Length > 0)
                                {
                                    // Reuses an existing main window when there is one; otherwise
                                    // it creates, registers and shows a new one. Whether one exists
                                    // is asked first, since a new window makes itself MainWindow.
                                    bool isNew = Current.MainWindow is not CadConverter.MainWindow;
                                    var main = Current.MainWindow as MainWindow ?? new MainWindow();
                                    if (isNew)
                                    {
                                        Current.MainWindow = main;
                                        main.Show();
                                    }

                                    // The mode is applied before the files are added and before
                                    // conversion starts.
                                    main.SetMode(mode);
                                    main.AddFilesFromExternal(files);
                                    main.StartConvertFromExternal();
                                }
                            }
                        }
                        catch (Exception ex) { LogException("Convert", ex); }
                    }));
                }
            }

            _tray = new TrayService(this, () => new MainWindow());
        }

        private void LogException(string source, Exception? ex)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "error_log.txt");
                // Null-conditional access lets a null exception, such as a non-Exception object
                // from the AppDomain handler, still produce an entry with empty fields.
                string msg = $"[{DateTime.Now}] Source: {source}\nException: {ex?.Message}\nStackTrace: {ex?.StackTrace}\nInner: {ex?.InnerException?.Message}\n\n";
                // Each entry is appended to error_log.txt beside the executable and then shown in
                // a message box; any failure in either step is swallowed, so the logger never
                // throws from inside a handler.
                File.AppendAllText(logPath, msg);
                System.Windows.MessageBox.Show($"程序发生错误 ({source}):\n{ex?.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }
    }
}
