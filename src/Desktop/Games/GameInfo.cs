namespace FenvaRia.ApexWatch.Desktop.Games
{
    /// <summary>A detected running game. Key is the stable identity shared with Favorites/Stats.</summary>
    public sealed class GameInfo
    {
        /// <summary>Stable identity of the game.</summary>
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public string ExePath { get; set; } = "";
        public int ProcessId { get; set; }
        public bool IsForeground { get; set; }

        /// <summary>
        /// This is a shallow copy; every field is a value type or an immutable string, so the clone
        /// is independent of the original.
        /// </summary>
        public GameInfo Clone()
        {
            return (GameInfo)MemberwiseClone();
        }
    }
}
