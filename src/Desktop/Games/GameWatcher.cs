using System;
using System.Collections.Generic;

namespace FenvaRia.ApexWatch.Desktop.Games
{
    public sealed class GameWatcher : IDisposable
    {
        public Func<List<string>> CustomGames { get; set; }
        public Func<List<string>> IgnoredGames { get; set; }
        public event Action<GameInfo> GameChanged;
        public GameInfo Current => throw new NotImplementedException();
        public static string DisplayName(string path) { throw new NotImplementedException(); }
        public void Start() { throw new NotImplementedException(); }
        public void RefreshForeground() { throw new NotImplementedException(); }
        public void PollNow() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
