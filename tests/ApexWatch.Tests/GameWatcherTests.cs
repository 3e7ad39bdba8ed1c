using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using FenvaRia.ApexWatch.Desktop.Games;
using Xunit;

namespace ApexWatch.Tests
{
    public class GameWatcherTests
    {
        [Fact]
        public void CustomGame_IsReported_UntilIgnoredOrClosed()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aw-games-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string exe = Path.Combine(dir, "RaceGame.exe");
            File.Copy("/bin/sleep", exe);
            var custom = new List<string> { exe };
            var ignored = new List<string>();
            var events = new List<GameInfo>();
            var watcher = new GameWatcher { CustomGames = () => custom, IgnoredGames = () => ignored };
            watcher.GameChanged += g => events.Add(g);
            var process = Process.Start(exe, "60");
            try
            {
                watcher.PollNow();
                var game = Assert.Single(events);
                Assert.Equal("racegame.exe", game.Key);
                Assert.Equal("RaceGame", game.Name);   // no product name: the file name
                Assert.Equal(process.Id, game.ProcessId);
                watcher.RefreshForeground();            // no user32 here: stays in the background
                Assert.False(watcher.Current.IsForeground);
                Assert.NotSame(watcher.Current, watcher.Current);

                watcher.PollNow();                      // same game: no new event
                Assert.Single(events);

                ignored.Add("racegame.exe");
                watcher.PollNow();
                Assert.Null(events[1]);
                Assert.Null(watcher.Current);

                ignored.Clear();
                watcher.PollNow();
                Assert.Equal("racegame.exe", events[2].Key);

                process.Kill();
                process.WaitForExit();
                watcher.PollNow();
                Assert.Equal(4, events.Count);
                Assert.Null(events[3]);
            }
            finally
            {
                if (!process.HasExited) process.Kill();
                process.Dispose();
                watcher.Dispose();
                Directory.Delete(dir, true);
            }
        }
    }
}
