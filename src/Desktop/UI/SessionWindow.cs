/*
 * Shows and edits recorded heart-rate and kcal data in three WPF views, all reading shared state
 * from `ApexWatchPlugin.Instance`. `SessionWindow` first shows a placeholder. It loads a session
 * file on a pool thread, then moves back to the UI thread to build either the detail view or an
 * error line. `GameStatsWindow` builds a dialog from the favorite and stats stored for one game
 * key and offers remove-favorite and reset actions. The reset action reads the switches of a
 * nested modal dialog after that dialog closes. `KcalPage` builds its settings and stats once in
 * `Build` and subscribes to `Kcal.Changed` there, which `Dispose` undoes. Each `Tick` call
 * refreshes the live line, and when marked dirty or 10 seconds have passed it recomputes the
 * totals, records and chart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Desktop.Games;
using FenvaRia.ApexWatch.UI;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    /// <summary>The detail window of one recorded session: game, start/duration/kcal, the
    /// min/avg/max box, the full heart-rate chart and a delete button. It loads the session
    /// file itself, off the UI thread.</summary>
    public sealed class SessionWindow : Window
    {
        /// <summary>
        /// Sets up the window chrome and a "…" placeholder, so the window can be shown at once
        /// while the file is still loading.
        /// </summary>
        public SessionWindow(string path)
        {
            var theme = Themes.Current;
            Title = "ApexWatch"; Width = 1000; Height = 640;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = Themes.WindowBackground(); FontFamily = Themes.Body;
            UseLayoutRounding = true;
            Content = new Border { Padding = new Thickness(24), Child = U.Text("…", 14, theme.Text2) };

            // The file is read on a thread-pool task so a slow or large session file does not
            // block the UI thread. A load failure is turned into null data instead of an
            // exception.
            System.Threading.Tasks.Task.Run(() =>
            {
                SessionData data = null;
                try { data = SessionStore.Load(path); }
                catch (Exception ex) { PluginLog.Warn("Session load: " + ex.Message); }
                // Content may only be set on the window's UI thread, so `Show` is queued through
                // the dispatcher. It is queued on both the success and the failure path, so the
                // placeholder is replaced either way.
                Dispatcher.BeginInvoke(new Action(() => Show(data, path)));
            });
        }

        /// <summary>
        /// Runs on the UI thread with the loaded data. Null means the load failed, and only an
        /// error message replaces the placeholder.
        /// </summary>
        private void Show(SessionData data, string path)
        {
            var theme = Themes.Current;
            if (data == null)
            {
                Content = new Border { Padding = new Thickness(24), Child = U.Text(U.S("win_session_unreadable"), 14, Themes.Red) };
                return;
            }
            // Called before the stats box below reads `MinHr`, `AvgHr`, `MaxHr` and `Kcal` from
            // the same object.
            data.ComputeStats();

            var hub = ApexWatchPlugin.Instance;
            // A session counts as a PC session only when its type is "pc" and it has a `Track`.
            // `Track` then serves as the game key for the favorite lookup and the icon. Other
            // sessions get a null icon and no car suffix in the subtitle line.
            bool pc = data.SessionType == "pc" && !string.IsNullOrEmpty(data.Track);
            var favorite = pc ? hub.Games.Favorite(data.Track) : null;
            // An empty game name falls back to a localized label. The title becomes, for example,
            // "name · ApexWatch".
            string name = string.IsNullOrEmpty(data.Game) ? U.S("session_no_game") : data.Game;
            Title = name + " · ApexWatch";

            var game = U.Row(
                U.GameIcon(pc ? GameIcons.Get(data.Track, favorite != null ? favorite.ExePath : null) : null, 56),
                U.Stack(
                    U.Text(name, 20, theme.Text, Themes.Bold, FontWeights.SemiBold),
                    U.Text(data.StartLocal.ToString("f", Loc.Culture) + "  ·  " + U.Duration(data.DurationSec)
                        + (pc && !string.IsNullOrEmpty(data.Car) ? "  ·  " + WheelBases.ShortName(data.Car) : ""),
                        13, theme.Text3)));
            ((StackPanel)game.Children[1]).Margin = new Thickness(14, 0, 0, 0);

            // `U.Stat` hands back each value `TextBlock` through `out`, so the numbers can be
            // filled in after the cards are built.
            TextBlock vMin, vAvg, vMax, vKcal;
            var stats = U.Columns(4,
                U.Stat(U.S("stat_min"), out vMin, null, 26),
                U.Stat(U.S("stat_avg"), out vAvg, null, 26),
                U.Stat(U.S("stat_max"), out vMax, null, 26),
                U.Stat("kcal", out vKcal, Themes.Kcal, 26));
            // A zero (or negative) value means no reading, so "--" is shown instead of 0.
            vMin.Text = data.MinHr > 0 ? data.MinHr.ToString() : "--";
            vAvg.Text = data.AvgHr > 0 ? data.AvgHr.ToString() : "--";
            vMax.Text = data.MaxHr > 0 ? data.MaxHr.ToString() : "--";
            vKcal.Text = data.Kcal > 0 ? U.Kcal(data.Kcal) : "--";

            var chart = new HeartRateChart { Height = 300, Margin = new Thickness(0, 6, 0, 0) };
            // Zones are set before the data, using the zone settings held by the plugin hub.
            chart.SetZones(hub.Zones);
            chart.SetData(data, false);

            // The button first asks for confirmation. Declining returns without touching any data.
            var delete = U.Button(U.S("btn_delete"), () =>
            {
                if (!AwDialog.Confirm(this, U.S("btn_delete"), U.S("win_delete_session_confirm"))) return;
                try
                {
                    // The session file, its kcal history entry and the recorder's session list are
                    // all updated together. If the delete throws, the later steps are skipped, the
                    // failure is logged and shown, and the window stays open.
                    SessionStore.Delete(path);
                    // The history id is derived from the same file path, so no loaded session data
                    // is needed to remove the entry.
                    hub.Kcal.Remove(KcalHistory.IdFromPath(path));
                    hub.Recorder.NotifySessionsChanged();
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("Delete session: " + ex.Message);
                    AwDialog.Info(this, U.S("btn_delete"), ex.Message);
                    return;
                }
                // Reached only when all three update steps finished without throwing.
                Close();
            }, false, "M19,4H15.5L14.5,3H9.5L8.5,4H5V6H19M6,19A2,2 0 0,0 8,21H16A2,2 0 0,0 18,19V7H6V19Z");

            // The children are added in a fixed order: header, stats card, chart card, delete
            // button. The margin cast on `Children[1]` depends on the stats card being at index 1.
            var page = U.Stack();
            page.Children.Add(game);
            page.Children.Add(U.Card(stats));
            ((FrameworkElement)page.Children[1]).Margin = new Thickness(0, 16, 0, 14);
            page.Children.Add(U.Card(U.Stack(U.Section(U.S("win_hr_chart")), chart, U.Hint(U.S("win_chart_hint"), 12.5))));
            page.Children.Add(delete);

            // The scroll viewer replaces the placeholder, with a vertical bar only when the page
            // is taller than the window.
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new Border { Padding = new Thickness(24, 20, 24, 20), Child = page },
            };
        }
    }

    /// <summary>Library → Games → ⓘ on a game: the full picture of how one game has
    /// been played, with the options to remove it from the favorites and to reset its stats.</summary>
    public sealed class GameStatsWindow : AwDialog
    {
        /// <summary>
        /// `key` is the game key used for both the favorite and the stats lookups in the hub.
        /// </summary>
        public GameStatsWindow(string key) : base(Loc.T("game_stats_title"), 560)
        {
            var theme = Themes.Current;
            var hub = ApexWatchPlugin.Instance;
            var favorite = hub.Games.Favorite(key);
            // A game with no stored stats gets an empty `GameStats` that carries only the key. Its
            // zero values then render as 0 totals and "--" placeholders.
            GameStats stats = hub.Games.Stats(key) ?? new GameStats { Key = key };
            // The display name is chosen in order: the favorite's name, then the name in the
            // stats, then the raw key.
            string name = favorite != null ? favorite.Name : (!string.IsNullOrEmpty(stats.Name) ? stats.Name : key);

            var head = U.Row(U.GameIcon(GameIcons.Get(key, favorite != null ? favorite.ExePath : null), 64),
                U.Stack(U.Text(name, 19, theme.Text, Themes.Bold, FontWeights.SemiBold),
                        U.Text(favorite != null ? WheelBases.ShortName(favorite.Input) : "", 13, theme.Text2),
                        stats.LastPlayedLocal > DateTime.MinValue
                            ? U.Text(U.F("game_last_played_fmt", stats.LastPlayedLocal.ToString("g", Loc.Culture)), 12.5, theme.Text3)
                            : null));
            ((StackPanel)head.Children[1]).Margin = new Thickness(14, 0, 0, 0);
            // The header is `Body` child 0, so the `Children[1]` margin set below applies to the
            // time/kcal card.
            Body.Children.Add(head);

            // The kcal-per-hour line shows "--" when the rate is zero, for example when no time
            // has been recorded.
            Body.Children.Add(U.Card(U.Stack(U.Section(U.S("game_sec_time_kcal")),
                Line(U.S("game_total_time"), U.Hours(stats.TotalSec)),
                Line(U.S("game_total_kcal"), U.Kcal(stats.TotalKcal) + " kcal"),
                Line(U.S("game_kcal_per_hour"), stats.KcalPerHour > 0 ? U.F("game_kcal_h_fmt", U.Kcal(stats.KcalPerHour)) : "--"),
                Line(U.S("game_sessions"), stats.Sessions.ToString())), null, new Thickness(18, 14, 18, 14)));

            // Each heart-rate record shows "--" at zero instead of "0 bpm".
            Body.Children.Add(U.Card(U.Stack(U.Section(U.S("game_sec_hr_records")),
                Line(U.S("game_hr_min"), stats.HrMin > 0 ? stats.HrMin + " bpm" : "--"),
                Line(U.S("game_hr_avg"), stats.HrAvg > 0 ? stats.HrAvg + " bpm" : "--"),
                Line(U.S("game_hr_max"), stats.HrMax > 0 ? stats.HrMax + " bpm" : "--")), null, new Thickness(18, 14, 18, 14)));
            ((FrameworkElement)Body.Children[1]).Margin = new Thickness(0, 16, 0, 12);

            // The remove button exists only for games that are currently favorites. After
            // confirmation it removes the favorite through the hub and closes this window.
            if (favorite != null)
                AddButton(U.S("game_btn_remove_favorite"), false, () =>
                {
                    if (!AwDialog.Confirm(this, U.S("game_btn_remove_favorite"), U.F("game_remove_favorite_fmt", name))) return;
                    hub.RemoveFavorite(key);
                    Close();
                });

            AddButton(U.S("game_btn_reset"), false, () => Reset(key, name));
            AddButton(U.S("m_ok"), true, Close);
        }

        /// <summary>
        /// The value is docked right and added first. The label is added last, so as the
        /// `DockPanel`'s last child it fills the remaining space on the left. Swapping the two adds
        /// would change the layout.
        /// </summary>
        private static UIElement Line(string label, string value)
        {
            var theme = Themes.Current;
            var row = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var v = U.Text(value, 15, theme.Text, Themes.Medium, FontWeights.SemiBold);
            DockPanel.SetDock(v, Dock.Right); row.Children.Add(v);
            row.Children.Add(U.Text(label, 14, theme.Text2));
            return row;
        }

        /// <summary>
        /// Opens a second modal dialog owned by this window. The user chooses which parts to reset,
        /// and the reset runs only after that dialog closes with confirmation.
        /// </summary>
        private void Reset(string key, string name)
        {
            var dialog = new AwDialog(U.F("game_reset_title_fmt", name), 460) { Owner = this };
            // The switch callbacks write these locals. Their starting values match the switches'
            // initial states: time/kcal and heart rate on, sessions off.
            bool timeKcal = true, hr = true, sessions = false;
            var box = U.Stack(
                U.Switch(U.S("game_reset_time_kcal"), true, v => timeKcal = v),
                U.Switch(U.S("game_reset_hr"), true, v => hr = v),
                U.Switch(U.S("game_reset_sessions"), false, v => sessions = v),
                U.Hint(U.S("game_reset_hint"), 12.5));
            // Only the confirm button sets `go`. Cancel or closing the dialog any other way leaves
            // it false.
            bool go = false;
            dialog.Body.Children.Add(box);
            dialog.AddButton(U.S("m_cancel"), false, dialog.Close);
            dialog.AddButton(U.S("game_btn_reset_confirm"), true, () => { go = true; dialog.Close(); });
            // `ShowDialog` blocks until the dialog closes, so the flags read next hold the final
            // switch states.
            dialog.ShowDialog();
            // Nothing is reset when the dialog was cancelled or when all three switches are off.
            if (!go || (!timeKcal && !hr && !sessions)) return;
            ApexWatchPlugin.Instance.ResetGameStats(key, timeKcal, hr, sessions);
            AwDialog.Info(this, U.S("game_stats_title"), U.S("game_reset_done"));
            // This window is closed as well, because the values it shows were read before the
            // reset.
            Close();
        }
    }

    /// <summary>kcal burned: today, the week, the month and the year, the best
    /// day/week/month/year, the trend chart, and the profile that powers it all.</summary>
    public sealed class KcalPage : IPage, IDisposable
    {
        /// <summary>
        /// Volatile because it is also written from the recalculation task's thread, while `Tick`
        /// reads and clears it on the UI thread. It starts true so the first `Tick` computes
        /// everything.
        /// </summary>
        private volatile bool _dirty = true;
        /// <summary>
        /// Time of the last full recompute, used by `Tick` to allow at most one recompute per 10
        /// seconds when nothing marks the page dirty.
        /// </summary>
        private DateTime _lastFull = DateTime.MinValue;

        private TextBlock _live, _today, _week, _month, _year,
            _summary, _bestDay, _bestWeek, _bestMonth, _bestYear;
        private KcalBarChart _chart;

        private ApexWatchPlugin Hub { get { return ApexWatchPlugin.Instance; } }

        /// <summary>
        /// Builds the whole page once. It also subscribes to `Kcal.Changed` and calls `Tick` once
        /// so the fields are filled before the page is first shown.
        /// </summary>
        public UIElement Build()
        {
            var theme = Themes.Current;
            var hub = Hub;
            var s = hub.Settings;

            var col = new StackPanel();
            // Input type: wheel base.
            var options = WheelBases.All;
            var names = new List<string>(options.Select(b => b.DisplayText));
            // `FindIndex` returns -1 when the saved wheel-base id is not in the list, and
            // `Math.Max` turns that into the first option. The id match ignores case.
            int wheelIndex = Math.Max(0, options.ToList().FindIndex(
                b => string.Equals(b.Id, s.KcalWheelBase, StringComparison.OrdinalIgnoreCase)));
            // Created before the combo so its callback can rebuild the wheel options. After any
            // selection, the settings are changed, the profile is re-applied and the sub-options
            // are redrawn.
            _wheelBox = new StackPanel();
            var wheelCombo = U.Combo(names, wheelIndex, i =>
            {
                s.KcalWheelBase = options[i].Id;
                hub.ApplyKcalProfile();
                FillWheel();
            }, 360);
            col.Children.Add(U.Card(U.Stack(U.Section(U.S("input_type")), U.Hint(U.S("input_type_hint"), 12.5),
                wheelCombo, _wheelBox)));
            FillWheel();

            // Index 1 stores "F" and index 0 stores "M". Any saved value other than "F" selects
            // the first entry.
            var sex = U.Combo(new[] { U.S("kcal_male"), U.S("kcal_female") },
                s.KcalSex == "F" ? 1 : 0, i => { s.KcalSex = i == 1 ? "F" : "M"; hub.ApplyKcalProfile(); }, 160);
            var age = U.Edit(s.KcalAge.ToString(), 80);
            var weight = U.Edit(s.KcalWeightKg.ToString("0.#", Loc.Culture), 80);
            var height = U.Edit(s.KcalHeightCm.ToString(), 80);
            var goal = U.Edit(s.KcalDailyGoal.ToString(), 80);
            _profileMsg = U.Text("", 13, theme.Accent);
            var save = U.Button(U.S("btn_apply"), () =>
            {
                // Each field is checked in order, and the first failure shows its message and
                // saves nothing. For example, age 9 or weight 251 is rejected. All four values are
                // stored together only when every check passes.
                int a; if (!U.TryInt(age.Text, out a) || a < 10 || a > 100) { _profileMsg.Text = U.S("kcal_err_age"); return; }
                double w; if (!U.TryDouble(weight.Text, out w) || w < 30 || w > 250) { _profileMsg.Text = U.S("kcal_err_weight"); return; }
                int h; if (!U.TryInt(height.Text, out h) || h < 120 || h > 230) { _profileMsg.Text = U.S("kcal_err_height"); return; }
                int g; if (!U.TryInt(goal.Text, out g) || g < 50 || g > 5000) { _profileMsg.Text = U.S("kcal_err_goal"); return; }
                s.KcalAge = a; s.KcalWeightKg = w; s.KcalHeightCm = h; s.KcalDailyGoal = g;
                hub.ApplyKcalProfile();
                _profileMsg.Text = U.S("m_saved");
            }, true);
            var recalc = U.Button(U.S("btn_recalc"), () =>
            {
                if (!AwDialog.Confirm(Program.Window, U.S("btn_recalc"), U.S("m_recalc_confirm"))) return;
                // The profile and the path of the session being recorded are captured on the UI
                // thread. The session still in progress is left out of the recalculation.
                var profile = KcalProfile.FromSettings(s);
                string exclude = hub.Recorder.CurrentPath;
                System.Threading.Tasks.Task.Run(() =>
                {
                    try { hub.Kcal.Recalculate(profile, exclude); }
                    catch (Exception ex) { PluginLog.Warn("Recalculate: " + ex.Message); }
                    // Marked dirty whether the recalculation succeeded or threw, so the next
                    // `Tick` recomputes from whatever history now exists.
                    _dirty = true;
                });
            }, false);
            col.Children.Add(U.Card(U.Stack(U.Section(U.S("sec_kcal_profile")), U.Hint(U.S("kcal_intro"), 12.5),
                U.LabeledRow(U.S("kcal_sex"), sex, 200),
                U.LabeledRow(U.S("kcal_age"), U.Row(age, U.Text(" " + U.S("kcal_years"), 13, theme.Text3)), 200),
                U.LabeledRow(U.S("kcal_weight"), U.Row(weight, U.Text(" kg", 13, theme.Text3)), 200),
                U.LabeledRow(U.S("kcal_height"), U.Row(height, U.Text(" cm", 13, theme.Text3)), 200),
                U.LabeledRow(U.S("kcal_daily_goal"), U.Row(goal, U.Text(" kcal", 13, theme.Text3)), 200),
                U.Row(save, recalc), _profileMsg)));

            _live = U.Text("", 15, Themes.Kcal2, Themes.Medium);
            col.Children.Add(U.Card(U.Stack(U.Section(U.S("sec_kcal_now")), _live)));

            var totals = U.Columns(4,
                U.Stat(U.S("kcal_today"), out _today, Themes.Kcal, 24),
                U.Stat(U.S("kcal_this_week"), out _week, Themes.Kcal, 24),
                U.Stat(U.S("kcal_this_month"), out _month, Themes.Kcal, 24),
                U.Stat(U.S("kcal_this_year"), out _year, Themes.Kcal, 24));
            _summary = U.Hint("", 12.5);
            _summary.Margin = new Thickness(0, 12, 0, 0);
            col.Children.Add(U.Card(U.Stack(U.Section(U.S("sec_kcal_totals")), totals, _summary)));

            var records = U.Columns(4,
                U.Stat(U.S("kcal_best_day"), out _bestDay, null, 18),
                U.Stat(U.S("kcal_best_week"), out _bestWeek, null, 18),
                U.Stat(U.S("kcal_best_month"), out _bestMonth, null, 18),
                U.Stat(U.S("kcal_best_year"), out _bestYear, null, 18));
            col.Children.Add(U.Card(U.Stack(U.Section(U.S("sec_kcal_records")), records)));

            _chart = new KcalBarChart { Height = 250, Margin = new Thickness(0, 10, 0, 0) };
            var period = U.Combo(new[] { U.S("period_days"), U.S("period_weeks"), U.S("period_months"), U.S("period_years") },
                s.KcalChartPeriod, i => { s.KcalChartPeriod = i; hub.RequestSaveSettings(); _dirty = true; Tick(); }, 180);
            col.Children.Add(U.Card(U.Stack(U.Section(U.S("sec_kcal_trend")),
                U.LabeledRow(U.S("kcal_period"), period, 200), _chart, U.Hint(U.S("m_kcal_history_hint"), 12.5))));

            // This subscription is undone in `Dispose`. `OnChanged` only sets the dirty flag.
            hub.Kcal.Changed += OnChanged;
            Tick();
            return col;
        }

        /// <summary>
        /// Set in `Build` and reused by `FillWheel` and the save handler.
        /// </summary>
        private StackPanel _wheelBox;
        private TextBlock _profileMsg;

        /// <summary>
        /// Clears and rebuilds the sub-options for the selected wheel base. Nothing is added when
        /// the saved id is unknown or the selection is not a wheel.
        /// </summary>
        private void FillWheel()
        {
            var theme = Themes.Current;
            var hub = Hub;
            var s = hub.Settings;
            _wheelBox.Children.Clear();
            var sel = WheelBases.Find(s.KcalWheelBase);
            if (sel == null || !sel.IsWheel) return;

            // Only a custom wheel base asks for its maximum torque, which is validated to the
            // range 1 to 60 Nm before it is stored and the profile re-applied.
            if (sel.IsCustom)
            {
                var nm = U.Edit(s.KcalCustomNm.ToString("0.#", Loc.Culture), 80);
                var msg = U.Text("", 13, theme.Accent);
                var apply = U.Button(U.S("btn_apply"), () =>
                {
                    double v; if (!U.TryDouble(nm.Text, out v) || v < 1 || v > 60) { msg.Text = U.S("kcal_err_nm"); return; }
                    s.KcalCustomNm = v; hub.ApplyKcalProfile(); msg.Text = U.S("m_saved");
                }, false);
                _wheelBox.Children.Add(U.LabeledRow(U.S("kcal_max_torque"), U.Row(nm, U.Text(" Nm", 13, theme.Text3), apply), 200));
                _wheelBox.Children.Add(msg);
            }
            // Static or dynamic rig.
            var rig = U.Combo(new[] { U.S("kcal_rig_static"), U.S("kcal_rig_dynamic") },
                s.KcalDynamicRig ? 1 : 0, i => { s.KcalDynamicRig = i == 1; hub.ApplyKcalProfile(); }, 220);
            _wheelBox.Children.Add(U.LabeledRow(U.S("kcal_rig"), rig, 200));
            _wheelBox.Margin = new Thickness(0, 8, 0, 0);
        }

        private void OnChanged() { _dirty = true; }

        public void Dispose() { Hub.Kcal.Changed -= OnChanged; }

        /// <summary>
        /// The live line is refreshed on every call. The heavier totals, records and chart work is
        /// gated below.
        /// </summary>
        public void Tick()
        {
            var hub = Hub;
            var rec = hub.Recorder;
            _live.Text = rec.IsRecording
                ? U.F("kcal_live_fmt", U.Kcal(rec.CurrentKcalPerHour), U.Duration(rec.CurrentDurationSeconds)) + " · "
                  + U.Kcal(rec.CurrentKcal) + " kcal"
                : U.S("win_kcal_not_recording");

            // The totals are re-done on a change, a recalculation, or at most every 10 seconds
            // so the period counters stay current without a timer of their own.
            if (!_dirty && DateTime.Now - _lastFull < TimeSpan.FromSeconds(10)) return;
            // The flag is cleared before computing, so a change that arrives during the
            // computation marks the page dirty again for the next call.
            _dirty = false; _lastFull = DateTime.Now;

            var culture = Loc.Culture;
            // The week boundary follows the UI culture's first day of week, which affects both the
            // week total and the weekly bars.
            var firstDay = culture.DateTimeFormat.FirstDayOfWeek;
            // One history snapshot plus the current recording's kcal feed both the stats and the
            // chart, so the numbers and bars agree.
            var entries = hub.Kcal.Snapshot();
            double live = rec.CurrentKcal;
            var now = DateTime.Now;
            var st = KcalStats.Compute(entries, live, now, firstDay);

            _today.Text = U.Kcal(st.Today);
            _week.Text = U.Kcal(st.Week);
            _month.Text = U.Kcal(st.Month);
            _year.Text = U.Kcal(st.Year);

            string profile = hub.ActiveProfile != null ? hub.ActiveProfile.Name : "";
            // The profile prefix appears only when an active profile with a non-empty name exists.
            // The goal part pairs today's total with the daily goal setting.
            _summary.Text = (profile.Length > 0 ? U.F("kcal_profile_fmt", profile) + " · " : "")
                + U.F("kcal_summary_fmt", st.Sessions, U.Kcal(st.AllTime) + " kcal")
                + " · " + U.F("kcal_goal_ring_fmt", U.Kcal(st.Today), hub.Settings.KcalDailyGoal);

            // A best value of zero shows "—". Days and weeks show their start date, months show a
            // capitalized "MMM yyyy" name, and years show the number in invariant digits.
            _bestDay.Text = st.BestDay.Value > 0 ? U.Kcal(st.BestDay.Value) + "  ·  " + st.BestDay.Start.ToString("d", culture) : "—";
            _bestWeek.Text = st.BestWeek.Value > 0 ? U.Kcal(st.BestWeek.Value) + "  ·  " + st.BestWeek.Start.ToString("d", culture) : "—";
            _bestMonth.Text = st.BestMonth.Value > 0 ? U.Kcal(st.BestMonth.Value) + "  ·  " + KcalStats.Capitalize(st.BestMonth.Start.ToString("MMM yyyy", culture), culture) : "—";
            _bestYear.Text = st.BestYear.Value > 0 ? U.Kcal(st.BestYear.Value) + "  ·  " + st.BestYear.Start.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";
            foreach (var t in new[] { _bestDay, _bestWeek, _bestMonth, _bestYear })
                t.TextWrapping = TextWrapping.Wrap;

            // The bars are grouped by the saved period index, in the combo's order: 0 days, 1
            // weeks, 2 months, 3 years.
            _chart.SetData(KcalStats.Bars(entries, live, now, firstDay, hub.Settings.KcalChartPeriod, culture));
        }
    }
}
