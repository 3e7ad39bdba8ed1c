using System;
using System.IO;
using FenvaRia.ApexWatch.Desktop.Games;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>
    /// Records heart-rate sessions automatically whenever a supported game is running,
    /// or manually on request, and saves each completed session in <see cref="Folder"/>.
    ///
    /// The recorder is fed from the caller's update loop, so sampling, autosave and
    /// session boundaries all follow the same path.
    /// </summary>
    public sealed class SessionRecorder
    {
        /// <summary>Sample period. Heart rate does not change faster; 2 Hz keeps files small.</summary>
        private const int SampleIntervalMs = 500;

        /// <summary>Sessions with fewer valid heart-rate samples than this are discarded.</summary>
        private const int MinValidHeartRateSamples = 20;

        /// <summary>Sessions shorter than this are discarded as accidental starts.</summary>
        private const double MinDurationSec = 30;

        /// <summary>A game that has not been seen for this long ends the session — unless the
        /// session was started manually, in which case it stays up (see <see cref="Update"/>).</summary>
        private static readonly TimeSpan GameGoneTimeout = TimeSpan.FromSeconds(20);

        /// <summary>Periodic save so a crash or kill loses at most this much.</summary>
        private static readonly TimeSpan AutosaveInterval = TimeSpan.FromSeconds(60);

        // ----- live session -------------------------------------------------------

        private SessionData _current;
        /// <summary>
        /// Fixed when the session starts; saves for the session always use this path, even after a
        /// folder switch.
        /// </summary>
        private string _currentPath;
        /// <summary>
        /// Key of the game the session was opened for; an empty string means a manual session
        /// opened with no game.
        /// </summary>
        private string _currentKey;
        private bool _manual;
        private DateTime _startUtc;
        private DateTime _lastSampleUtc;
        private DateTime _lastGameSeenUtc;
        private DateTime _lastSaveUtc;
        /// <summary>
        /// Stops a second autosave from starting while one is still writing. A lost race only costs
        /// one extra write.
        /// </summary>
        private volatile bool _saving;
        /// <summary>The last autosave started; the final save waits for it so it is written last.</summary>
        private System.Threading.Tasks.Task _autosave;
        private double _kcalPerMinSmooth;
        /// <summary>
        /// A value of -1 marks that no sample exists yet, so the first sample adds no calories.
        /// </summary>
        private float _lastSampleT = -1f;
        private readonly object _sync = new object();   // guards _current

        public bool Enabled { get; set; } = true;
        public int MaxStoredSessions { get; set; } = 300;

        /// <summary>Input type stored with sessions. Default controller.</summary>
        public string InputId { get; set; } = WheelBases.DefaultId;

        /// <summary>Injected per dispatch so calories reflect the profile the user edited.</summary>
        public KcalProfile Profile { get; set; } = new KcalProfile();

        /// <summary>A session starts itself the first time a supported game is seen.
        /// On by default: when off, a session starts only on a manual request.</summary>
        public bool AutoSession { get; set; } = true;

        private volatile string _folder;
        public string Folder { get { return _folder; } }

        public SessionRecorder(string folder)
        {
            _folder = folder;
        }

        /// <summary>
        /// Points the recorder at another history folder. The current session is
        /// finished first, saved in the background against the folder it was recorded into.
        /// Observers hear about it through <see cref="SessionsChanged"/>.
        /// </summary>
        public void SwitchFolder(string folder)
        {
            if (string.IsNullOrEmpty(folder) ||
                string.Equals(folder, _folder, StringComparison.OrdinalIgnoreCase)) return;
            // Finish takes the path captured at Start, so the ending session is written into the
            // old folder.
            Finish(false);                 // saved against the folder it was recorded into
            _folder = folder;
            RaiseSessionsChanged();        // the history window must leave the old folder
        }

        /// <summary>Fires whenever the session folder changes, possibly on a background
        /// thread — subscribers must marshal.</summary>
        public event Action SessionsChanged;

        /// <summary>A session's file is written and pruned. The recorder stays unaware
        /// of who listens.</summary>
        public event Action<SessionData, string> SessionSaved;

        /// <summary>
        /// Live tallies for the dashboard tile, read from any thread. These are plain
        /// doubles published under the same lock as the session fields.
        /// </summary>
        public double CurrentKcal { get { lock (_sync) return _current != null ? _current.Kcal : 0; } }
        public double CurrentKcalPerHour
        {
            get { lock (_sync) return _current != null ? _kcalPerMinSmooth * 60.0 : 0; }
        }
        public bool IsRecording { get { lock (_sync) return _current != null; } }
        public bool IsManual { get { lock (_sync) return _current != null && _manual; } }
        public string CurrentGameName
        {
            get { lock (_sync) return _current != null ? (_current.Game ?? "") : ""; }
        }
        public string CurrentGameKey
        {
            get { lock (_sync) return _current != null ? (_current.Track ?? "") : ""; }
        }
        /// <summary>Path of the session file being recorded.</summary>
        public string CurrentPath { get { lock (_sync) return _currentPath; } }

        /// <summary>Seconds elapsed in the current session.</summary>
        public double CurrentDurationSeconds
        {
            // T holds seconds since start, so the duration is simply the last timestamp.
            get { lock (_sync) return _current != null && _current.T.Count > 0 ? _current.T[_current.T.Count - 1] : 0; }
        }

        // ----- manual session control -----------------------------------------------

        private bool _manualStartRequested;

        /// <summary>
        /// Asks for a session right now: it opens on the next update even with no
        /// supported game about, and runs until <see cref="StopManual"/>.
        /// </summary>
        public void StartManual() { lock (_sync) _manualStartRequested = true; }

        /// <summary>
        /// Ends the current session now, for any reason.
        /// </summary>
        public void StopManual()
        {
            string game;
            lock (_sync)
            {
                _manualStartRequested = false;
                // Track holds the game key, which is the value compared against game.Key in
                // Update.
                game = _current != null ? _current.Track : null;
            }
            // Suppress that game so an ongoing match does not open a fresh automatic
            // session right away — a deliberate stop has to stop.
            if (!string.IsNullOrEmpty(game)) _suppressedKey = game;
            Finish(false);
        }

        /// <summary>Game last ended manually; automatic mode waits for it to go away
        /// before it may open a new session.</summary>
        private string _suppressedKey;

        /// <summary>Called from the update loop. Cheap when no game is running and no
        /// session is active.</summary>
        public void Update(GameInfo game, int heartRate, DateTime utcNow)
        {
            if (!Enabled)
            {
                if (_current != null) Finish(false);
                return;
            }

            string key = game != null ? game.Key : "";
            // Suppression only lasts while the same game keeps being reported; any other key or no
            // game lifts it.
            if (_suppressedKey != null && _suppressedKey != key) _suppressedKey = null;
            if (game != null) _lastGameSeenUtc = utcNow;

            bool manualNow;
            KcalProfile profile;

            lock (_sync)
            {
                manualNow = _manualStartRequested;
                // The request is consumed here, so it opens at most one session.
                _manualStartRequested = false;
            }

            // A game that is running but is not the one this session was opened for
            // ends it — unless the session was started manually away from any game.
            if (_current != null)
            {
                string current = (_currentKey ?? "");
                // A different game ends the session. A manual session with no game keeps running
                // when a game appears, and that game does not take it over.
                if (game != null && key != current && (current.Length > 0 || !_manual))
                {
                    // There is no return after this, so the same update can open a new session for
                    // the new game below.
                    Finish(false);
                }
                else if (!_manual && game == null &&
                         utcNow - _lastGameSeenUtc > GameGoneTimeout)
                {
                    // Left the game. Manual sessions do NOT end here: they run until stopped.
                    Finish(false);
                    return;
                }
                else if (_manual && current.Length > 0 && game == null &&
                         utcNow - _lastGameSeenUtc > GameGoneTimeout)
                {
                    // A session opened FROM a game ends with that game. One opened with
                    // no game about (current empty) outlives it.
                    Finish(false);
                    return;
                }
            }

            // New session. Manual requests a session now; auto reacts to a game being seen.
            if (_current == null)
            {
                // A manual request wins over suppression and AutoSession, and opens even when game
                // is null.
                if (manualNow) Start(game, true, utcNow);
                else if (AutoSession && game != null && key != _suppressedKey) Start(game, false, utcNow);
                else return;
            }

            // Sample at a fixed rate, independent of how often we are called.
            if ((utcNow - _lastSampleUtc).TotalMilliseconds < SampleIntervalMs) return;
            _lastSampleUtc = utcNow;

            // With no game reported, a manual session with no game counts as foreground; a game
            // session whose game vanished counts as background.
            bool foreground = game != null ? game.IsForeground : _currentKey == "";

            profile = Profile ?? new KcalProfile();
            // Rounded to 0.01 s, for example 12.3456 s is stored as 12.35.
            float t = (float)Math.Round((utcNow - _startUtc).TotalSeconds, 2);

            lock (_sync)
            {
                SessionData s = _current;
                // Finish may have run on another thread since the check above.
                if (s == null) return;

                s.T.Add(t);
                // Missing or negative readings are stored as 0, so ValidHeartRateCount can exclude
                // them.
                s.Hr.Add(heartRate > 0 ? heartRate : 0);
                s.Lap.Add(0);
                s.Pos.Add(0f);
                s.X.Add(float.NaN);
                s.Y.Add(float.NaN);
                s.Z.Add(float.NaN);
                s.Speed.Add(0f);
                s.Pit.Add(foreground ? 0 : 1);
                s.Yaw.Add(float.NaN);

                double kcalPerMin = KcalCalculator.PerMinute(profile, heartRate, foreground);

                // Integrate over the real elapsed time (capped, so a long pause
                // cannot inject a burst) rather than adding one sample's worth blindly.
                if (_lastSampleT >= 0f)
                {
                    // The step is clamped to 0..1 s. A 5 s stall adds only 1 s worth, for example
                    // 10 kcal/min × 1 s / 60 ≈ 0.17 kcal.
                    double dtSec = Math.Min(1.0, Math.Max(0f, t - _lastSampleT));
                    s.Kcal += kcalPerMin * dtSec / 60.0;
                }
                // Smoothed rate for the dashboard tile. Alpha 0.05 ≈ 10 s at the 2 Hz
                // sampling rate — slow enough that the number never jitters.
                _kcalPerMinSmooth = _kcalPerMinSmooth <= 0 ? kcalPerMin : _kcalPerMinSmooth + (kcalPerMin - _kcalPerMinSmooth) * 0.05;

                _lastSampleT = t;
            }

            // Periodic autosave so a crash costs at most ~a minute.
            if (utcNow - _lastSaveUtc >= AutosaveInterval)
            {
                _lastSaveUtc = utcNow;
                SaveSnapshotAsync(false);
            }
        }

        // ----- lifecycle ------------------------------------------------------------

        private void Start(GameInfo game, bool manual, DateTime utcNow)
        {
            SessionData s = new SessionData();
            // Local wall-clock time with Kind stripped, so it is serialized without an offset.
            s.StartLocal = DateTime.SpecifyKind(DateTime.Now, DateTimeKind.Unspecified);
            // Track holds the game's key, not its title.
            s.Game = game != null ? game.Name : "";
            s.Track = game != null ? game.Key : "";
            s.Car = InputId ?? "";
            s.SessionType = "pc";
            s.SampleIntervalMs = SampleIntervalMs;
            s.KcalProfile = (Profile ?? new KcalProfile()).Summary;

            lock (_sync)
            {
                _current = s;
                _currentKey = s.Track;
                _manual = manual;
                // Fixed for the whole session, so autosaves and the final save overwrite the same
                // file.
                _currentPath = Path.Combine(Folder, SessionStore.MakeFileName(s));
                _startUtc = utcNow;
                // MinValue forces the first sample on the first update after Start.
                _lastSampleUtc = DateTime.MinValue;      // sample on the first update
                // The first autosave comes one interval after start, not immediately.
                _lastSaveUtc = utcNow;
                _lastGameSeenUtc = utcNow;
                _lastSampleT = -1f;
                _kcalPerMinSmooth = 0;
            }

            PluginLog.Info("Recording session: " + (game != null ? game.Name + " (" + game.Key + ")" : "no game") + (manual ? ", manual" : ""));
            RaiseSessionsChanged();
        }

        /// <summary>Applies a live change of input type to the session being recorded.</summary>
        public void ApplyInput(string inputId)
        {
            // Null falls back to the default input, so Car is never null here.
            InputId = inputId ?? WheelBases.DefaultId;
            lock (_sync)
            {
                if (_current != null)
                {
                    _current.Car = InputId;
                    _current.KcalProfile = (Profile ?? new KcalProfile()).Summary;
                }
            }
        }

        /// <summary>Ends the current session and saves it if it was long and complete enough.</summary>
        public void Finish(bool waitForSave)
        {
            SessionData snapshot;
            string path;
            System.Threading.Tasks.Task autosave;

            lock (_sync)
            {
                if (_current == null) return;
                // The copy is taken under the lock; stats and I/O then run outside it on data no
                // other thread touches.
                snapshot = _current.DeepCopy();
                path = _currentPath;
                autosave = _autosave;
                _current = null;
                _currentKey = null;
                _currentPath = null;
                _manual = false;
            }

            snapshot.ComputeStats();
            bool keep = snapshot.ValidHeartRateCount() >= MinValidHeartRateSamples &&
                        snapshot.DurationSec >= MinDurationSec;

            // Pruning runs in the folder the file lives in, which may differ from Folder after
            // SwitchFolder.
            string folder = Path.GetDirectoryName(path) ?? Folder;
            Action save = delegate
            {
                try
                {
                    // An autosave still writing an older snapshot must not land after this save.
                    if (autosave != null) autosave.Wait();
                    if (keep)
                    {
                        SessionStore.Save(snapshot, path);
                        SessionStore.Prune(folder, MaxStoredSessions);
                        PluginLog.Info("Session saved: " + Path.GetFileName(path) +
                                       " (" + ((int)snapshot.DurationSec) + " s, " + Math.Round(snapshot.Kcal) + " kcal)");
                        // A throwing handler is swallowed — the save must always complete.
                        try { SessionSaved?.Invoke(snapshot, path); }
                        catch (Exception ex) { PluginLog.Warn("Session saved handler: " + ex.Message); }
                    }
                    else
                    {
                        // A session that is too short or has too few samples removes any autosaved
                        // file at its path.
                        SessionStore.Delete(path);
                    }
                    // The folder listing changed.
                    RaiseSessionsChanged();
                }
                catch (Exception ex)
                {
                    PluginLog.Error("Session save failed", ex);
                }
            };

            // With waitForSave set, the save runs on the caller's thread, so the file is written
            // before Finish returns.
            if (waitForSave) save();
            else System.Threading.Tasks.Task.Run(save);
        }

        /// <summary>Returns a copy of the session in progress, for the settings preview.</summary>
        public SessionData GetLiveCopy()
        {
            lock (_sync)
            {
                if (_current == null) return null;
                SessionData copy = _current.DeepCopy();
                copy.ComputeStats();
                return copy;
            }
        }

        // ----- file I/O -------------------------------------------------------------

        /// <summary>Writes an intermediate snapshot while the session is still running.</summary>
        private void SaveSnapshotAsync(bool force)
        {
            SessionData snapshot;
            string path;

            // force skips the in-flight check; this is the only reason the parameter exists.
            if (_saving && !force) return;

            lock (_sync)
            {
                if (_current == null) return;
                snapshot = _current.DeepCopy();
                path = _currentPath;
            }

            snapshot.ComputeStats();
            // Nothing is written until the minimum sample count is reached, so a brief start
            // leaves no file behind.
            if (snapshot.ValidHeartRateCount() < MinValidHeartRateSamples) return;

            _saving = true;
            _autosave = System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    SessionStore.Save(snapshot, path);
                }
                catch (Exception ex)
                {
                    PluginLog.Warn("Autosave failed: " + ex.Message);
                }
                finally
                {
                    // Cleared even when the save throws, otherwise autosave would stop for the
                    // rest of the session.
                    _saving = false;
                }
            });
        }

        /// <summary>
        /// Fires <see cref="SessionsChanged"/> on the current thread.
        /// Subscribers that touch the UI must marshal.
        /// </summary>
        private void RaiseSessionsChanged()
        {
            // Runs on whichever thread raised it, including the Task.Run thread in Finish.
            try { SessionsChanged?.Invoke(); }
            catch (Exception ex) { PluginLog.Warn("History update: " + ex.Message); }
        }

        /// <summary>
        /// Public twin of the private invoke, for callers that change session files
        /// and need the event to go out.
        /// </summary>
        public void NotifySessionsChanged()
        {
            RaiseSessionsChanged();
        }
    }
}
