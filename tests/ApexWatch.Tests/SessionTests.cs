/*
 * Drives SessionRecorder with a simulated clock at 2 Hz and checks when sessions start, stay open
 * and end. A session starts with a foreground game or with StartManual, and it arrives through
 * SessionSaved once it ends. A saved session is then followed into SessionStore and GameLibrary.
 * The store tests cover the file name built from start time and game, the JSON round trip
 * including NaN samples, listing that skips unreadable files, and pruning to the newest files.
 * Each test instance works in its own temp folder, which Dispose removes.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Desktop.Games;
using Xunit;

namespace ApexWatch.Tests
{
    public class SessionTests : IDisposable
    {
        private static readonly DateTime T0 = new DateTime(2024, 5, 15, 10, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Each test instance gets its own folder, so session files from different tests stay
        /// apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "aw-sessions-" + Guid.NewGuid().ToString("N"));

        public SessionTests() { Directory.CreateDirectory(_dir); }

        public void Dispose() { Directory.Delete(_dir, true); }

        /// <summary>Feeds the recorder at 2 Hz from second <paramref name="from"/> up to
        /// <paramref name="to"/>, the heart rate alternating 100 / 140.</summary>
        private static void Run(SessionRecorder rec, GameInfo game, double from, double to)
        {
            // from is included and to is excluded. (int)(s*2) is the sample index, so s = 2.0
            // gives 100 and s = 2.5 gives 140.
            for (double s = from; s < to; s += 0.5)
                rec.Update(game, (int)(s * 2) % 2 == 0 ? 100 : 140, T0.AddSeconds(s));
        }

        [Fact]
        public void Recorder_GameSession_EndsAfterGameGone_SavedAndFoldedIntoGameLibrary()
        {
            var profile = new KcalProfile { InputId = "Fanatec CSL DD" };
            var rec = new SessionRecorder(_dir) { InputId = "Fanatec CSL DD", Profile = profile };
            SessionData saved = null; string path = null;
            var done = new ManualResetEventSlim();
            rec.SessionSaved += (d, p) => { saved = d; path = p; done.Set(); };
            var game = new GameInfo { Key = "acc.exe", Name = "Assetto Corsa Competizione", IsForeground = true };

            Run(rec, null, 0, 2);
            Assert.False(rec.IsRecording);
            Run(rec, game, 2, 40);
            Assert.Equal("acc.exe", rec.CurrentGameKey);
            Run(rec, null, 40, 60);                  // last seen at 39.5 s: 20 s of grace
            Assert.True(rec.IsRecording);
            // This update at 60 s, 20.5 s after the last game sample, closes the session.
            rec.Update(null, 120, T0.AddSeconds(60));
            Assert.False(rec.IsRecording);
            // The event is awaited with a 5 s timeout before its data and path are read.
            Assert.True(done.Wait(5000));

            Assert.Equal(_dir, Path.GetDirectoryName(path));
            Assert.True(File.Exists(path));
            // 57.5 = 59.5 − 2, measured from the first sample with the game to the last update
            // before the one that closed the session.
            Assert.Equal(57.5, saved.DurationSec);
            Assert.Equal("Fanatec CSL DD", saved.Car);
            Assert.True(saved.Kcal > 0);
            // The stored samples integrate to the recorder's own figure (wheel in foreground only).
            Assert.Equal(saved.Kcal, KcalCalculator.SessionKcal(profile, SessionStore.Load(path)), 6);

            var lib = new GameLibrary(Path.Combine(_dir, "games", "games.json"));
            lib.AddSession(saved);
            GameStats st = lib.Stats("acc.exe");
            Assert.Equal("Assetto Corsa Competizione", st.Name);
            Assert.Equal(1, st.Sessions);
            Assert.Equal(100, st.HrMin);
            Assert.Equal(140, st.HrMax);
            // Samples alternate between 100 and 140, so the game's average is 120.
            Assert.Equal(120, st.HrAvg);
            Assert.Equal(57.5, st.TotalSec);
            Assert.Equal(saved.Kcal, st.TotalKcal);
        }

        [Fact]
        public void Recorder_TenSecondSession_LeavesNoFile()
        {
            var rec = new SessionRecorder(_dir);
            Run(rec, new GameInfo { Key = "a.exe", Name = "A", IsForeground = true }, 0, 10);
            Assert.True(rec.IsRecording);
            // About 10 s of samples leaves nothing anywhere in the folder, subfolders included.
            rec.Finish(true);
            Assert.Empty(Directory.GetFiles(_dir, "*", SearchOption.AllDirectories));
        }

        [Fact]
        public void Recorder_ManualSessionWithoutGame_RunsUntilStopManual()
        {
            var rec = new SessionRecorder(_dir);
            SessionData saved = null;
            var done = new ManualResetEventSlim();
            rec.SessionSaved += (d, p) => { saved = d; done.Set(); };

            rec.StartManual();
            Run(rec, null, 0, 45);                   // well past the 20 s a game may be gone
            Assert.True(rec.IsManual);
            rec.StopManual();
            Assert.True(done.Wait(5000));
            Assert.False(rec.IsRecording);
            Assert.Equal("", saved.Track);
            // Samples run from 0 to 44.5 s, so the manual session lasts 44.5 s. With no game, its
            // Track is empty.
            Assert.Equal(44.5, saved.DurationSec);
        }

        private static SessionData Sample(DateTime start, string game)
        {
            var s = new SessionData { StartLocal = start, Game = game, Track = "g.exe", Car = "controller", SessionType = "pc", Kcal = 1.5 };
            for (int i = 0; i < 3; i++)
            {
                // Heart rates of 0, 120 and 130 over 1 s. X is NaN to check that NaN survives the
                // JSON round trip.
                s.T.Add(i * 0.5f); s.Hr.Add(i == 0 ? 0 : 110 + 10 * i); s.Pit.Add(0);
                s.X.Add(float.NaN);
            }
            s.ComputeStats();
            return s;
        }

        [Fact]
        public void Store_RoundTrip_ListSkipsUnreadable_PruneKeepsNewest()
        {
            string folder = Path.Combine(_dir, "sub");   // Save creates it
            var paths = new[] { 3, 1, 2 }.Select(day =>
            {
                SessionData s = Sample(new DateTime(2024, 5, day, 20, 0, 0), "Le Mans: Ultimate");
                string p = Path.Combine(folder, SessionStore.MakeFileName(s));
                SessionStore.Save(s, p);
                return p;
            }).ToList();
            // The start time comes first in sortable form, and the colon and the space of the game
            // name each become an underscore.
            Assert.Equal("2024-05-03_20-00-00_Le_Mans__Ultimate.json", Path.GetFileName(paths[0]));

            SessionData back = SessionStore.Load(paths[0]);
            Assert.Equal(new[] { 0f, 0.5f, 1f }, back.T);
            Assert.Equal(new[] { 0, 120, 130 }, back.Hr);
            Assert.True(float.IsNaN(back.X[2]));
            Assert.Equal(new DateTime(2024, 5, 3, 20, 0, 0), back.StartLocal);

            string broken = Path.Combine(folder, "broken.json");
            File.WriteAllText(broken, "{ not json");
            var list = SessionStore.List(folder);
            Assert.Equal(3, list.Count);
            SessionInfo info = list.Single(i => i.FilePath == paths[0]);
            // 1.0 is the last T value and 125 is the mean of 120 and 130, so the zero reading is
            // left out of the average.
            Assert.Equal(1.0, info.DurationSec);
            Assert.Equal(125, info.AvgHr);
            Assert.Equal(1.5, info.Kcal);

            SessionStore.Delete(broken);
            SessionStore.Delete(broken);              // already gone: fine
            // Keeps the two newest files, days 3 and 2, and deletes day 1. The expected array is
            // in ordinal file name order.
            SessionStore.Prune(folder, 2);
            Assert.Equal(new[] { paths[2], paths[0] }, Directory.GetFiles(folder).OrderBy(p => p, StringComparer.Ordinal));
        }
    }
}
