/*
 * Shows the recorded sessions, favourite game tiles and recording options. Build creates the
 * panels, subscribes to recorder and game changes and loads the first list. The change handlers
 * only set a volatile dirty flag, and Tick performs the reload, so events raised on other threads
 * never touch controls. Reload lists session files on a worker task, then posts Show to the
 * window's dispatcher, which rebuilds both panels. The subscriptions are removed on Dispose or
 * when the window closes. SessionText builds the title and detail line of a session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Threading.Tasks;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Desktop.Games;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    public sealed class HistoryPage : IPage, IDisposable
    {
        private readonly MainWindow _window;
        private ApexWatchPlugin Hub { get { return ApexWatchPlugin.Instance; } }
        private StackPanel _recent;
        private StackPanel _favorites;
        private bool _showAll;
        private int _lastCount = -1;
        /// <summary>
        /// Volatile because the change events may set the flag on other threads while Tick reads it
        /// on the UI thread.
        /// </summary>
        private volatile bool _dirty;

        public HistoryPage(MainWindow window)
        {
            _window = window;
        }

        public UIElement Build()
        {
            var t = Themes.Current;
            var hub = Hub;

            var root = new StackPanel();
            _recent = new StackPanel();
            root.Children.Add(U.Card(U.Stack(U.Section(U.S("hist_recent")), _recent)));

            _favorites = new StackPanel();
            root.Children.Add(U.Card(U.Stack(U.Section(U.S("games_favorites")), _favorites)));

            var s = hub.Settings;
            var keep = U.Edit(s.MaxStoredSessions.ToString(), 90);
            // Toggling passes the current session limit back unchanged, so only the recording flag
            // changes.
            var switchRecord = U.Switch(U.S("hist_record"), s.RecordSessions,
                v => hub.SetRecordingOptions(v, s.MaxStoredSessions));
            // Text that is not an integer is ignored. The box is then reset from the settings, so
            // it shows the value that is actually stored and drops any invalid text.
            var apply = U.Button(U.S("btn_apply"), () =>
            {
                int n;
                if (U.TryInt(keep.Text, out n))
                {
                    hub.SetRecordingOptions(s.RecordSessions, n);
                }
                keep.Text = s.MaxStoredSessions.ToString();
            });
            var folder = U.Button(U.S("btn_open_folder"), () =>
            {
                try
                {
                    // The folder is created first so that Explorer can open it even before any
                    // session has been recorded. The quotes keep paths with spaces intact.
                    Directory.CreateDirectory(hub.Recorder.Folder);
                    Process.Start("explorer.exe", "\"" + hub.Recorder.Folder + "\"");
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("Open folder: " + ex.Message);
                }
            }, icon: "M10,4H4C2.89,4 2,4.89 2,6V18A2,2 0 0,0 4,20H20A2,2 0 0,0 22,18V8C22,6.89 21.1,6 20,6H12L10,4Z");
            root.Children.Add(U.Card(U.Stack(
                U.Section(U.S("m_sec_recording")),
                switchRecord,
                U.LabeledRow(U.S("hist_keep"), U.Row(keep, apply)),
                folder)));

            hub.Recorder.SessionsChanged += OnChanged;
            hub.Games.Changed += OnChanged;
            // Unsubscribing when the window closes stops hub events from reaching a page that is
            // no longer shown.
            _window.Closed += (o, e) => Detach();

            Reload();
            return root;
        }

        private void Detach()
        {
            var hub = Hub;
            hub.Recorder.SessionsChanged -= OnChanged;
            hub.Games.Changed -= OnChanged;
        }

        private void OnChanged()
        {
            _dirty = true;
        }

        public void Dispose()
        {
            Detach();
        }

        /// <summary>
        /// The flag is cleared before the reload, so a change that arrives during the reload sets
        /// it again and causes a later reload.
        /// </summary>
        public void Tick()
        {
            if (!_dirty)
            {
                return;
            }
            _dirty = false;
            Reload();
        }

        private void Reload()
        {
            var hub = Hub;
            // The folder and live path are read on the UI thread before the worker task starts.
            string folder = hub.Recorder.Folder;
            string livePath = hub.Recorder.CurrentPath;

            Task.Run(() =>
            {
                List<SessionInfo> list;
                try
                {
                    // The session currently being recorded is excluded by a case-insensitive path
                    // match, and the newest sessions come first. If listing fails, an empty list
                    // is shown, which displays the "none" message.
                    list = SessionStore.List(folder).Where(i => !string.Equals(i.FilePath, livePath, StringComparison.OrdinalIgnoreCase))
                        .OrderByDescending(i => i.StartLocal).ToList();
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("History list: " + ex.Message);
                    list = new List<SessionInfo>();
                }
                _window.Dispatcher.BeginInvoke(new Action(() => Show(list)));
            });
        }

        private void Show(List<SessionInfo> list)
        {
            var t = Themes.Current;
            var hub = Hub;

            _recent.Children.Clear();
            if (list.Count == 0)
            {
                _recent.Children.Add(U.Text(U.S("hist_none_title"), 15, t.Text));
                _recent.Children.Add(U.Hint(U.S("win_hist_none_sub"), 12.5));
            }
            // Only the first five sessions are shown unless the list is expanded. For 12 sessions,
            // that means five rows plus a show-all button carrying 12. The button flips the mode
            // and redraws from the same list without reloading.
            var shown = _showAll ? list : list.Take(5).ToList();
            foreach (var i in shown)
            {
                _recent.Children.Add(SessionRow(i));
            }
            if (list.Count > 5)
            {
                var more = U.Button(_showAll ? U.S("hist_show_less") : U.F("hist_show_all_fmt", list.Count),
                    () => { _showAll = !_showAll; Show(list); });
                more.Margin = new Thickness(0, 8, 0, 0);
                _recent.Children.Add(more);
            }

            _favorites.Children.Clear();
            var favs = hub.Games.Favorites();
            if (favs.Count == 0)
            {
                _favorites.Children.Add(U.Hint(U.S("win_favorites_none"), 12.5));
            }
            else
            {
                var wrap = new WrapPanel();
                foreach (var f in favs)
                {
                    wrap.Children.Add(FavoriteTile(f));
                }
                _favorites.Children.Add(wrap);
            }
        }

        private UIElement SessionRow(SessionInfo i)
        {
            var t = Themes.Current;
            // A game icon is looked up only for pc sessions that have a Track. When the game is a
            // favourite, its exe path is passed as well.
            bool pc = i.SessionType == "pc" && !string.IsNullOrEmpty(i.Track);
            var fav = pc ? Hub.Games.Favorite(i.Track) : null;
            var icon = U.GameIcon(pc ? GameIcons.Get(i.Track, fav != null ? fav.ExePath : null) : null, 46);

            string title = SessionText.Title(i);
            string sub = SessionText.Detail(i);
            var kcal = U.Number(i.Kcal > 0 ? U.Kcal(i.Kcal) : "--", 17, Themes.Kcal);
            var kcalStack = U.Stack(kcal, U.Text("kcal", 11, t.Text3));
            kcalStack.HorizontalAlignment = HorizontalAlignment.Right;

            var dock = new DockPanel { Margin = new Thickness(0, 4, 0, 4), Background = Brushes.Transparent, Cursor = Cursors.Hand };
            DockPanel.SetDock(icon, Dock.Left);
            DockPanel.SetDock(kcalStack, Dock.Right);
            dock.Children.Add(icon);
            dock.Children.Add(kcalStack);
            var text = U.Stack(U.Text(title, 15, t.Text, Themes.Medium, FontWeights.SemiBold),
                U.Text(sub, 12.5, t.Text3));
            text.Margin = new Thickness(14, 0, 10, 0);
            dock.Children.Add(text);

            // Theme 0 uses square corners here, and the favourite tiles do the same.
            var row = new Border { Child = dock, Padding = new Thickness(8, 6, 8, 6), CornerRadius = new CornerRadius(t.Id == 0 ? 0 : 12) };
            row.MouseEnter += (s, e) => row.Background = Themes.B(Themes.WithAlpha(t.Text, 16));
            row.MouseLeave += (s, e) => row.Background = Brushes.Transparent;
            // Clicking a row opens a non-modal session window for that file.
            row.MouseLeftButtonUp += (s, e) => new SessionWindow(i.FilePath) { Owner = _window }.Show();
            return row;
        }

        private UIElement FavoriteTile(FavoriteGame f)
        {
            var t = Themes.Current;
            var stats = Hub.Games.Stats(f.Key);
            var icon = U.GameIcon(GameIcons.Get(f.Key, f.ExePath), 72);
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            var name = U.Text(f.Name, 14, t.Text, Themes.Medium, FontWeights.SemiBold);
            name.TextAlignment = TextAlignment.Center;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.MaxHeight = 40;
            // The subtitle shows the total play time when stats have a positive total, and
            // otherwise the short name of the favourite's input.
            var sub = U.Text(stats != null && stats.TotalSec > 0 ? U.Hours(stats.TotalSec) : WheelBases.ShortName(f.Input),
                12, t.Text3);
            sub.TextAlignment = TextAlignment.Center;

            var tile = new Border
            {
                Width = 150,
                Padding = new Thickness(10, 14, 10, 12),
                Margin = new Thickness(0, 0, 12, 12),
                CornerRadius = new CornerRadius(t.Id == 0 ? 0 : 16),
                Background = Themes.B(t.Id == 2 ? Themes.C(0x14FFFFFFu) : t.Card2),
                Cursor = Cursors.Hand,
                Child = U.Stack(icon, name, sub)
            };
            name.Margin = new Thickness(0, 10, 0, 2);
            // Clicking a tile opens the game's stats window modally.
            tile.MouseLeftButtonUp += (s, e) => new GameStatsWindow(f.Key) { Owner = _window }.ShowDialog();
            return tile;
        }
    }

    public static class SessionText
    {
        /// <summary>
        /// Both branches return the same thing: the game name, or the localised no-game text when
        /// the name is empty.
        /// </summary>
        public static string Title(SessionInfo info)
        {
            if (info.SessionType == "pc")
            {
                return string.IsNullOrEmpty(info.Game) ? U.S("session_no_game") : info.Game;
            }
            return string.IsNullOrEmpty(info.Game) ? U.S("session_no_game") : info.Game;
        }

        /// <summary>
        /// Joins the start time in the culture's short "g" format, the duration, the average heart
        /// rate when it is above zero and, for pc sessions that have a Car value, its short name.
        /// The parts are separated by spaced middle dots, so a session without heart rate or car
        /// yields just the time and the duration.
        /// </summary>
        public static string Detail(SessionInfo info)
        {
            var parts = new List<string> { info.StartLocal.ToString("g", Loc.Culture), U.Duration(info.DurationSec) };
            if (info.AvgHr > 0)
            {
                parts.Add(U.F("avg_hr_short_fmt", info.AvgHr));
            }
            if (info.SessionType == "pc" && !string.IsNullOrEmpty(info.Car))
            {
                parts.Add(WheelBases.ShortName(info.Car));
            }
            return string.Join("  ·  ", parts);
        }
    }
}
