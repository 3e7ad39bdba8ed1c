/*
 * Starts the desktop app as a single instance. A named mutex detects a copy that is already
 * running; in that case this process signals the running copy's named show event and exits. The
 * first instance creates the WPF application, logs unhandled errors, loads styles, initialises the
 * hub and applies its theme and run-at-logon setting, then shows a tray icon. A background thread
 * waits on the show and exit events and posts ShowWindow or Exit to the UI dispatcher. Exit sets
 * the shared Exiting flag first, so that later ShowWindow calls and the waiting thread stop doing
 * work.
 */
using FenvaRia.ApexWatch.Core;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using FenvaRia.ApexWatch.Desktop.UI;
using Microsoft.Win32;

namespace FenvaRia.ApexWatch.Desktop
{
    public static class Program
    {
        private const string MutexName = "FenvaRia.ApexWatch.Desktop.SingleInstance";
        private const string ShowEventName = "FenvaRia.ApexWatch.Desktop.Show";
        private const string ExitEventName = "FenvaRia.ApexWatch.Desktop.Exit";

        public static Application App { get; private set; }
        public static ApexWatchPlugin Hub { get; private set; }
        public static MainWindow Window { get; private set; }
        public static TrayIcon Tray { get; private set; }
        public static bool Exiting { get; private set; }

        [STAThread]
        public static int Main(string[] args)
        {
            bool created;
            // The mutex is requested as initially owned, and created comes back false when another
            // process already holds the name. The using block spans App.Run, so the name stays
            // held for the whole life of the first instance.
            using (var mutex = new Mutex(true, MutexName, out created))
            {
                if (!created)
                {
                    // OpenExisting throws if the running instance has not created the show event
                    // yet. The exception is swallowed, so the second launch then exits without any
                    // effect.
                    try
                    {
                        using (var ev = EventWaitHandle.OpenExisting(ShowEventName))
                        {
                            ev.Set();
                        }
                    }
                    catch
                    {
                    }
                    return 0;
                }

                // Startup.Sync writes this argument into the logon command, so launches at logon
                // start with only the tray icon and no window.
                bool background = args.Any(a => string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase));

                // With explicit shutdown, closing the main window leaves the process in the tray.
                // Only App.Shutdown in Exit ends the message loop.
                App = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                App.DispatcherUnhandledException += (s, e) =>
                {
                    PluginLog.Error("Unhandled UI error", e.Exception);
                    // Marking the exception handled keeps the dispatcher running after a UI error
                    // instead of ending the process.
                    e.Handled = true;
                };
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    PluginLog.Error("Unhandled error", e.ExceptionObject as Exception);
                };

