using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    /// <summary>
    /// The app's one window: a nav bar over five pages, the shown page in a scroll viewer and a
    /// timer that ticks it. Closing follows the CloseAction setting; a theme or language change
    /// replaces the whole window through Program.RebuildWindow.
    /// </summary>
    public sealed class MainWindow : Window
    {
        private readonly Button[] _nav = new Button[5];
        private readonly ScrollViewer _scroll;
        private readonly DispatcherTimer _timer;
        private IPage _page;
        private bool _rebuilding;
        /// <summary>Set on Closed, so a reload queued just before closing does nothing.</summary>
        private bool _closed;
        /// <summary>Volatile because the hub may raise its events on another thread.</summary>
        private volatile bool _reloadQueued;

        private static ApexWatchPlugin Hub => ApexWatchPlugin.Instance;

        public MainWindow(int page)
        {
            var t = Themes.Current;
            var s = Hub.Settings;
            Title = "ApexWatch";
            Background = Themes.WindowBackground();
            FontFamily = Themes.Body;
            UseLayoutRounding = true;
            // The same floor as ApexWatchSettings.Normalize, so a saved size is never thrown away.
            MinWidth = 900;
            MinHeight = 600;
            Width = s.WindowWidth;
            Height = s.WindowHeight;
            // NaN means no position was saved yet: the window opens centred.
            if (!double.IsNaN(s.WindowLeft) && !double.IsNaN(s.WindowTop))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = s.WindowLeft;
                Top = s.WindowTop;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Order of the nav bar and of PageIndex: 0 status, 1 history, 2 zones, 3 kcal, 4 overlay.
            string[] labels = { U.S("nav_status"), U.S("nav_history"), U.S("nav_zones"), U.S("nav_kcal"), U.S("nav_overlay") };
            var bar = new UniformGrid { Rows = 1 };
            for (int i = 0; i < _nav.Length; i++)
            {
                int index = i;
                var b = new Button { Padding = new Thickness(12, 9, 12, 9) };
                U.SetButtonContent(b, labels[i], null, false);
                b.Click += (o, e) => U.Safe(() => ShowPage(index));
                _nav[i] = b;
                bar.Children.Add(b);
            }
            var nav = new Border
            {
                Background = Themes.B(t.NavBg),
                CornerRadius = new CornerRadius(t.Id == Themes.Telemetry ? 2 : 16),
                Padding = new Thickness(4),
                Margin = new Thickness(20, 14, 20, 10),
                Child = bar
            };
            _scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };
            var root = new DockPanel();
            DockPanel.SetDock(nav, Dock.Top);
            root.Children.Add(nav);
            root.Children.Add(_scroll);
            Content = root;

            ShowPage(page);

            // The recorder samples every 500 ms; ticking at the same rate keeps the live views
            // current without redrawing between samples.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += (o, e) =>
            {
                // A window hidden in the tray does no page work; flags set meanwhile are picked up
                // on the first tick after it is shown again.
                if (IsVisible && _page != null) _page.Tick();
            };
            _timer.Start();

            Hub.ProfileChanged += OnProfileChanged;
            Hub.ZonesChanged += OnZonesChanged;

            Loaded += (o, e) =>
            {
                // First run: no theme chosen yet. Deferred so the window is on screen as owner.
                if (Hub.Settings.Theme < 0)
                {
                    Dispatcher.BeginInvoke(new Action(() => new ThemePickWindow { Owner = this }.ShowDialog()));
                }
            };
        }

        public int PageIndex { get; private set; }

        /// <summary>Replaces the shown page with a freshly built page number index.</summary>
        public void ShowPage(int index)
        {
            index = Math.Max(0, Math.Min(_nav.Length - 1, index));
            if (_page is IDisposable old) old.Dispose();
            _page = CreatePage(index);
            PageIndex = index;
            _scroll.Content = new Border { Padding = new Thickness(20, 4, 20, 10), Child = _page.Build() };
            _scroll.ScrollToTop();

            var t = Themes.Current;
            for (int i = 0; i < _nav.Length; i++)
            {
                bool active = i == index;
                // Glass's active text colour is dark, so its active item sits on a white pill;
                // the other themes tint the pill with their primary colour.
                _nav[i].Background = !active ? Brushes.Transparent
                    : Themes.B(t.Id == Themes.Glass ? Themes.C(0xFFFFFFFFu) : Themes.WithAlpha(t.Primary, 0x38));
                _nav[i].Foreground = Themes.B(active ? t.NavActive : t.NavInactive);
            }
        }

        private IPage CreatePage(int index)
        {
            switch (index)
            {
                case 1: return new HistoryPage(this);
                case 2: return new ZonesPage();
                case 3: return new KcalPage();
                case 4: return new OverlayPage();
                default: return new StatusPage(this);
            }
        }

        /// <summary>Builds the current page again, keeping the scroll position.</summary>
        public void ReloadPage()
        {
            double offset = _scroll.VerticalOffset;
            ShowPage(PageIndex);
            _scroll.ScrollToVerticalOffset(offset);
        }

        private void OnProfileChanged()
        {
            QueueReload();
        }

        private void OnZonesChanged()
        {
            // The zones page refills its own rows after SetZones; reloading it would also wipe
            // the message it has just shown.
            if (PageIndex != 2) QueueReload();
        }

        /// <summary>
        /// The hub may raise its events off the UI thread, and a profile switch raises several at
        /// once: they become one reload on the dispatcher.
        /// </summary>
        private void QueueReload()
        {
            if (_reloadQueued) return;
            _reloadQueued = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                _reloadQueued = false;
                if (!_closed) ReloadPage();
            }));
        }

        /// <summary>Stores the normal (not maximized or minimized) bounds in the settings.</summary>
        public void SaveBounds()
        {
            Rect r = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            if (r.IsEmpty) return;
            var s = Hub.Settings;
            s.WindowLeft = r.Left;
            s.WindowTop = r.Top;
            s.WindowWidth = r.Width;
            s.WindowHeight = r.Height;
            Hub.RequestSaveSettings();
        }

        /// <summary>Closes this window for the one RebuildWindow has already shown.</summary>
        public void CloseForRebuild()
        {
            _rebuilding = true;
            Close();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Program.Exit closes every window on its way out: no prompt then.
            if (_rebuilding || Program.Exiting) return;
            // The window stays; what the X does runs once the close event is over, because a
            // window cannot be hidden or own a dialog while it is closing.
            e.Cancel = true;
            Dispatcher.BeginInvoke(new Action(() => U.Safe(CloseRequested)));
        }

        private void CloseRequested()
        {
            var s = Hub.Settings;
            int action = s.CloseAction;
            if (action == 0)
            {
                var dlg = new ClosePromptWindow { Owner = this };
                // Dismissed without a button, the prompt's default (tray) applies but is not
                // stored.
                bool answered = dlg.ShowDialog() == true;
                action = dlg.Choice;
                if (answered && dlg.Remember)
                {
                    s.CloseAction = action;
                    Hub.RequestSaveSettings();
                }
            }
            if (action == 2)
            {
                Program.Exit();
                return;
            }
            SaveBounds();
            Hide();
            Program.Tray?.NotifyBackground();
        }

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            _timer.Stop();
            Hub.ProfileChanged -= OnProfileChanged;
            Hub.ZonesChanged -= OnZonesChanged;
            if (_page is IDisposable page) page.Dispose();
            _page = null;
            base.OnClosed(e);
        }
    }
}
