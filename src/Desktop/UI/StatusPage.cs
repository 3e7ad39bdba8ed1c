/*
 * Builds the status page and keeps it current: live heart rate, the current game, session control,
 * the games list, connection settings, profiles, app options, licence and updates. Build creates
 * each card once, keeps the widgets that change in fields, and then calls Tick. Tick rereads the
 * hub's state snapshot, recorder and settings and writes them into those fields; Tick is public
 * and ToggleFavorite also calls it. The games, connection and licence cards rebuild their own
 * inner panels after each user action. All hub access goes through ApexWatchPlugin.Instance.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Core.Security;
using FenvaRia.ApexWatch.Desktop.Games;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    // "Stato": live HR, current game, session control and connection settings.
    public sealed class StatusPage : IPage
    {
        /// <summary>
        /// Owning window. It is the owner for dialogs and the target for page switches, page
        /// reloads, the language rebuild and the Closed hook that unsubscribes from licence events.
        /// </summary>
        readonly MainWindow _window;

        // Live widgets.
        HeroHrView _hero;
        /// <summary>
        /// Kept so Tick can recolour the hero card with the zone colour under the Material theme.
        /// </summary>
        Border _heroCard;
        TextBlock _min, _avg, _max, _kcal, _alarm;
        LiveHrView _live;
        TextBlock _liveInfo;
        ContentControl _gameBox;
        /// <summary>
        /// Last game key that built _gameBox, compared in Tick. ToggleFavorite resets it to this
        /// same starting value, so the next Tick rebuilds the game card unless the current key
        /// equals it.
        /// </summary>
        string _shownGameKey = "\u0001";
        /// <summary>
        /// True when a favourite existed for the game that was last shown.
        /// </summary>
        bool _shownFavorite;
        /// <summary>
        /// Last input signature (wheel base, favourite input, foreground flag) that built the game
        /// card.
        /// </summary>
        string _shownInput = "";

        // Session.
        TextBlock _sessionText;
        Button _sessionButton;

        // Connection.
        TextBlock _connStatus;

        // Licence and updates.
        ContentControl _licenseBox;
        TextBlock _updateText;
        Button _updateInstall;

        /// <summary>
        /// Resolved on every access rather than cached, so each call sees the current plugin
        /// instance.
        /// </summary>
        ApexWatchPlugin Hub { get { return ApexWatchPlugin.Instance; } }

        public StatusPage(MainWindow window) { _window = window; }

        /// <summary>
        /// Every field that Tick dereferences without a null check (_hero, _alarm, _min, _avg,
        /// _max, _kcal, _live, _liveInfo, _gameBox, _sessionText, _sessionButton) must be assigned
        /// before the Tick call at the end.
        /// </summary>
        public UIElement Build()
        {
            var t = Themes.Current;
            var stack = new StackPanel();

            // Live HR.
            _hero = new HeroHrView();
            // Hidden at creation; Tick shows it only while the hub reports an active heart-rate
            // alert.
            _alarm = U.Text(U.S("alarm_caps"), 13, Themes.Red, Themes.Bold, FontWeights.Bold);
            _alarm.Visibility = Visibility.Collapsed;
            _alarm.HorizontalAlignment = HorizontalAlignment.Center;
            // Four equal columns. The out parameters hand back the value TextBlocks that Tick
            // fills.
            var stats = U.Columns(4,
                U.Stat(U.S("stat_min"), out _min), U.Stat(U.S("stat_avg"), out _avg),
                U.Stat(U.S("stat_max"), out _max), U.Stat("kcal", out _kcal, Themes.Kcal));
            stats.Margin = new Thickness(0, 14, 0, 0);
            _heroCard = U.Card(U.Stack(_hero, _alarm, stats));
            stack.Children.Add(_heroCard);

            _live = new LiveHrView();
            _liveInfo = U.Text("", 12.5, t.Text3);
            _liveInfo.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(U.Card(U.Stack(U.Section(U.S("live_hr_title")), _live, _liveInfo)));

            // Current game.
            _gameBox = new ContentControl();
            stack.Children.Add(U.Card(U.Stack(U.Section(U.S("game_section")), _gameBox)));

            // Session.
            _sessionText = U.Text("", 14, t.Text2);
            // Starts with an empty label; Tick sets its text and icon on every call from the
            // recorder state.
            _sessionButton = U.Button("", ToggleSession, true);
            // Starts from the stored AutoSession value; toggling goes through the hub rather than
            // writing the setting directly.
            var auto = U.Switch(U.S("win_auto_session"), Hub.Settings.AutoSession,
                delegate(bool v) { Hub.SetAutoSession(v); });
            var reset = U.Button(U.S("btn_reset_stats"), delegate { Hub.ResetSessionStats(); });
            stack.Children.Add(U.Card(U.Stack(
                U.Section(U.S("m_sec_session")), _sessionText,
                U.Row(_sessionButton, reset),
                auto, U.Hint(U.S("win_auto_hint"), 12.5))));

            // Games management.
            stack.Children.Add(GamesCard());

            // Connection.
            stack.Children.Add(ConnectionCard());

            // Profiles.
            stack.Children.Add(ProfilesCard());

            // Application (theme, language, startup, licence, updates).
            stack.Children.Add(AppCard());

            // Fills the blank texts at once, so the page never shows empty values before the first
            // timed refresh.
            Tick();
            return stack;
        }

        /// <summary>
        /// Refreshes every live widget from one snapshot read and one UtcNow value, so all fields
        /// describe the same moment.
        /// </summary>
        public void Tick()
        {
            var hub = Hub;
            var now = DateTime.UtcNow;
            var snap = hub.State.Current;
            // ValidHeartRate returns the value this page treats as a reading only when it is above
            // zero. Every later branch is keyed on hr > 0, and zero or less means no reading.
            int hr = snap.ValidHeartRate(now);
            var zones = hub.Zones;
            // The zone index is -1 without a reading; Compute is not called then.
            int idx = hr > 0 ? HeartRateZones.Compute(zones, hr) : -1;
            // ParseColor gets a fixed fallback colour as its second argument. Without a reading,
            // the theme's Text3 colour is used instead.
            var zoneColor = hr > 0 ? U.ParseColor(HeartRateZones.ColorOf(zones, idx), Themes.C(0xFF90A4AEu)) : Themes.Current.Text3;
            // Without a reading the label falls back to a no-contact text when connected, or to
            // the connection status text otherwise.
            string label = hr > 0 ? HeartRateZones.NameOf(zones, idx)
                : (snap.Connected ? U.S("ov_no_contact") : snap.StatusText);
            // Daily total for the hero view: kcal already stored today plus the running session's
            // kcal.
            double kcal = hub.Kcal.StoredToday() + hub.Recorder.CurrentKcal;
            // Percent of maximum heart rate, rounded. Math.Max(1, …) keeps a zero or negative
            // maximum from dividing by zero. For example, hr 150 with a maximum of 190 gives 78.9,
            // shown as 79.
            string hint = hr > 0
                ? U.F("m_pct_max_fmt", (int)Math.Round(100.0 * hr / Math.Max(1, hub.Settings.MaxHeartRate)))
                : "";
            // The zone index is passed shifted down by one, and -1 when there is no reading.
            _hero.Update(hr, hr > 0 ? idx - 1 : -1, label, zoneColor, zones,
                hub.Settings.MaxHeartRate, kcal, hub.Settings.KcalDailyGoal, hint);

            // Only the Material theme tints the hero card with the zone colour. Other themes keep
            // their own card styling, so it is left untouched.
            if (Themes.Current.Id == Themes.Material)
            {
                // A null colour gives the card its plain styling when there is no reading; the
                // border thickness drops to 0 at the same time.
                _heroCard.Background = Themes.CardBrush(hr > 0 ? (Color?)zoneColor : null);
                _heroCard.BorderBrush = Themes.CardBorder(hr > 0 ? (Color?)zoneColor : null);
                _heroCard.BorderThickness = new Thickness(hr > 0 ? 1 : 0);
            }

            _alarm.Visibility = hub.HeartRateAlertActive ? Visibility.Visible : Visibility.Collapsed;
            // Zero is treated as no value and shown as "--", both here and for average and
            // maximum.
            _min.Text = snap.SessionMin > 0 ? snap.SessionMin.ToString() : "--";
            _avg.Text = snap.SessionAvg > 0 ? Math.Round(snap.SessionAvg).ToString("0") : "--";
            _max.Text = snap.SessionMax > 0 ? snap.SessionMax.ToString() : "--";
            // Unlike the hero view's daily total, this stat shows only the running session's kcal,
            // and "--" when nothing is recording.
            _kcal.Text = hub.Recorder.IsRecording ? U.Kcal(hub.Recorder.CurrentKcal) : "--";
            _live.Add(hr);

            string src = snap.Connected
                ? (string.IsNullOrEmpty(snap.DeviceName) ? U.S("st_connected") : snap.DeviceName)
                : snap.StatusText;
            // Appended only when the battery level is zero or more. A negative value hides it; for
            // example 80 adds " · <battery label> 80%".
            if (snap.Battery >= 0) src += " · " + U.S("m_watch_battery") + " " + snap.Battery + "%";
            _liveInfo.Text = src;

            var game = hub.CurrentGame;
            string gameKey = game != null ? game.Key : "";
            // Looked up even when no game is running, with an empty key.
            var fav = hub.Games.Favorite(gameKey);
            // Despite its name, this is true whenever a favourite exists, not only when one has
            // changed.
            bool favChanged = fav != null;
            // Signature of the inputs the game card depends on, joined with "|". A change of wheel
            // base, of the favourite's input or of the foreground state alters it.
            string inputSig = hub.Settings.KcalWheelBase + "|" + (fav != null ? fav.Input : "") + "|"
                + (game != null && game.IsForeground);
            // The card is rebuilt only when key, favourite presence or signature differs.
            // Otherwise its buttons stay the same instances between ticks.
            if (gameKey != _shownGameKey || favChanged != _shownFavorite || inputSig != _shownInput)
            {
                _shownGameKey = gameKey;
                _shownFavorite = favChanged;
                _shownInput = inputSig;
                _gameBox.Content = GameContent(game, fav);
            }

            var rec = hub.Recorder;
            if (rec.IsRecording)
            {
                // The name is appended only when non-empty; the Length check expects a non-null
                // name.
                var name = rec.CurrentGameName;
                _sessionText.Text = U.F("m_rec_active_fmt", U.Duration(rec.CurrentDurationSeconds), U.Kcal(rec.CurrentKcal))
                    + (name.Length > 0 ? " · " + name : "");
                // The label and stop icon are rewritten on every tick, so the button follows
                // recorder changes made elsewhere, for example by auto sessions.
                U.SetButtonContent(_sessionButton, U.S("m_btn_stop_session"), "M18,18H6V6H18V18Z", true);
            }
            else
            {
                // Priority order: recording disabled, then auto mode ready, then manual mode
                // ready.
                _sessionText.Text = !hub.Settings.RecordSessions ? U.S("win_rec_disabled")
                    : hub.Settings.AutoSession ? U.S("win_rec_ready_auto") : U.S("m_rec_ready_manual");
                U.SetButtonContent(_sessionButton, U.S("m_btn_start_session"), "M8,5.14V19.14L19,12.14L8,5.14Z", true);
            }
            // With session recording turned off the button is disabled in both states.
            _sessionButton.IsEnabled = hub.Settings.RecordSessions;

            // Guards a Tick that runs before ConnectionCard has created the status text.
            if (_connStatus != null) _connStatus.Text = snap.StatusText;

            UpdateUpdateBox();
        }

        // ---- Session ---------------------------------------------------------

        void ToggleSession()
        {
            // Flips the recorder by its current state; Tick later redraws the button.
            var rec = Hub.Recorder;
            if (rec.IsRecording) rec.StopManual();
            else rec.StartManual();
        }

        // ---- Games management ------------------------------------------------

        UIElement GameContent(GameInfo game, FavoriteGame fav)
        {
            // Builds the game card for the given game and its stored favourite. A null game
            // produces only a placeholder row.
            var t = Themes.Current;
            var hub = Hub;

            if (game == null)
            {
                // The second child is the text stack; its left margin separates it from the icon.
                var none = U.Row(U.GameIcon(null, 56),
                    U.Stack(U.Text(U.S("win_no_game"), 17, t.Text, Themes.Bold, FontWeights.SemiBold),
                        U.Hint(U.S("win_no_game_hint"), 12.5)));
                ((FrameworkElement)none.Children[1]).Margin = new Thickness(14, 0, 0, 0);
                return none;
            }

            // The icon is looked up by game key and executable path.
            var icon = U.GameIcon(GameIcons.Get(game.Key, game.ExePath), 64);
            var title = U.Text(game.Name, 19, t.Text, Themes.Bold, FontWeights.SemiBold);
            // The subtitle combines the current wheel base's short name with whether the game is
            // in the foreground or the background.
            var sub = U.Text(WheelBases.ShortName(hub.Settings.KcalWheelBase) + " · "
                + U.S(game.IsForeground ? "win_game_foreground" : "win_game_background"), 13.5, t.Text2);
            var head = U.Row(icon, U.Stack(title, sub));
            ((FrameworkElement)head.Children[1]).Margin = new Thickness(14, 0, 0, 0);

            // Three button states. No favourite: save it. Favourite whose input differs from the
            // current wheel base, or, for input kind 0, whose Nm differs by more than 0.01 or
            // whose dynamic-rig flag differs: update it. Otherwise it is already a favourite, and
            // only this state uses the unfilled style.
            string favLabel; string favIcon; bool favFilled = false;
            if (fav == null)
            {
                favLabel = U.S("game_btn_favorite");
                favIcon = "M12,15.39L8.24,17.66L9.23,13.38L5.91,10.5L10.29,10.13L12,6.09L13.71,10.13L18.09,10.5L14.77,13.38L15.76,17.66M22,9.24L14.81,8.63L12,2L9.19,8.63L2,9.24L7.45,13.97L5.82,21L12,17.27L18.18,21L16.54,13.97L22,9.24Z";
                favFilled = true;
            }
            else if (fav.Input != hub.Settings.KcalWheelBase
                || (WheelBases.InputKind(fav.Input) == 0
                    && (Math.Abs(fav.CustomNm - hub.Settings.KcalCustomNm) > 0.01 || fav.DynamicRig != hub.Settings.KcalDynamicRig)))
            {
                favLabel = U.S("game_btn_update_favorite");
                favIcon = "M12,17.27L18.18,21L16.54,13.97L22,9.24L14.81,8.62L12,2L9.19,8.62L2,9.24L7.45,13.97L5.82,21L12,17.27Z";
                favFilled = true;
            }
            else
            {
                favLabel = U.S("game_btn_is_favorite");
                favIcon = "M12,17.27L18.18,21L16.54,13.97L22,9.24L14.81,8.62L12,2L9.19,8.62L2,9.24L7.45,13.97L5.82,21L12,17.27Z";
            }
            // The handler captures fav as it was when the card was built; ToggleFavorite re-checks
            // it against the current settings.
            var favBtn = U.Button(favLabel, delegate { ToggleFavorite(fav); }, favFilled, favIcon);

            // The page index 3 is fixed here, so it must follow any change to the window's page
            // order.
            var pickBtn = U.Button(U.S("game_btn_set_input"),
                delegate { _window.ShowPage(3); }, false,
                "M7,6H17A6,6 0 0,1 23,12A6,6 0 0,1 17,18C15.22,18 13.63,17.23 12.53,16H11.47C10.37,17.23 8.78,18 7,18A6,6 0 0,1 1,12A6,6 0 0,1 7,6M6,9V11H4V13H6V15H8V13H10V11H8V9H6M15.5,12A1.5,1.5 0 0,0 14,13.5A1.5,1.5 0 0,0 15.5,15A1.5,1.5 0 0,0 17,13.5A1.5,1.5 0 0,0 15.5,12M18.5,9A1.5,1.5 0 0,0 17,10.5A1.5,1.5 0 0,0 18.5,12A1.5,1.5 0 0,0 20,10.5A1.5,1.5 0 0,0 18.5,9Z");
            // Ignoring a game asks for confirmation first and goes through the hub by game key.
            var hideBtn = U.Button(U.S("win_not_a_game"), delegate
            {
                if (AwDialog.Confirm(_window, U.S("win_not_a_game"),
                        U.F("win_ignore_confirm_fmt", game.Name), null))
                    hub.IgnoreGame(game.Key);
            });

            var hint = U.Hint(U.S("game_set_input_hint"), 12.5);
            hint.Margin = new Thickness(0, 12, 0, 2);

            // Header, hint and then the three buttons in a wrapping row.
            return U.Stack(head, hint, new WrapPanel { Children = { pickBtn, favBtn, hideBtn } });
        }

        // Toggle the bookmark for the current game and its current type. If it is
        // already bookmarked, ask first; otherwise save straight away.
        void ToggleFavorite(FavoriteGame fav)
        {
            // This condition matches GameContent's "already a favourite" state. Only that state
            // leads to removal, after confirmation; the no-favourite and update states both save
            // the current settings.
            var hub = Hub;
            if (fav != null && fav.Input == hub.Settings.KcalWheelBase
                && (WheelBases.InputKind(fav.Input) != 0
                    || (Math.Abs(fav.CustomNm - hub.Settings.KcalCustomNm) <= 0.01 && fav.DynamicRig == hub.Settings.KcalDynamicRig)))
            {
                if (AwDialog.Confirm(_window, U.S("game_btn_remove_favorite"),
                        U.F("game_remove_favorite_fmt", fav.Name)))
                    hub.RemoveFavorite(fav.Key);
            }
            else
            {
                // SaveCurrentAsFavorite can return null; the confirmation dialog appears only when
                // something was saved.
                var saved = hub.SaveCurrentAsFavorite();
                if (saved != null)
                    AwDialog.Info(_window, U.S("games_favorites"),
                        U.F("game_favorite_saved_fmt", saved.Name, WheelBases.ShortName(saved.Input)));
            }
            // Force the game card to redraw as a bookmark.
            _shownGameKey = "\u0001";
            // Resetting the shown key and calling Tick at once redraws the game card with the new
            // favourite state.
            Tick();
        }

        /// <summary>
        /// fill is declared null first so the remove handlers inside it can call it again to
        /// rebuild the list after a removal.
        /// </summary>
        UIElement GamesCard()
        {
            var t = Themes.Current;
            var hub = Hub;
            var list = new StackPanel();
            Action fill = null;
            fill = delegate
            {
                // Each fill clears the list and rebuilds both sections from the current settings.
                list.Children.Clear();

                if (hub.Settings.CustomGames.Count > 0)
                {
                    list.Children.Add(U.Text(U.S("win_custom_games"), 13, t.Text3, Themes.Medium, null));
                    // ToList builds the rows from a copy taken at fill time.
                    foreach (var p in hub.Settings.CustomGames.ToList())
                    {
                        // Copied into a local so each remove handler captures its own path.
                        var path = p;
                        var row = ItemRow(GameWatcher.DisplayName(path), path, delegate
                        {
                            hub.RemoveCustomGame(path);
                            fill();
                        });
                        list.Children.Add(row);
                    }
                }

                if (hub.Settings.IgnoredGames.Count > 0)
                {
                    var hdr = U.Text(U.S("win_ignored_games"), 13, t.Text3, Themes.Medium, null);
                    hdr.Margin = new Thickness(0, 10, 0, 0);
                    list.Children.Add(hdr);
                    foreach (var k in hub.Settings.IgnoredGames.ToList())
                    {
                        var key = k;
                        // Ignored games are listed by key only, with no detail line.
                        list.Children.Add(ItemRow(key, null, delegate
                        {
                            hub.UnignoreGame(key);
                            fill();
                        }));
                    }
                }
            };
            // Initial fill; later fills run after add, remove or unignore.
            fill();

            var addBtn = U.Button(U.S("win_add_game"), delegate
            {
                // Only existing .exe files can be chosen.
                var dlg = new Microsoft.Win32.OpenFileDialog
                {
                    Title = U.S("win_add_game_title"),
                    Filter = U.S("win_exe_filter") + " (*.exe)|*.exe",
                    CheckFileExists = true,
                };
                // ShowDialog returns a bool?, and only true (a confirmed choice) adds the game and
                // refreshes the list.
                if (dlg.ShowDialog(_window) == true)
                {
                    hub.AddCustomGame(dlg.FileName);
                    fill();
                }
            }, false, "M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z");

            return U.Card(U.Stack(U.Section(U.S("win_sec_games")),
                U.Hint(U.S("win_games_hint"), 12.5),
                addBtn, list));
        }

        /// <summary>
        /// The remove button is added first and docked right; the text, added last, fills the rest
        /// of the row by the DockPanel's default.
        /// </summary>
        static UIElement ItemRow(string title, string detail, Action remove)
        {
            var t = Themes.Current;
            var dock = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var removeBtn = U.Button(U.S("win_btn_remove"), remove);
            removeBtn.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(removeBtn, Dock.Right);
            dock.Children.Add(removeBtn);
            var text = U.Stack(U.Text(title, 14, t.Text),
                detail != null ? U.Text(detail, 11.5, t.Text3) : null);
            dock.Children.Add(text);
            return dock;
        }

        // ---- Connection ------------------------------------------------------

        UIElement ConnectionCard()
        {
            var t = Themes.Current;
            var hub = Hub;
            var s = hub.Settings;
            // Assigned here so Tick can keep it in step with the snapshot's status text.
            _connStatus = U.Text(hub.State.Current.StatusText, 14, t.Accent, Themes.Medium);

            var body = new StackPanel();
            // Index 1 selects Bluetooth; any other stored mode shows as index 0.
            var mode = U.Combo(new[] { U.S("mode_wifi"), U.S("mode_ble") },
                s.Mode == VitalsConnectionMode.Bluetooth ? 1 : 0,
                delegate(int i)
                {
                    hub.SetConnectionMode(i == 1 ? VitalsConnectionMode.Bluetooth : VitalsConnectionMode.Wifi);
                    // After the mode changes, the body is rebuilt so it shows the fields for the
                    // new mode.
                    FillConnection(body);
                });

            FillConnection(body);

            var restart = U.Button(U.S("btn_reconnect"), delegate { hub.RestartSource(); });
            return U.Card(U.Stack(U.Section(U.S("sec_connection")),
                U.Hint(U.S("conn_hint"), 12.5),
                U.LabeledRow(U.S("win_conn_mode"), mode),
                _connStatus, body, restart));
        }

        /// <summary>
        /// Clears and refills the mode-specific part of the connection card from the current
        /// settings. It runs at creation and after every mode change.
        /// </summary>
        void FillConnection(StackPanel body)
        {
            var t = Themes.Current;
            var hub = Hub;
            var s = hub.Settings;
            body.Children.Clear();

            if (s.Mode == VitalsConnectionMode.Wifi)
            {
                body.Children.Add(U.Hint(U.S("win_wifi_hint"), 12.5));
                // Lists the machine's local IPv4 addresses, or "-" when none are found.
                body.Children.Add(U.Text(U.S("win_local_ips") + " " +
                    string.Join(", ", LocalAddresses()), 13.5, t.Text2));

                var tcp = U.Edit(s.TcpPort.ToString(), 90);
                var udp = U.Edit(s.DiscoveryPort.ToString(), 90);
                var apply = U.Button(U.S("btn_apply"), delegate
                {
                    int p1, p2;
                    // Ports are applied only when both boxes parse. Either way both boxes are then
                    // reset from the settings, so rejected text such as "abc" is reverted and
                    // accepted values show as stored.
                    if (U.TryInt(tcp.Text, out p1) && U.TryInt(udp.Text, out p2))
                        hub.SetWifiPorts(p1, p2);
                    tcp.Text = s.TcpPort.ToString();
                    udp.Text = s.DiscoveryPort.ToString();
                });
                var row = U.Row(U.Text("TCP", 13, t.Text3), tcp,
                    U.Text("UDP", 13, t.Text3), udp, apply);
                // The same margin on every child spaces the labels, boxes and button evenly.
                foreach (UIElement c in row.Children) ((FrameworkElement)c).Margin = new Thickness(0, 6, 8, 0);
                body.Children.Add(row);
                body.Children.Add(U.Hint(U.S("win_firewall_hint"), 12.5));
            }
            else
            {
                body.Children.Add(U.Hint(U.S("m_ble_hint"), 12.5));
                // The saved device is shown when a name or an address is set. The name is
                // preferred, and the formatted address is the fallback.
                if (!string.IsNullOrEmpty(s.BleDeviceName) || s.BleAddress != 0)
                    body.Children.Add(U.Text(string.IsNullOrEmpty(s.BleDeviceName)
                        ? WvProtocol.FormatBleAddress(s.BleAddress) : s.BleDeviceName, 14, t.Text));

                // The device list and its use button stay hidden until a scan finds at least one
                // device.
                var list = new ComboBox { Width = 360, HorizontalAlignment = HorizontalAlignment.Left,
                    Visibility = Visibility.Collapsed, Margin = new Thickness(0, 6, 0, 0) };
                var use = U.Button(U.S("btn_use_device"), delegate
                {
                    // The chosen device comes from the selected item's Tag. With nothing selected,
                    // d is null and the click does nothing.
                    var d = (list.SelectedItem as ComboBoxItem) != null
                        ? (list.SelectedItem as ComboBoxItem).Tag as Connections.BleDeviceInfo : null;
                    if (d != null) hub.SelectBleDevice(d.WatchId, d.Address, d.Name);
                }, true);
                use.Visibility = Visibility.Collapsed;

                // Shows the outcome of the last scan; empty until one has been
                // run, so the card never carries stale status text.
                var info = U.Hint("", 12.5);
                // Declared first so the async handler can disable its own button during the scan.
                Button scan = null;
                scan = U.Button(U.S("btn_scan"), async delegate
                {
                    scan.IsEnabled = false;
                    info.Text = U.S("win_ble_scanning");
                    try
                    {
                        // Scans for eight seconds; the await returns to the UI context before the
                        // list is filled.
                        var devs = await Connections.BleScanner.ScanAsync(TimeSpan.FromSeconds(8));
                        list.Items.Clear();
                        // Sorted with this app's watches first, then by descending RSSI, so the
                        // strongest signal comes first within each group.
                        foreach (var d in devs.OrderByDescending(x => x.IsApexWatch).ThenByDescending(x => x.Rssi))
                            list.Items.Add(new ComboBoxItem { Content = d.DisplayName, Tag = d });
                        // The first device is preselected; -1 clears the selection when nothing
                        // was found.
                        list.SelectedIndex = list.Items.Count > 0 ? 0 : -1;
                        list.Visibility = use.Visibility = list.Items.Count > 0
                            ? Visibility.Visible : Visibility.Collapsed;
                        info.Text = list.Items.Count > 0 ? U.S("m_ble_choose") : U.S("m_ble_none_found");
                    }
                    catch (Exception ex)
                    {
                        // A scan error shows its message followed by the Bluetooth requirement
                        // text.
                        info.Text = U.F("st_start_error_fmt", ex.Message) + " " + U.S("st_ble_requirement");
                    }
                    finally { scan.IsEnabled = true; }
                });
                body.Children.Add(scan);
                body.Children.Add(info);
                body.Children.Add(list);
                body.Children.Add(use);
            }
        }

        /// <summary>
        /// Collects the IPv4 addresses of interfaces that are up and not loopback. Enumeration
        /// errors are swallowed, and an empty result becomes the single entry "-", so the joined
        /// text is never blank.
        /// </summary>
        static System.Collections.Generic.List<string> LocalAddresses()
        {
            var list = new System.Collections.Generic.List<string>();
            try
            {
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
                    foreach (var ua in nic.GetIPProperties().UnicastAddresses)
                        if (ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                            list.Add(ua.Address.ToString());
                }
            }
            catch { }
            if (list.Count == 0) list.Add("-");
            return list;
        }

        // ---- Profiles --------------------------------------------------------

        UIElement ProfilesCard()
        {
            var hub = Hub;
            var s = hub.Settings;
            // The combo's index maps straight onto s.Profiles. FindIndex gives -1 when no profile
            // matches the active id.
            var names = s.Profiles.Select(p => p.Name).ToList();
            int active = s.Profiles.FindIndex(p => p.Id == s.ActiveProfileId);
            var combo = U.Combo(names, active, delegate(int i)
            {
                // The index is bounds-checked, and the page reloads only when SwitchProfile
                // reports success.
                if (i >= 0 && i < s.Profiles.Count && hub.SwitchProfile(s.Profiles[i].Id))
                    _window.ReloadPage();
            });

            var add = U.Button(U.S("btn_profile_add"), delegate
            {
                // Only a null result (cancel) stops here. Rename, below, also rejects blank names.
                var n = AwDialog.Input(_window, U.S("btn_profile_add"), U.S("profile_name"), "");
                if (n == null) return;
                hub.AddProfile(n);
                _window.ReloadPage();
            }, false, "M19,13H13V19H11V13H5V11H11V5H13V11H19V13Z");
            var rename = U.Button(U.S("btn_profile_rename"), delegate
            {
                var p = s.ActiveProfile;
                var n = AwDialog.Input(_window, U.S("btn_profile_rename"), U.S("profile_name"), p.Name);
                if (string.IsNullOrWhiteSpace(n)) return;
                hub.RenameProfile(p.Id, n);
                _window.ReloadPage();
            });
            var del = U.Button(U.S("btn_profile_delete"), delegate
            {
                var p = s.ActiveProfile;
                // The localised text carries a literal backslash-n, which becomes a real line
                // break here.
                var msg = U.F("profile_delete_confirm_fmt", p.Name).Replace("\\n", "\n");
                if (!AwDialog.Confirm(_window, U.S("btn_profile_delete"), msg)) return;
                hub.DeleteProfile(p.Id);
                _window.ReloadPage();
            });
            // The last profile cannot be deleted. The flag is set at build time and refreshed by
            // the page reload after each change.
            del.IsEnabled = s.Profiles.Count > 1;

            // Writes the setting directly and then asks the hub to save, rather than going through
            // a hub setter.
            var auto = U.Switch(U.S("profile_auto_switch"), s.AutoSwitchProfile,
                delegate(bool v) { s.AutoSwitchProfile = v; hub.RequestSaveSettings(); });

            return U.Card(U.Stack(U.Section(U.S("sec_profiles")), U.Hint(U.S("profiles_hint"), 12.5),
                U.LabeledRow(U.S("profile_active"), combo),
                U.Row(add, rename, del),
                auto));
        }

        // ---- Application (theme, language, startup, updates) ----------------

        UIElement AppCard()
        {
            var t = Themes.Current;
            var hub = Hub;
            var s = hub.Settings;
            var stack = new StackPanel();

            stack.Children.Add(U.Section(U.S("m_sec_app")));

            var picker = U.Row(
                U.Text(Themes.Name(t.Id), 14, t.Accent, Themes.Medium),
                U.Button(U.S("win_btn_change"), delegate
                {
                    // Opens the theme picker modally, owned by the main window.
                    var dlg = new ThemePickWindow { Owner = _window };
                    dlg.ShowDialog();
                }));
            ((FrameworkElement)picker.Children[1]).Margin = new Thickness(14, 0, 0, 0);
            stack.Children.Add(U.LabeledRow(U.S("theme_label"), picker));

            // Items follow the order of Loc.Codes, so the selected index maps back through that
            // array; IndexOf gives -1 when the current language is absent.
            var langCombo = U.Combo(
                Loc.Codes.Select(c => Loc.NativeName(c)).ToList(),
                Array.IndexOf(Loc.Codes, Loc.Current),
                delegate(int i)
                {
                    var code = Loc.Codes[i];
                    // Choosing the language already in use does nothing.
                    if (code == Loc.Current) return;
                    hub.SetLanguage(code);
                    // The page index is read now from the current window. The rebuild is queued on
                    // the dispatcher and runs after this handler returns.
                    var idx = _window.PageIndex;
                    _window.Dispatcher.BeginInvoke(new Action(delegate { Program.RebuildWindow(idx); }));
                });
            stack.Children.Add(U.LabeledRow(U.S("language_label"), langCombo));

            stack.Children.Add(U.Switch(U.S("win_startup"), s.RunAtStartup, delegate(bool v)
            {
                // Updates the setting, syncs the startup registration and then requests a save.
                s.RunAtStartup = v;
                Startup.Sync(v);
                hub.RequestSaveSettings();
            }));

            // The item order defines the stored value: 0 asks, 1 goes to the tray, 2 exits.
            var close = U.Combo(new[] { U.S("win_close_ask"), U.S("win_close_tray"), U.S("win_close_exit") },
                s.CloseAction, delegate(int i) { s.CloseAction = i; hub.RequestSaveSettings(); });
            stack.Children.Add(U.LabeledRow(U.S("win_close_action"), close));

            var exit = U.Button(U.S("win_tray_exit"), Program.Exit);
            stack.Children.Add(exit);

            // The licence section exists only in licensed editions. The subscription is removed
            // when the window closes, so the hub stops calling into this page.
            if (Edition.Licensed)
            {
                stack.Children.Add(U.Divider());
                stack.Children.Add(U.Text(U.S("sec_license"), 15, t.Text, Themes.Bold, FontWeights.SemiBold));
                _licenseBox = new ContentControl();
                stack.Children.Add(_licenseBox);
                FillLicense();
                hub.LicenseChanged += OnLicenseChanged;
                _window.Closed += delegate { hub.LicenseChanged -= OnLicenseChanged; };
            }

            stack.Children.Add(U.Divider());
            stack.Children.Add(U.Text(U.S("sec_update"), 15, t.Text, Themes.Bold, FontWeights.SemiBold));
            _updateText = U.Text("", 13.5, t.Text2);
            // Check failures are logged, and the text is refreshed afterwards whatever the
            // outcome.
            var check = U.Button(U.S("upd_btn_check"), async delegate
            {
                try { await hub.Updates.CheckAsync(); }
                catch (Exception ex) { PluginLog.Warn("Update check: " + ex.Message); }
                UpdateUpdateBox();
            });
            // Filled style; UpdateUpdateBox shows it only while an update is available.
            _updateInstall = U.Button(U.S("upd_btn_install"), async delegate
            {
                try { await hub.Updates.InstallAsync(); }
                catch (Exception ex) { PluginLog.Warn("Update install: " + ex.Message); }
                UpdateUpdateBox();
            }, true);
            stack.Children.Add(_updateText);
            stack.Children.Add(U.Row(_updateInstall, check));
            stack.Children.Add(U.Hint(U.S("win_upd_hint"), 12.5));
            // Sets the initial update text and the install button's visibility.
            UpdateUpdateBox();

            return U.Card(stack);
        }

        // ---- Licence ---------------------------------------------------------

        void OnLicenseChanged()
        {
            FillLicense();
        }

        void FillLicense()
        {
            // Null when the edition is not licensed, so events and refreshes do nothing then.
            if (_licenseBox == null) return;
            var lic = Hub.License;

            var stack = new StackPanel();
            // An active status with info shows the holder, the code and the expiry as a local
            // short date in the UI culture. Any other state shows "not activated".
            var state = lic.Status == LicenseStatus.Active && lic.Info != null
                ? U.F("lic_active_fmt", lic.Info.Holder, lic.Code, lic.Info.ExpiresUtc.ToLocalTime().ToString("d", Loc.Culture))
                : U.S("lic_not_activated");
            // The colour follows IsUsable, which is checked separately from Status.
            stack.Children.Add(U.Text(state, 13.5, lic.IsUsable ? Themes.Green : Themes.Kcal2));
            if (!string.IsNullOrEmpty(lic.LastError))
                stack.Children.Add(U.Text(lic.LastError, 13, Themes.Red));

            // Any non-active status offers code entry, activation and a link; an active licence
            // offers deactivation.
            if (lic.Status != LicenseStatus.Active)
            {
                stack.Children.Add(U.Hint(U.S("lic_hint"), 12.5));
                var code = U.Edit("", 260);
                var activate = U.Button(U.S("lic_btn_activate"), async delegate
                {
                    // An empty or null result means success. Any text is shown as an error, and
                    // the panel is rebuilt in both cases.
                    var err = await lic.ActivateAsync(code.Text);
                    if (!string.IsNullOrEmpty(err)) AwDialog.Info(_window, U.S("sec_license"), err);
                    FillLicense();
                }, true);
                var link = U.Button(U.S("lic_btn_get"), delegate
                {
                    // Opens the link through the shell; failures are only logged.
                    try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://store.example") { UseShellExecute = true }); }
                    catch (Exception ex) { PluginLog.Warn("License link: " + ex.Message); }
                });
                stack.Children.Add(U.LabeledRow(U.S("lic_code_label"), code));
                stack.Children.Add(U.Row(activate, link));
            }
            else
            {
                var deact = U.Button(U.S("lic_btn_deactivate"), async delegate
                {
                    // Asks before deactivating; the panel is rebuilt after the call, as with
                    // activation.
                    if (!AwDialog.Confirm(_window, U.S("lic_btn_deactivate"), U.S("lic_deactivate_confirm"))) return;
                    var err = await lic.DeactivateAsync();
                    if (!string.IsNullOrEmpty(err)) AwDialog.Info(_window, U.S("sec_license"), err);
                    FillLicense();
                });
                stack.Children.Add(deact);
            }
            // The device id is shown in every state.
            stack.Children.Add(U.Hint(U.F("lic_device_fmt", lic.DeviceId), 12.5));
            _licenseBox.Content = stack;
        }

        /// <summary>
        /// Called from Tick, after check and install, and when the card is built. It returns until
        /// _updateText exists, and _updateInstall is created in the same place before it is used.
        /// </summary>
        void UpdateUpdateBox()
        {
            if (_updateText == null) return;
            var u = Hub.Updates;
            switch (u.State)
            {
                case UpdateState.NotConfigured: _updateText.Text = U.S("upd_not_configured"); break;
                case UpdateState.Checking: _updateText.Text = U.S("upd_checking"); break;
                case UpdateState.Available:
                    _updateText.Text = U.F("upd_available_fmt", u.LatestVersion, ApexWatchPlugin.Version);
                    break;
                case UpdateState.Failed: _updateText.Text = U.F("upd_failed_fmt", u.Error); break;
                case UpdateState.Downloading: _updateText.Text = U.S("upd_downloading"); break;
                case UpdateState.Started: _updateText.Text = U.S("win_upd_started"); break;
                // Any other state shows the version currently running.
                default: _updateText.Text = U.F("upd_none_fmt", ApexWatchPlugin.Version); break;
            }
            // The install button is visible only in the Available state.
            _updateInstall.Visibility = u.State == UpdateState.Available ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