                App.Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("pack://application:,,,/ApexWatch;component/UI/Styles.xaml", UriKind.Absolute)
                });

                // Init runs before Themes.Set and Startup.Sync because both of those read
                // Hub.Settings.
                Hub = new ApexWatchPlugin();
                Hub.Init();
                Themes.Set(Hub.Settings.Theme);
                U.ApplyTheme(App.Resources);
                Startup.Sync(Hub.Settings.RunAtStartup);

                Tray = new TrayIcon();
                Tray.Show();

                // Auto-reset means each Set from another launch wakes the waiter exactly once.
                var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                var exitEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ExitEventName);
                var waiter = new Thread(() =>
                {
                    var handles = new WaitHandle[] { showEvent, exitEvent };
                    while (true)
                    {
                        // WaitAny returns the index into handles, so 0 means show and 1 means
                        // exit. Once Exiting is set, the thread ends without posting anything.
                        int i = WaitHandle.WaitAny(handles);
                        if (Exiting) return;
                        if (i == 1)
                        {
                            App.Dispatcher.BeginInvoke(new Action(Exit));
                            return;
                        }
                        App.Dispatcher.BeginInvoke(new Action(ShowWindow));
                    }
                })
                {
                    // As a background thread it cannot keep the process alive after App.Run
                    // returns.
                    IsBackground = true,
                    Name = "ApexWatch events",
                };
                waiter.Start();

                if (!background)
                {
                    // The Loaded priority queues the first ShowWindow so that it runs once App.Run
                    // starts the dispatcher.
                    App.Dispatcher.BeginInvoke(new Action(ShowWindow), System.Windows.Threading.DispatcherPriority.Loaded);
                }

                App.Run();
                showEvent.Dispose();
                exitEvent.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Creates the window lazily on page 0, or reuses the existing one. Toggling Topmost on and
        /// then off pulls the window in front of other applications without leaving it pinned.
        /// </summary>
        public static void ShowWindow()
        {
            if (Exiting) return;
            if (Window == null)
            {
                Window = new MainWindow(0);
                // The handler clears Window only if the window that closed is still the current
                // one, so a replaced window cannot null its successor.
                Window.Closed += (s, e) => { if (Window == s) Window = null; };
            }
            if (!Window.IsVisible) Window.Show();
            if (Window.WindowState == WindowState.Minimized)
            {
                Window.WindowState = WindowState.Normal;
            }
            Window.Activate();
            Window.Topmost = true;
            Window.Topmost = false;
            Window.Focus();
        }

        /// <summary>
        /// Replaces the main window with a new one on the given page after reapplying theme
        /// resources. The old window's position, size and maximised state carry over. The new
        /// window is shown before the old one closes, so the app is never left without a window.
        /// With no old window, bounds stays Rect.Empty and default placement applies.
        /// </summary>
        public static void RebuildWindow(int page)
        {
            U.ApplyTheme(App.Resources);
            var old = Window;
            var bounds = old != null ? new Rect(old.Left, old.Top, old.Width, old.Height) : Rect.Empty;
            bool wasMax = old != null && old.WindowState == WindowState.Maximized;
            Window = new MainWindow(page);
            Window.Closed += (s, e) =>
            {
                if (Window == s)
                {
                    Window = null;
                }
            };
            if (!bounds.IsEmpty)
            {
                Window.WindowStartupLocation = WindowStartupLocation.Manual;
                Window.Left = bounds.Left;
                Window.Top = bounds.Top;
                Window.Width = bounds.Width;
                Window.Height = bounds.Height;
            }
            Window.Show();
            if (wasMax) Window.WindowState = WindowState.Maximized;
            if (old != null) old.CloseForRebuild();
            Tray?.Refresh();
        }

        /// <summary>
        /// Each shutdown step has its own try block, so a failure in saving bounds, ending the hub
        /// or disposing the tray still lets App.Shutdown run.
        /// </summary>
        public static void Exit()
        {
            if (Exiting) return;
            Exiting = true;
            try
            {
                Window?.SaveBounds();
            }
            catch
            {
            }
            try
            {
                Hub?.End();
            }
            catch (Exception ex)
            {
                PluginLog.Error("Closing", ex);
            }
            try
            {
                Tray?.Dispose();
            }
            catch
            {
            }
            App.Shutdown();
        }
    }

    /// <summary>
    /// Keeps the current user's Run registry value in step with the setting. When enabled it writes
    /// the quoted executable path plus --background; when disabled it deletes the value only if it
    /// exists. Any registry failure is only logged as a warning.
    /// </summary>
    public static class Startup
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "ApexWatch";

        public static void Sync(bool enabled)
        {
            try
            {
                // CreateSubKey is the fallback when the Run key cannot be opened for writing.
                using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (key == null)
                    {
                        return;
                    }
                    if (enabled)
                    {
                        string exe = Process.GetCurrentProcess().MainModule.FileName;
                        key.SetValue(ValueName, "\"" + exe + "\" --background");
                    }
                    else if (key.GetValue(ValueName) != null)
                    {
                        key.DeleteValue(ValueName, false);
                    }
                }
            }
            catch (Exception ex)
            {
                PluginLog.Warn("Startup setting: " + ex.Message);
            }
        }
    }
}
