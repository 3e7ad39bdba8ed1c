using System;
using System.Collections.Generic;

namespace FenvaRia.ApexWatch.Core
{
    public sealed class SessionInfo
    {
        public string FilePath { get; set; } = "";
        public DateTime StartLocal { get; set; }
        public string Game { get; set; } = "";
        public string Track { get; set; } = "";
        public string Car { get; set; } = "";
        public string SessionType { get; set; } = "";
        public double DurationSec { get; set; }
        public double AvgHr { get; set; }
        public double Kcal { get; set; }
    }

    public static class SessionStore
    {
        public static string MakeFileName(SessionData data) { throw new NotImplementedException(); }
        public static void Save(SessionData data, string path) { throw new NotImplementedException(); }
        public static SessionData Load(string path) { throw new NotImplementedException(); }
        public static void Delete(string path) { throw new NotImplementedException(); }
        public static void Prune(string folder, int max) { throw new NotImplementedException(); }
        public static List<SessionInfo> List(string folder) { throw new NotImplementedException(); }
    }
}
