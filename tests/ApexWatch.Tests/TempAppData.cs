using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace ApexWatch.Tests
{
    /// <summary>
    /// PluginLog writes into AppDataFolder.Root; on Linux that follows XDG_DATA_HOME, so every
    /// test of this assembly logs into a temp folder instead of the real one.
    /// </summary>
    internal static class TempAppData
    {
        [ModuleInitializer]
        internal static void Init()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aw-appdata-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
            };
        }
    }
}
