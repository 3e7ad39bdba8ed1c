using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>One Wi-Fi message, read by <see cref="WvProtocol.Parse"/>. Only the fields of its type are set.</summary>
    public sealed class WvMessage
    {
        public string Type { get; set; } = "";
        /// <summary>hello: the watch id, the same eight hex digits it advertises over Bluetooth.</summary>
        public string Id { get; set; } = "";
        /// <summary>hello: the watch name; receiver: the PC name.</summary>
        public string Name { get; set; } = "";
        /// <summary>hr: beats per minute (0 = no contact).</summary>
        public int Bpm { get; set; }
        /// <summary>battery: 0-100.</summary>
        public int Level { get; set; }
        /// <summary>receiver: the TCP port to connect to.</summary>
        public int Port { get; set; }
        /// <summary>receiver: the app version.</summary>
        public string Version { get; set; } = "";
        /// <summary>welcome: whether the receiver holds an active licence.</summary>
        public bool Licensed { get; set; }
    }

    /// <summary>
    /// The watch protocol, shared by the Wi-Fi and Bluetooth links (and linked into the WatchSim
    /// stand-in, so it depends on Newtonsoft.Json only).
    /// Wi-Fi: one JSON object per UDP datagram, one per '\n'-terminated UTF-8 line on TCP.
    /// Bluetooth: the standard heart-rate measurement and the Apex manufacturer data.
    /// </summary>
    public static class WvProtocol
    {
        public const string Discover = "discover";
        public const string Receiver = "receiver";
        public const string Hello = "hello";
        public const string HeartRate = "hr";
        public const string Battery = "battery";
        public const string Bye = "bye";
        public const string Welcome = "welcome";

        /// <summary>Company id of the Apex manufacturer data; the next 4 bytes (little-endian) are the watch id.</summary>
        public const ushort ApexCompanyId = 0xFFFF;

        public static string DiscoverMessage() => Line(new JObject { ["type"] = Discover });

        public static string ReceiverMessage(string name, int port, string version) =>
            Line(new JObject { ["type"] = Receiver, ["name"] = name, ["port"] = port, ["version"] = version });

        public static string HelloMessage(string id, string name) =>
            Line(new JObject { ["type"] = Hello, ["id"] = id, ["name"] = name });

        public static string HeartRateMessage(int bpm) => Line(new JObject { ["type"] = HeartRate, ["bpm"] = bpm });

        public static string BatteryMessage(int level) => Line(new JObject { ["type"] = Battery, ["level"] = level });

        public static string ByeMessage() => Line(new JObject { ["type"] = Bye });

        public static string WelcomeMessage(bool licensed) =>
            Line(new JObject { ["type"] = Welcome, ["licensed"] = licensed });

        // Single-line JSON; the TCP side adds the '\n'.
        private static string Line(JObject o) => o.ToString(Formatting.None);

        /// <summary>The message in <paramref name="text"/>, or null when it is not one of the protocol's
        /// messages with the fields its type needs.</summary>
        public static WvMessage Parse(string text)
        {
            JObject o;
            try { o = JObject.Parse(text ?? ""); }
            catch (JsonException) { return null; }
            var m = new WvMessage { Type = Str(o, "type") };
            switch (m.Type)
            {
                case Discover:
                case Bye:
                    return m;
                case Receiver:
                    int port;
                    if (!Int(o, "port", 1, 65535, out port)) return null;
                    m.Port = port;
                    m.Name = Str(o, "name");
                    m.Version = Str(o, "version");
                    return m;
                case Hello:
                    m.Id = Str(o, "id");
                    m.Name = Str(o, "name");
                    return m.Id.Length > 0 ? m : null;
                case HeartRate:
                    int bpm;
                    if (!Int(o, "bpm", 0, 255, out bpm)) return null;
                    m.Bpm = bpm;
                    return m;
                case Battery:
                    int level;
                    if (!Int(o, "level", 0, 100, out level)) return null;
                    m.Level = level;
                    return m;
                case Welcome:
                    var t = o["licensed"];
                    if (t == null || t.Type != JTokenType.Boolean) return null;
                    m.Licensed = (bool)t;
                    return m;
                default:
                    return null;
            }
        }

        private static string Str(JObject o, string key)
        {
            var t = o[key];
            return t != null && t.Type == JTokenType.String ? (string)t : "";
        }

        private static bool Int(JObject o, string key, int min, int max, out int value)
        {
            // A JSON integer reads as a long; anything else (text, fraction, huge number) is refused.
            var t = o[key] as JValue;
            value = 0;
            if (t == null || !(t.Value is long) || (long)t.Value < min || (long)t.Value > max) return false;
            value = (int)(long)t.Value;
            return true;
        }

        /// <summary>A Bluetooth address as AA:BB:CC:DD:EE:FF.</summary>
        public static string FormatBleAddress(ulong address)
        {
            var parts = new string[6];
            for (int i = 0; i < 6; i++)
                parts[i] = ((address >> (40 - 8 * i)) & 0xFF).ToString("X2");
            return string.Join(":", parts);
        }

        /// <summary>
        /// Reads a Heart Rate Measurement (0x2A37) per the Bluetooth SIG format: flags bit 0 clear =
        /// uint8 bpm in byte 1, set = uint16 little-endian in bytes 1-2. False when too short.
        /// </summary>
        public static bool TryParseHeartRate(byte[] value, out int bpm)
        {
            bpm = 0;
            if (value == null || value.Length < 2) return false;
            if ((value[0] & 0x01) == 0)
            {
                bpm = value[1];
                return true;
            }
            if (value.Length < 3) return false;
            bpm = value[1] | (value[2] << 8);
            return true;
        }

        /// <summary>
        /// The watch id carried by one manufacturer-data entry (company id and the bytes after it),
        /// or 0 when it is not Apex data.
        /// </summary>
        public static uint WatchIdFromManufacturerData(ushort companyId, byte[] data)
        {
            if (companyId != ApexCompanyId || data == null || data.Length < 4) return 0;
            return (uint)(data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24));
        }
    }
}
