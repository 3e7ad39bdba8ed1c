/*
 * Coordinates a desktop viewer that receives heart-rate data from a wearable over Bluetooth LE or
 * Wi-Fi, records sessions, tracks calories and games, and drives on-screen overlay panels. Init
 * loads the settings, applies the language and the active profile, builds the recorder, calorie
 * history, game library and license service, then starts the game watcher, the data source, the
 * overlays and a 250 ms dispatcher tick that runs Update. Settings is the shared state that every
 * setter changes; they call RequestSaveSettings, which debounces a timer that ends in
 * SaveSettingsNow. Three locks split the work: _sourceLock guards the data source, _profileSync
 * guards the profile list and active-profile swaps, and _saveLock serializes disk writes. End
 * tears everything down in a fixed order and makes later saves and starts no-ops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenvaRia.ApexWatch.Connections;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Desktop.Games;
using FenvaRia.ApexWatch.Overlay;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Interop;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace FenvaRia.ApexWatch
{
    /// <summary>Visore standalone Apex Watch: riceve dati BLE/Wi-Fi dal wearable WatchOS.</summary>
    public sealed class ApexWatchPlugin
    {
        /// <summary>
        /// Set at the top of Init, so it points to the most recently initialized instance.
        /// </summary>
        public static ApexWatchPlugin Instance { get; private set; }

        public ApexWatchSettings Settings { get; private set; }
        /// <summary>
        /// Shared live vitals: the data source is given this object and writes into it, and Update
        /// reads a snapshot of it on every tick.
        /// </summary>
        public VitalsState State { get; } = new VitalsState();
        public SessionRecorder Recorder { get; private set; }
        public KcalHistory Kcal { get; private set; }
        public GameLibrary Games { get; private set; }
        public GameWatcher Watcher { get; } = new GameWatcher();
        public UpdateChecker Updates { get; } = new UpdateChecker();
        public Core.Security.LicenseService License { get; private set; }

        /// <summary>Scattata al cambio delle zone cardio (da settaggi o da un altro canale): i pannelli si rileggono.</summary>
        public event Action ZonesChanged;
        /// <summary>Scattata quando cambiano i profili o il profilo attivo.</summary>
        public event Action ProfileChanged;
        /// <summary>
        /// Raised on the UI thread, through RunOnUi in OnLicenseChanged.
        /// </summary>
        public event Action LicenseChanged;
        /// <summary>Scattata quando un pannello viene spostato: la finestra delle impostazioni si riallinea senza riavviare.</summary>
        public event Action OverlayMoved;
        /// <summary>Scattata quando cambiano i giochi (attivo/preferiti): la home si aggiorna.</summary>
        public event Action GameChanged;
        /// <summary>Scattata quando cambiano le opzioni o il profilo delle calorie.</summary>
        public event Action KcalProfileChanged;

        public static string Version
        {
            get
            {
                var v = typeof(ApexWatchPlugin).Assembly.GetName().Version;
                return v.Build > 0 ? v.ToString(3) : v.ToString(2);
            }
        }

        /// <summary>
        /// The ".tmp" file used while saving and the ".bad" copy of an unreadable file are both
        /// derived from this path.
        /// </summary>
        private static string SettingsPath => Path.Combine(AppDataFolder.Root, "settings.json");

        /// <summary>
        /// Held around every read or replacement of _source, so a restart and a license-driven stop
        /// cannot interleave.
        /// </summary>
        private readonly object _sourceLock = new object();
        /// <summary>
        /// Serializes whole-file writes between the save-timer thread and direct SaveSettingsNow
        /// calls.
        /// </summary>
        private readonly object _saveLock = new object();
        /// <summary>
        /// Guards profile swaps and edits to the profile list, and is also taken while the active
        /// profile is captured for serialization, so a save never sees a half-switched profile.
        /// </summary>
        private readonly object _profileSync = new object();

        /// <summary>
        /// Replaced as a whole array and never changed in place, so panels reading it from other
        /// threads always see one consistent set of zones.
        /// </summary>
        private volatile HeartRateZoneSetting[] _zones = new HeartRateZoneSetting[0];
        private IVitalsSource _source;
        /// <summary>
        /// The overlay windows are created lazily by EnsureOverlay; volatile because they are also
        /// read from threads other than the one that assigns them.
        /// </summary>
        private volatile VitalsOverlayWindow _overlay;
        private volatile VitalsOverlayWindow _kcalOverlay;
        private volatile StreamLogoWindow _streamLogo;
        /// <summary>
        /// One-shot debounce timer: it is created disarmed and only fires after RequestSaveSettings
        /// arms it.
        /// </summary>
        private System.Threading.Timer _saveTimer;
        private System.Windows.Threading.DispatcherTimer _tick;
        /// <summary>
        /// Set once by End; Update, RestartSource, EnsureOverlay and the delayed update check all
        /// stop early once it is true.
        /// </summary>
        private volatile bool _ending;
        /// <summary>
        /// Latch for the heart-rate alert, so that the hysteresis in Update can decide when it
        /// switches off.
        /// </summary>
        private volatile bool _hrAlertActive;
        /// <summary>
        /// Edge-detection state for the watch connection, touched only by Update on the UI thread.
        /// </summary>
        private bool _wasConnected;
        private string _lastDeviceKey = "";
        private int _lastZone = -1;
        /// <summary>
        /// Starts at MinValue so the very first tick runs the license check.
        /// </summary>
        private System.DateTime _lastLicenseCheckUtc = System.DateTime.MinValue;
        /// <summary>
        /// Never reset, so only the first recorder failure is logged for the lifetime of the
        /// process.
        /// </summary>
        private bool _recorderErrorLogged;

        /// <summary>
        /// The order matters: Instance and the data folder come first, Settings must be loaded and
        /// normalized before anything reads them, and the source and overlays start only after the
        /// license service exists.
        /// </summary>
        public void Init()
        {
            Instance = this;
            Directory.CreateDirectory(AppDataFolder.Root);
            PluginLog.Info("Starting ApexWatch for Windows " + Version + " (author: example-dev)");
            Settings = LoadSettings();
            long installerStamp;
            var installerLanguage = Loc.ReadInstallerLanguage(out installerStamp);
            // The installer's language overrides the saved one only when its stamp differs from
            // the one stored, so a language the user picks later stays in place until a new
            // installation writes a new stamp.
            if (installerLanguage != null && installerStamp != Settings.InstallerLanguageStamp)
            {
                Settings.Language = installerLanguage;
                Settings.InstallerLanguageStamp = installerStamp;
            }
            Loc.Apply(Settings.Language);
            // If the saved code is not one Loc knows, the language Loc actually ended up with is
            // stored instead.
            if (Array.IndexOf(Loc.Codes, Settings.Language) < 0) Settings.Language = Loc.Current;
            // Normalize runs both before and after ApplyTo, because the active profile can bring
            // in values that also need clamping.
            Settings.Normalize();
            // Tutto quel che serve all'avvio viene letto dal profilo attivo.
            var profile = Settings.ActiveProfile;
            profile.ApplyTo(Settings);
            Settings.Normalize();
            Settings.Zones = HeartRateZones.TranslateDefaultNames(Settings.Zones);
            // Panels read a cloned copy, so later edits to Settings.Zones do not leak into the
            // live array.
            _zones = CloneZones(Settings.Zones);
            PluginLog.Info("Profile: " + profile.Name + " (" + Settings.Profiles.Count + " profiles), language " + Loc.Current);

            // Created with Infinite due time and period, so nothing is written until
            // RequestSaveSettings arms it.
            _saveTimer = new System.Threading.Timer(_ => SaveSettingsNow(), null,
                System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            // Arms a save right away, so language and normalization changes made above reach the
            // disk within about 1.5 s.
            RequestSaveSettings();

            // The recorder writes into the active profile's sessions folder; SwitchProfile
            // repoints it later.
            Recorder = new SessionRecorder(profile.SessionsFolder)
            {
                Enabled = Settings.RecordSessions,
                MaxStoredSessions = Settings.MaxStoredSessions,
                AutoSession = Settings.AutoSession,
                Profile = KcalProfile.FromSettings(Settings),
                InputId = Settings.KcalWheelBase,
            };
            // Calorie history and the game library are per-profile files that are loaded once here
            // and swapped through their Switch methods.
            Kcal = new KcalHistory(profile.KcalHistoryPath, profile.SessionsFolder);
            Kcal.Load();
            Games = new GameLibrary(GamesPath(profile));
            Games.Load();
            Recorder.SessionSaved += OnSessionSaved;
            Loc.LanguageChanged += OnLanguageChanged;

            License = new Core.Security.LicenseService(AppDataFolder.SharedRoot);
            // Evaluated lazily on every call, so it reflects the current license status; the null
            // check covers calls made before License is assigned.
            Core.Security.OfficialApp.ReceiverLicensed =
                () => Core.Security.Edition.Licensed && License != null
                    && License.Status == Core.Security.LicenseStatus.Active;
            License.Load();
            // The handler is attached before RestoreIfNeeded, so any Changed event raised while
            // restoring reaches OnLicenseChanged.
            License.Changed += OnLicenseChanged;
            License.RestoreIfNeeded();
            PluginLog.Info("Edition: " + Core.Security.Edition.Name
                + (Core.Security.Edition.Licensed ? ", license " + License.Status : ""));

            // Fire-and-forget update check after a 5 s delay; it is skipped if End already ran,
            // and any exception is only logged.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                try
                {
                    await System.Threading.Tasks.Task.Delay(5000).ConfigureAwait(false);
                    if (!_ending) await Updates.CheckAsync().ConfigureAwait(false);
                }
                catch (Exception ex) { PluginLog.Error("Update check", ex); }
            });

            // PC: il watcher scopre i giochi dei launcher; quelli che non riconosce questi elenchi.
            Watcher.CustomGames = () => Settings.CustomGames;
            Watcher.IgnoredGames = () => Settings.IgnoredGames;
            // Watcher events arrive on its own thread and are marshalled to the UI thread before
            // CurrentGame changes.
            Watcher.GameChanged += g => RunOnUi(() => OnGameChanged(g));
            Watcher.Start();

            // L'auto-avvio della fonte dati passa dalla licenza: in prova non parte nulla.
            RestartSource();
            EnsureOverlay();

            // Background priority keeps the 250 ms tick behind input and rendering; Update
            // therefore always runs on the UI thread.
            _tick = new DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(250),
            };
            _tick.Tick += (s, e) => Update();
            _tick.Start();

            // Le calorie delle sessioni già salvate vengono ricalcolate in background,
            // così la storia è già completa all'avvio.
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    // Waits 2 s after startup before scanning saved sessions, passing the current
                    // recording path to ImportMissing and then notifying listeners about the
                    // session list.
                    System.Threading.Thread.Sleep(2000);
                    int added = Kcal.ImportMissing(Recorder.Profile, Recorder.CurrentPath);
                    if (added > 0) PluginLog.Info("Calories calculated for " + added + " sessions already in the history.");
                    Recorder.NotifySessionsChanged();
                }
                catch (Exception ex) { PluginLog.Warn("Calorie history import: " + ex.Message); }
            });
        }

        /// <summary>
        /// Any failure falls back to defaults: a missing file, a file holding JSON null, or a parse
        /// error. In the error case the bad file is first copied to ".bad", because the save
        /// requested in Init will then overwrite the original with defaults.
        /// </summary>
        private static ApexWatchSettings LoadSettings()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var s = JsonConvert.DeserializeObject<ApexWatchSettings>(File.ReadAllText(SettingsPath));
                    if (s != null) return s;
                }
            }
            catch (Exception ex)
            {
                PluginLog.Error("Settings not readable, using defaults", ex);
                try { File.Copy(SettingsPath, SettingsPath + ".bad", true); } catch { }
            }
            return new ApexWatchSettings();
        }

        public void End()
        {
            // Makes End idempotent; the flag also stops background tasks and ticks that are still
            // pending.
            if (_ending) return;
            _ending = true;
            // Teardown order: stop the tick so Update no longer runs, stop the watcher, finish the
            // recording, stop the source, then dispose the timer before the final synchronous save
            // so no debounced save races with it, and close the windows last.
            try { _tick?.Stop(); } catch { }
            Watcher.Dispose();
            try { Recorder?.Finish(true); } catch (Exception e) { PluginLog.Error("Final session save", e); }
            lock (_sourceLock) { StopSourceLocked(); }
            try { _saveTimer?.Dispose(); } catch { }
            // With the field null, later RequestSaveSettings calls do nothing.
            _saveTimer = null;
            SaveSettingsNow();
            try { _overlay?.Close(); } catch { }
            try { _kcalOverlay?.Close(); } catch { }
            try { _streamLogo?.Close(); } catch { }
            PluginLog.Info("ApexWatch closed.");
        }

        // ---------- opzioni gioco / profili ----------

        private static string GamesPath(UserProfile p) => Path.Combine(p.DataFolder, "games.json");

        // ---------- ciclo di aggiornamento ----------

        private void Update()
        {
            // Settings is read once into a local; a null value means Init has not finished loading
            // it.
            var s = Settings;
            if (s == null || _ending) return;

            var now = DateTime.UtcNow;
            var snap = State.Current;

            // Ogni 60 secondi si controlla la scadenza della licenza e se ne prova il rinnovo.
            if (Core.Security.Edition.Licensed && now - _lastLicenseCheckUtc > TimeSpan.FromMinutes(1))
            {
                // The timestamp is taken before the calls, so the check runs at most once a minute
                // regardless of how long they take.
                _lastLicenseCheckUtc = now;
                License?.CheckExpiry();
                License?.RefreshIfNeeded();
            }

            // Rilevamento del watch collegato: al collegamento o al cambio del dispositivo
            // si identifica il watch per scegliere il profilo.
            if (snap.Connected != _wasConnected)
            {
                // Only the rising edge identifies the watch; a disconnect just records the new
                // state.
                _wasConnected = snap.Connected;
                if (snap.Connected)
                {
                    _lastDeviceKey = snap.DeviceKey ?? "";
                    OnWatchIdentified(_lastDeviceKey, snap.DeviceName);
                }
            }
            else if (snap.Connected && (snap.DeviceKey ?? "") != _lastDeviceKey)
            {
                // A different device key while still connected, such as another watch taking over,
                // is identified again; a null key is treated as "" so comparisons stay stable.
                _lastDeviceKey = snap.DeviceKey ?? "";
                OnWatchIdentified(_lastDeviceKey, snap.DeviceName);
            }

            // Allarme cardio: rileva l'attraversamento della soglia (con isteresi di 3 bpm).
            int heartRate = snap.ValidHeartRate(now);
            if (!_hrAlertActive)
            {
                if (s.HeartRateAlertEnabled && heartRate > 0 && heartRate >= s.HeartRateAlertThreshold)
                    _hrAlertActive = true;
            }
            else if (!s.HeartRateAlertEnabled || heartRate <= 0 || heartRate < s.HeartRateAlertThreshold - 3)
            {
                _hrAlertActive = false;
            }

            // -1 means there is no valid reading, so there is no zone.
            _lastZone = heartRate > 0 ? HeartRateZones.Compute(_zones, heartRate) : -1;

            // The foreground game is refreshed on every tick and passed to the recorder directly;
            // CurrentGame changes only through the watcher's GameChanged event.
            Watcher.RefreshForeground();
            var game = Watcher.Current;

            try { Recorder.Update(game, heartRate, now); }
            catch (Exception ex)
            {
                // Recorder failures are swallowed so the tick keeps running; only the first one is
                // logged.
                if (!_recorderErrorLogged) { _recorderErrorLogged = true; PluginLog.Error("Session recording error", ex); }
            }
        }

        /// <summary>Gioco rilevato adesso nel PC (null se nessuno).</summary>
        public GameInfo CurrentGame { get; private set; }

        /// <summary>
        /// Also true while a recording is still running after the game is gone.
        /// </summary>
        public bool IsGameRunning => CurrentGame != null || (Recorder != null && Recorder.IsRecording);

        public bool HeartRateAlertActive => _hrAlertActive;

        public UserProfile ActiveProfile => Settings?.ActiveProfile;

        public int CurrentZone => _lastZone;

        private void OnGameChanged(GameInfo game)
        {
            // Runs on the UI thread through RunOnUi; a null game means no game is detected.
            CurrentGame = game;
            // Gioco preferito: applica subito lo strumento salvato per lui
            if (game != null)
            {
                var fav = Games.Favorite(game.Key);
                // The favorite's options are applied before GameChanged fires, so handlers already
                // see the updated calorie settings.
                if (fav != null) ApplyFavoriteInput(fav);
            }
            try { GameChanged?.Invoke(); } catch (Exception ex) { PluginLog.Warn("Game changed: " + ex.Message); }
        }

        /// <summary>Applica a calorie e registrazione lo strumento di un preferito (se diverso).</summary>
        private void ApplyFavoriteInput(FavoriteGame fav)
        {
            if (fav == null) return;
            // Returns early only when all three options match; torque values within 0.01 count as
            // equal, so 8.004 against 8.0 causes no save.
            if (Settings.KcalWheelBase == fav.Input && System.Math.Abs(Settings.KcalCustomNm - fav.CustomNm) <= 0.01
                && Settings.KcalDynamicRig == fav.DynamicRig) return;
            Settings.KcalWheelBase = fav.Input;
            Settings.KcalCustomNm = fav.CustomNm;
            Settings.KcalDynamicRig = fav.DynamicRig;
            ApplyKcalProfile();
        }

        /// <summary>Salva il gioco in primo piano corrente (e le sue opzioni) nei preferiti.</summary>
        public FavoriteGame SaveCurrentAsFavorite()
        {
            var g = CurrentGame;
            // Returns null when no game is detected, so there is nothing to store.
            if (g == null) return null;
            var fav = new FavoriteGame
            {
                Key = g.Key,
                Name = g.Name,
                ExePath = g.ExePath,
                Input = Settings.KcalWheelBase,
                CustomNm = Settings.KcalCustomNm,
                DynamicRig = Settings.KcalDynamicRig,
            };
            Games.SaveFavorite(fav);
            PluginLog.Info("Favorite saved: " + fav.Name + " (" + fav.Input + ")");
            return fav;
        }

        public void RemoveFavorite(string key) => Games.RemoveFavorite(key);

        /// <summary>Cancella le statistiche salvate di un gioco; con deleteSessions rimuove
        /// anche tutte le sue sessioni (i file sul disco e le voci da calorie).</summary>
        public void ResetGameStats(string key, bool timeAndKcal, bool heartRate, bool deleteSessions)
        {
            // Statistics are reset synchronously; session deletion runs in the background.
            Games.Reset(key, timeAndKcal, heartRate);
            if (!deleteSessions) return;
            // Folder and current path are captured before the task starts, so a profile switch
            // during the deletion does not redirect it to another profile.
            string folder = Recorder.Folder;
            string current = Recorder.CurrentPath;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    foreach (SessionInfo info in SessionStore.List(folder))
                    {
                        // Only "pc" sessions whose Track equals the key are removed, and the
                        // session currently being recorded is always kept.
                        if (info.Track != key || info.SessionType != "pc") continue;
                        if (string.Equals(info.FilePath, current, StringComparison.OrdinalIgnoreCase)) continue;
                        SessionStore.Delete(info.FilePath);
                        // Each deleted file also loses its calorie entry, whose id is derived from
                        // the file path.
                        Kcal.Remove(KcalHistory.IdFromPath(info.FilePath));
                    }
                    Recorder.NotifySessionsChanged();
                }
                catch (Exception ex) { PluginLog.Warn("Deleting game sessions: " + ex.Message); }
            });
        }

        /// <summary>Aggiunge un gioco scelto dall'utente (eseguibile) all'elenco di quelli riconosciuti.</summary>
        public void AddCustomGame(string exePath)
        {
            if (string.IsNullOrWhiteSpace(exePath)) return;
            // Duplicates are checked case-insensitively, so the same executable with different
            // casing is added only once.
            if (!Settings.CustomGames.Contains(exePath, StringComparer.OrdinalIgnoreCase))
                Settings.CustomGames.Add(exePath);
            string fileName = Path.GetFileName(exePath).ToLowerInvariant();
            // Adding a game un-ignores it by its lowercased file name.
            Settings.IgnoredGames.Remove(fileName);
            RequestSaveSettings();
            // PollNow makes the watcher pick up the change without waiting for its next poll.
            Watcher.PollNow();
        }

        /// <summary>Toglie un gioco scelto dall'utente dall'elenco di quelli riconosciuti.</summary>
        public void RemoveCustomGame(string exePath)
        {
            Settings.CustomGames.RemoveAll(p => string.Equals(p, exePath, StringComparison.OrdinalIgnoreCase));
            RequestSaveSettings();
            Watcher.PollNow();
        }

        /// <summary>Nasconde un gioco: viene aggiunto agli ignorati e tolto da quelli scelti
        /// dall'utente; la sessione in corso di quel gioco si ferma. Riversibile.</summary>
        public void IgnoreGame(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            if (!Settings.IgnoredGames.Contains(key)) Settings.IgnoredGames.Add(key);
            // Custom entries are matched by file name against the key, ignoring case.
            Settings.CustomGames.RemoveAll(p => string.Equals(Path.GetFileName(p), key, StringComparison.OrdinalIgnoreCase));
            RequestSaveSettings();
            // Only a recording of this same game is stopped.
            if (Recorder.CurrentGameKey == key) Recorder.StopManual();
            Watcher.PollNow();
        }

        public void UnignoreGame(string key)
        {
            Settings.IgnoredGames.Remove(key);
            RequestSaveSettings();
            Watcher.PollNow();
        }

        public void SetAutoSession(bool auto)
        {
            Settings.AutoSession = auto;
            // Kept in step on both Settings (for persistence) and the recorder (for live
            // behaviour).
            Recorder.AutoSession = auto;
            RequestSaveSettings();
        }

        /// <summary>
        /// Handler for the recorder's SessionSaved event; which history receives the session
        /// depends on the folder the file was written to.
        /// </summary>
        private void OnSessionSaved(SessionData snapshot, string path)
        {
            var entry = KcalHistory.FromSession(snapshot, path, snapshot.Kcal, Recorder.Profile);
            // La sessione conserva il profilo calorie con cui è stata registrata; il file
            // finisce nella storia del profilo a cui appartiene la sua cartella.
            if (!string.IsNullOrEmpty(snapshot.KcalProfile)) entry.Profile = snapshot.KcalProfile;
            string folder = Path.GetDirectoryName(path) ?? "";
            var history = Kcal;
            // Folders are compared case-insensitively with trailing slashes ignored, so "C:\data\"
            // and "c:\data" match.
            if (history != null
                && string.Equals(folder.TrimEnd('\\', '/'), (history.SessionsFolder ?? "").TrimEnd('\\', '/'),
                    StringComparison.OrdinalIgnoreCase))
            {
                // Game statistics are updated only on this path, for the active profile's folder.
                history.AddOrUpdate(entry);
                Games.AddSession(snapshot);   // salvata in primo piano: statistiche del gioco
                return;
            }
            // A file in another profile's folder updates that profile's files through fresh
            // instances loaded from disk; when no profile owns the folder, nothing is recorded.
            var profile = Settings.Profiles.FirstOrDefault(p => string.Equals(
                p.SessionsFolder.TrimEnd('\\', '/'), folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
            if (profile == null) return;
            var h = new KcalHistory(profile.KcalHistoryPath, profile.SessionsFolder);
            h.Load();
            h.AddOrUpdate(entry);
            var lib = new GameLibrary(GamesPath(profile));
            lib.Load();
            lib.AddSession(snapshot);
        }

        public void ApplyKcalProfile()
        {
            // Normalize runs first so the recorder gets clamped values; the Recorder check covers
            // calls made before it exists.
            Settings.Normalize();
            if (Recorder != null)
            {
                Recorder.Profile = KcalProfile.FromSettings(Settings);
                Recorder.ApplyInput(Settings.KcalWheelBase);
            }
            RequestSaveSettings();
            try { KcalProfileChanged?.Invoke(); } catch (Exception ex) { PluginLog.Warn("Kcal profile: " + ex.Message); }
        }

        public void SetRecordingOptions(bool enabled, int maxStoredSessions)
        {
            Settings.RecordSessions = enabled;
            Settings.MaxStoredSessions = maxStoredSessions;
            // Normalize may adjust the values, so the recorder is given the stored values rather
            // than the raw arguments.
            Settings.Normalize();
            Recorder.Enabled = Settings.RecordSessions;
            Recorder.MaxStoredSessions = Settings.MaxStoredSessions;
            RequestSaveSettings();
        }

        /// <summary>
        /// Returns the current snapshot array; SetZones replaces it rather than changing it.
        /// </summary>
        public IList<HeartRateZoneSetting> Zones => _zones;

        /// <summary>
        /// Salva le zone cardio: dalla finestra delle zone o da qualsiasi altro
        /// canale. Aggiorna subito la copia viva usata dai pannelli e notifica l'UI,
        /// così ogni pannello su schermo si riallinea da solo.
        /// </summary>
        public void SetZones(IList<HeartRateZoneSetting> zones)
        {
            // A new list is handed to Normalize together with MaxHeartRate, so the object the
            // caller passed in is not the one stored; null passes through to Normalize.
            Settings.Zones = HeartRateZones.Normalize(
                zones != null ? new List<HeartRateZoneSetting>(zones) : null, Settings.MaxHeartRate);
            _zones = CloneZones(Settings.Zones);
            RequestSaveSettings();
            try { ZonesChanged?.Invoke(); }
            catch (Exception ex) { PluginLog.Warn("Zone update: " + ex.Message); }
            // Overlays are refreshed after ZonesChanged so they redraw with the new zones.
            ApplyOverlaySettings();
        }

        private static HeartRateZoneSetting[] CloneZones(IList<HeartRateZoneSetting> zones)
        {
            // Each zone is cloned individually, so the live array shares no element with
            // Settings.Zones; null gives an empty array.
            if (zones != null) return zones.Select(z => z.Clone()).ToArray();
            return new HeartRateZoneSetting[0];
        }

        /// <summary>Passa a un altro profilo: cambiano settaggi, zone e cartella di salvataggio.</summary>
        public bool SwitchProfile(string id, bool automatic = false)
        {
            // Returns false when settings are missing, the id is unknown, or the target is already
            // active; nothing changes in those cases.
            if (Settings == null) return false;
            UserProfile target;
            lock (_profileSync)
            {
                target = Settings.FindProfile(id);
                if (target == null || target.Id == Settings.ActiveProfileId) return false;
                // The outgoing profile captures the current settings before the target overwrites
                // them, otherwise the old profile's edits would be lost.
                Settings.CaptureActiveProfile();
                target.ApplyTo(Settings);
                Settings.ActiveProfileId = target.Id;
                Settings.Normalize();
                Settings.Zones = HeartRateZones.TranslateDefaultNames(Settings.Zones);
                _zones = CloneZones(Settings.Zones);
                // The alert and zone are cleared because they were computed from the previous
                // profile's zones and thresholds.
                _hrAlertActive = false;
                _lastZone = -1;
                // Recorder, calorie history and game library all move to the target's folders
                // inside the lock, so saves never see them pointing at different profiles.
                Recorder.SwitchFolder(target.SessionsFolder);
                Recorder.Enabled = Settings.RecordSessions;
                Recorder.MaxStoredSessions = Settings.MaxStoredSessions;
                Recorder.Profile = KcalProfile.FromSettings(Settings);
                Recorder.ApplyInput(Settings.KcalWheelBase);
                Kcal.Switch(target.KcalHistoryPath, target.SessionsFolder);
                Games.Switch(GamesPath(target));
                State.ResetSession();
            }
            // Logging, saving and events happen outside the lock, so handlers can call back into
            // profile methods without blocking.
            PluginLog.Info("Profile: " + target.Name + (automatic ? " (watch)" : ""));
            RequestSaveSettings();
            try { ZonesChanged?.Invoke(); } catch { }
            ApplyOverlaySettings();
            RaiseProfileChanged();
            // La storia delle calorie del profilo appena attivato è completa subito.
            var history = Kcal;
            var recorder = Recorder;
            System.Threading.Tasks.Task.Run(() =>
            {
                try { history.ImportMissing(recorder.Profile, recorder.CurrentPath); }
                catch (Exception ex) { PluginLog.Warn("Calorie history import: " + ex.Message); }
            });
            return true;
        }

        /// <summary>Crea un profilo nuovo e lo rende attivo.</summary>
        public UserProfile AddProfile(string name)
        {
            UserProfile profile;
            lock (_profileSync)
            {
                // A fresh profile is never the active one, so SwitchProfile normally succeeds and
                // itself saves and raises the event.
                profile = UserProfile.CreateNew(UniqueProfileName(name, null));
                Settings.Profiles.Add(profile);
            }
            if (!SwitchProfile(profile.Id))
            { RequestSaveSettings(); RaiseProfileChanged(); }
            return profile;
        }

        public void RenameProfile(string id, string name)
        {
            var p = Settings.FindProfile(id);
            // Unknown ids and blank names are ignored; uniqueness is checked excluding the profile
            // itself, so renaming to its own name keeps it.
            if (p == null || string.IsNullOrWhiteSpace(name)) return;
            lock (_profileSync) { p.Name = UniqueProfileName(name, p.Id); }
            RequestSaveSettings();
            RaiseProfileChanged();
        }

        /// <summary>Elimina un profilo: sessioni, cartelle e statistiche del profilo spariscono.</summary>
        public bool DeleteProfile(string id)
        {
            var p = Settings.FindProfile(id);
            // The last remaining profile is never deleted.
            if (p == null || Settings.Profiles.Count <= 1) return false;
            if (p.Id == Settings.ActiveProfileId)
                SwitchProfile(Settings.Profiles.First(x => x.Id != id).Id);
            lock (_profileSync) { Settings.Profiles.Remove(p); }
            // Il profilo default vive nella cartella usata prima dei profili: si toglie
            // solo il suo contenuto (sessioni e file uniti), per non cancellare quel
            // che resta nella cartella root condivisa.
            try
            {
                // The "default" profile shares the root data folder, so only its sessions folder,
                // calorie file and games file are deleted; any other profile loses its whole data
                // folder.
                if (p.Id == "default")
                {
                    if (Directory.Exists(p.SessionsFolder)) Directory.Delete(p.SessionsFolder, true);
                    if (File.Exists(p.KcalHistoryPath)) File.Delete(p.KcalHistoryPath);
                    if (File.Exists(GamesPath(p))) File.Delete(GamesPath(p));
                }
                else if (Directory.Exists(p.DataFolder)) Directory.Delete(p.DataFolder, true);
            }
            catch (Exception ex) { PluginLog.Warn("Profile data not deleted: " + ex.Message); }
            RequestSaveSettings();
            RaiseProfileChanged();
            return true;
        }

        /// <summary>
        /// Il watch appena identificato decide il profilo: se aveva già un profilo
        /// si passa a quello (switch automatico attivo); se è nuovo e il profilo attivo
        /// non ha ancora un watch, lo prende quel profilo.
        /// </summary>
        private void OnWatchIdentified(string key, string name)
        {
            // Does nothing for an empty key or before settings are loaded.
            if (string.IsNullOrEmpty(key) || Settings == null) return;
            var owner = Settings.Profiles.FirstOrDefault(p => p.HasWatch(key));
            if (owner != null)
            {
                // A watch already linked to a profile causes an automatic switch only when
                // AutoSwitchProfile is on and that profile is not already active.
                if (Settings.AutoSwitchProfile && owner.Id != Settings.ActiveProfileId)
                    SwitchProfile(owner.Id, true);
                return;
            }
            var active = Settings.ActiveProfile;
            // A new watch is linked only to an active profile that has no watch yet; otherwise it
            // stays unlinked.
            if (active != null && active.Watches.Count == 0)
            {
                lock (_profileSync)
                {
                    foreach (var p in Settings.Profiles) p.Watches.RemoveAll(w => w.Key == key);
                    active.Watches.Add(new LinkedWatch { Key = key, Name = name ?? "" });
                }
                RequestSaveSettings();
            }
            // Raised in the no-owner case whether or not the watch was linked.
            RaiseProfileChanged();
        }

        private string UniqueProfileName(string name, string exceptId)
        {
            // A blank name becomes the localized default with the next count; for example, with 2
            // profiles the format receives 3.
            string baseName = string.IsNullOrWhiteSpace(name)
                ? Loc.F("profile_default_name_fmt", Settings.Profiles.Count + 1) : name.Trim();
            // The 40-character cap applies to the base name; the numeric suffix is appended after
            // it.
            if (baseName.Length > 40) baseName = baseName.Substring(0, 40);
            string result = baseName;
            int n = 2;
            // Existing names are compared ignoring case: if "Race" and "Race (2)" exist, the
            // result is "Race (3)".
            while (Settings.Profiles.Any(p => p.Id != exceptId &&
                string.Equals(p.Name, result, StringComparison.CurrentCultureIgnoreCase)))
            {
                result = baseName + " (" + n + ")";
                n++;
            }
            return result;
        }

        private void RaiseProfileChanged()
        {
            // Handler exceptions are logged, so one failing panel does not stop the caller.
            try { ProfileChanged?.Invoke(); }
            catch (Exception ex) { PluginLog.Warn("Profile update: " + ex.Message); }
        }

        private void OnLanguageChanged()
        {
            // Default zone names translate with the language; custom names stay untouched.
            var updated = HeartRateZones.TranslateDefaultNames(Settings.Zones);
            bool changed = false;
            for (int i = 0; i < updated.Count && i < Settings.Zones.Count; i++)
                if (updated[i].Name != Settings.Zones[i].Name) changed = true;
            if (changed) { SetZones(updated); return; }
            // With unchanged zone names, only the overlays are refreshed for the new language.
            ApplyOverlaySettings();
        }

        public void SetLanguage(string code)
        {
            // Unknown codes are ignored; the save is requested before the language is applied.
            if (Array.IndexOf(Loc.Codes, code) < 0) return;
            Settings.Language = code;
            RequestSaveSettings();
            Loc.Apply(code);
        }

        public void SetTheme(int id)
        {
            // Clamped to 0..2, so 5 becomes 2 and -1 becomes 0; written immediately instead of
            // debounced.
            Settings.Theme = Math.Max(0, Math.Min(2, id));
            SaveSettingsNow();
        }

        // ---------- sorgente dati ----------

        public void RestartSource()
        {
            // Always stops the old source first, so at most one source runs; without a usable
            // license, _source stays null and only the status message is set.
            if (_ending || Settings == null) return;
            lock (_sourceLock)
            {
                StopSourceLocked();
                if (License != null && !License.IsUsable)
                {
                    State.ResetDevice(Loc.T("lic_required_status"));
                    return;
                }
                var mode = Settings.Mode;
                State.ResetDevice(Loc.T(mode == VitalsConnectionMode.Bluetooth ? "st_starting_ble" : "st_starting_wifi"));
                try
                {
                    // Bluetooth goes through the separate CreateBleClient; any other mode gets a
                    // Wi-Fi server on the configured TCP and discovery ports.
                    _source = mode == VitalsConnectionMode.Bluetooth
                        ? CreateBleClient()
                        : (IVitalsSource)new WifiServer(State, Settings.TcpPort, Settings.DiscoveryPort);
                    _source.Start();
                }
                catch (Exception ex)
                {
                    PluginLog.Error("Unable to start the connection", ex);
                    // A start failure leaves _source null and shows the message, with the
                    // Bluetooth requirement added in BLE mode.
                    State.SetStatus(Loc.F("st_start_error_fmt", ex.Message)
                        + (mode == VitalsConnectionMode.Bluetooth ? " " + Loc.T("st_ble_requirement") : ""));
                    _source = null;
                }
            }
        }

        // Le librerie Windows Runtime Bluetooth si caricano solo selezionando la
        // connessione BLE; il metodo separato evita di richiederle a chi usa Wi-Fi.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private IVitalsSource CreateBleClient()
        {
            // Uses the watch id, address and name saved by SelectBleDevice.
            return new BleClient(State, Settings.BleWatchId, Settings.BleAddress, Settings.BleDeviceName);
        }

        private void StopSourceLocked()
        {
            // The caller must hold _sourceLock; the field is cleared before Dispose, so a throwing
            // Dispose cannot leave a stale source behind.
            var old = _source;
            _source = null;
            if (old != null)
            {
                try { old.Dispose(); }
                catch (Exception ex) { PluginLog.Error("Error while stopping the connection", ex); }
            }
        }

        private void OnLicenseChanged()
        {
            // Ignored while the license service is busy or during shutdown.
            if (License == null || License.IsBusy || _ending) return;

            // Il collegamento nasce o si chiude in base alla licenza.
            bool running;
            // The running check and the start or stop are separate steps; RestartSource takes the
            // lock itself.
            lock (_sourceLock) { running = _source != null; }
            if (License.IsUsable && !running) RestartSource();
            else if (!License.IsUsable && running)
            {
                lock (_sourceLock) { StopSourceLocked(); }
                State.ResetDevice(Loc.T("lic_required_status"));
            }
            // Listeners are notified on the UI thread, and their exceptions are swallowed.
            RunOnUi(() => { try { LicenseChanged?.Invoke(); } catch { } });
        }

        public void SetConnectionMode(VitalsConnectionMode mode)
        {
            // Selecting the current mode does nothing, so the connection is not restarted.
            if (Settings.Mode == mode) return;
            Settings.Mode = mode;
            RequestSaveSettings();
            RestartSource();
        }

        public void SetWifiPorts(int tcpPort, int discoveryPort)
        {
            Settings.TcpPort = tcpPort;
            Settings.DiscoveryPort = discoveryPort;
            // Normalize may adjust the ports; a restart happens only when Wi-Fi is the active
            // mode.
            Settings.Normalize();
            RequestSaveSettings();
            if (Settings.Mode == VitalsConnectionMode.Wifi) RestartSource();
        }

        public void SelectBleDevice(uint watchId, ulong address, string name)
        {
            Settings.BleWatchId = watchId;
            Settings.BleAddress = address;
            Settings.BleDeviceName = name ?? "";
            // Choosing a device always switches to Bluetooth and restarts, even if Bluetooth was
            // already selected.
            Settings.Mode = VitalsConnectionMode.Bluetooth;
            RequestSaveSettings();
            RestartSource();
        }

        public void ResetSessionStats()
        {
            State.ResetSession();
        }

        // ---------- overlay ----------

        private void EnsureOverlay()
        {
            // Creates only the windows that are still missing; each is assigned only after its
            // native handle exists, so a failure leaves the rest for a later ApplyOverlaySettings
            // to retry.
            if (_ending) return;
            try
            {
                if (_overlay == null)
                {
                    var w = new VitalsOverlayWindow(this, OverlayPart.Main);
                    // EnsureHandle creates the native window without showing it.
                    new WindowInteropHelper(w).EnsureHandle();
                    _overlay = w;
                }
                if (_kcalOverlay == null)
                {
                    var w = new VitalsOverlayWindow(this, OverlayPart.Calories);
                    new WindowInteropHelper(w).EnsureHandle();
                    _kcalOverlay = w;
                }
                if (_streamLogo == null)
                {
                    var w = new StreamLogoWindow(this);
                    new WindowInteropHelper(w).EnsureHandle();
                    _streamLogo = w;
                }
            }
            catch (Exception ex) { PluginLog.Error("Unable to create the overlay", ex); }
        }

        public void ApplyOverlaySettings()
        {
            // Always marshalled to the UI thread, because the windows belong to it.
            RunOnUi(() =>
            {
                EnsureOverlay();
                _overlay?.ApplySettings();
                _kcalOverlay?.ApplySettings();
                _streamLogo?.ApplySettings();
            });
        }

        /// <summary>Un pannello è stato spostato a mano: avvisa le impostazioni aperte.</summary>
        internal void OnOverlayMoved()
        {
            try { OverlayMoved?.Invoke(); } catch { }
        }

        public void ResetOverlayPosition()
        {
            // Defaults stack the three panels at x 40, 100 px apart vertically.
            Settings.OverlayLeft = 40;
            Settings.OverlayTop = 40;
            Settings.OverlayKcalLeft = 40;
            Settings.OverlayKcalTop = 140;
            Settings.StreamLogoLeft = 40;
            Settings.StreamLogoTop = 240;
            RequestSaveSettings();
            ApplyOverlaySettings();
        }

        // ---------- persistenza ----------

        public void RequestSaveSettings()
        {
            // Each call restarts a 1.5 s countdown, so three changes within one second produce a
            // single write 1.5 s after the last one; after End the null field or the disposed
            // timer makes this a no-op.
            try { _saveTimer?.Change(1500, System.Threading.Timeout.Infinite); }
            catch (ObjectDisposedException) { }
        }

        public void SaveSettingsNow()
        {
            // Capture and serialization happen under _profileSync, so the profile list cannot
            // change mid-serialize; the file is written to ".tmp" first and then moved over the
            // old file.
            lock (_saveLock)
            {
                try
                {
                    if (Settings == null) return;
                    string json;
                    lock (_profileSync)
                    {
                        Settings.CaptureActiveProfile();     // settaggi del profilo attivo = sistema corrente
                        json = JsonConvert.SerializeObject(Settings, Formatting.Indented);
                    }
                    Directory.CreateDirectory(AppDataFolder.Root);
                    string temp = SettingsPath + ".tmp";
                    File.WriteAllText(temp, json);
                    if (File.Exists(SettingsPath)) File.Delete(SettingsPath);
                    File.Move(temp, SettingsPath);
                }
                catch (Exception ex)
                {
                    // Failures are only logged, so a timer-thread save never throws.
                    PluginLog.Error("Saving settings failed", ex);
                }
            }
        }

        /// <summary>Esegue l'azione sul thread della finestra principale.</summary>
        internal static void RunOnUi(Action action)
        {
            // Without a running application the action is dropped; on the UI thread it runs
            // synchronously, and otherwise it is queued asynchronously.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;
            if (dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }
    }
}
