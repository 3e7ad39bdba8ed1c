/*
 * Puts a WinForms tray icon next to the app: clicks and the context menu call Program.ShowWindow
 * or Program.Exit, and a two-second DispatcherTimer rebuilds the tooltip from Program.Hub's
 * current vitals and recorder. The icon stays hidden until Show is called. Refresh must be called
 * again when the language changes, and Dispose stops the timer before removing the icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Threading;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    /// <summary>SystemTray icon shown while the window is hidden.</summary>
    public sealed class TrayIcon : IDisposable
    {
        private readonly NotifyIcon _icon = new NotifyIcon();
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Limits the background balloon to once per instance.
        /// </summary>
        private bool _balloonShown;

        public TrayIcon()
        {
            try
            {
                using (System.IO.Stream s = typeof(TrayIcon).Assembly.GetManifestResourceStream("ApexWatch.Icon.ico"))
                {
                    // Picks the frame that matches the system's small-icon size from the .ico.
                    if (s != null) _icon.Icon = new Icon(s, SystemInformation.SmallIconSize);
                }
            }
            catch (Exception e) { PluginLog.Warn("Tray icon: " + e.Message); }
            // Falls back to the stock application icon when the resource is missing or failed to
            // load.
            if (_icon.Icon == null) _icon.Icon = SystemIcons.Application;

            _icon.Text = "ApexWatch";
            // Double-click or a single left-click opens the window.
            _icon.DoubleClick += (s, e) => Program.ShowWindow();
            // Reacts only to the left button, so a right click still opens the context menu.
            _icon.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Program.ShowWindow(); };
            Refresh();

            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _timer.Tick += (s, e) => UpdateText();
            _timer.Start();
        }

        /// <summary>Rebuilds the context menu with the current Language setting.</summary>
        public void Refresh()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add(Loc.T("win_tray_open"), null, (s, e) => Program.ShowWindow());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(Loc.T("win_tray_exit"), null, (s, e) => Program.Exit());
            // The new menu is attached before the old one is disposed, so the icon never points at
            // a disposed menu.
            ContextMenuStrip old = _icon.ContextMenuStrip;
            _icon.ContextMenuStrip = menu;
            if (old != null) old.Dispose();
        }

        public void Show() => _icon.Visible = true;

        public void NotifyBackground()
        {
            if (_balloonShown) return;
            _balloonShown = true;
            try
            {
                // Shows the balloon for 4000 ms; any error is ignored because the flag is already
                // set.
                _icon.ShowBalloonTip(4000, "ApexWatch", Loc.T("win_tray_running"), ToolTipIcon.Info);
            }
            catch { }
        }

        private void UpdateText()
        {
            ApexWatchPlugin hub = Program.Hub;
            if (hub == null) return;
            VitalsSnapshot v = hub.State.Current;
            // A value above zero is a usable reading; when connected without one, the tooltip
            // shows only the name.
            int hr = v.ValidHeartRate(DateTime.UtcNow);
            string text = "ApexWatch";
            if (hr > 0) text += " · " + hr + " bpm";
            else if (!v.Connected) text += " · " + Loc.T("st_disconnected");
            // Recording indicator.
            string rec = hub.Recorder != null && hub.Recorder.IsRecording ? hub.Recorder.CurrentGameName : "";
            if (!string.IsNullOrEmpty(rec)) text += " · " + rec;
            // Cuts the text to 63 characters to stay within NotifyIcon's tooltip length limit.
            if (text.Length > 63) text = text.Substring(0, 63);
            // Assigns the text only when it changed.
            if (_icon.Text != text) _icon.Text = text;
        }

        public void Dispose()
        {
            // The timer stops first so a tick cannot reach the disposed icon, and hiding removes
            // the icon from the tray right away.
            _timer.Stop();
            _icon.Visible = false;
            _icon.Dispose();
        }
    }
}
