using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenvaRia.ApexWatch.Core;
using Newtonsoft.Json;

namespace FenvaRia.ApexWatch
{
    /// <summary>
    /// User settings.
    ///
    /// Per-runner data lives in <see cref="Profiles"/>: the active profile's copy is what the
    /// rest of the app reads, and several profiles can be kept side by side. The rest is
    /// app-wide chrome (language, theme, ports, close behaviour).
    /// </summary>
    public class ApexWatchSettings
    {
        public string Language { get; set; } = "auto";          // "auto" follows the Windows language

        /// <summary>Stamp written by the installer when it follows a Windows language change.</summary>
        public long InstallerLanguageStamp { get; set; }

        // --- User profiles ------------------------------------------------------------
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<UserProfile> Profiles { get; set; }
        public string ActiveProfileId { get; set; } = "default";
        public bool AutoSwitchProfile { get; set; } = true;
        [JsonIgnore]
        public UserProfile ActiveProfile   // the only profile the rest of the app ever reads
        {
            get
            {
                if (Profiles == null || Profiles.Count == 0) return null;
                // An unknown ActiveProfileId falls back to the first profile instead of null. Null
                // comes only when the list is missing or empty, which NormalizeProfiles prevents.
                return Profiles.FirstOrDefault(p => p.Id == ActiveProfileId) ?? Profiles[0];
            }
        }

        // Transport — one-time setup, identical for everyone sharing the app.
        public int TcpPort { get; set; } = 47811;
        public int DiscoveryPort { get; set; } = 47810;
        public VitalsConnectionMode Mode { get; set; }
        public string BleDeviceName { get; set; } = "";
        public uint BleWatchId { get; set; }
        public ulong BleAddress { get; set; }

        // Per-runner — these move with the profile.
        public int MaxHeartRate { get; set; } = 190;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<HeartRateZoneSetting> Zones { get; set; }
        public bool HeartRateAlertEnabled { get; set; } = true;
        public int HeartRateAlertThreshold { get; set; } = 170;
        public bool RecordSessions { get; set; } = true;
        public int MaxStoredSessions { get; set; } = 300;

        // Track map (Chart tab).
        public bool TrackMapMirror { get; set; }
        public int TrackMapRotation { get; set; }                      // 0..3, clockwise quarter-turns

        public bool OverlayEnabled { get; set; } = true;
        public bool OverlayOnlyInGame { get; set; }   // hide the BPM in the stream overlay when no game is running
        public bool OverlayShowCalories { get; set; }   // also draw kcal/min + running total in the overlay
        public bool OverlaySeparate { get; set; }       // kcal in its own independently movable/styled overlay
        public bool OverlayVertical { get; set; }       // heart rate and kcal stacked one above the other inside a single overlay
        public int OverlayFont { get; set; }   // overlay font preset (0..20) — applies to both BPM and kcal overlays
        public bool OverlayLocked { get; set; } = true;             // click-through once positioned
        public bool OverlayPulseAnimation { get; set; } = true;      // legacy flag — migrated into OverlayAnimation
        public bool OverlayShowZoneName { get; set; } = true;
        public double OverlayLeft { get; set; } = 40;               // virtual-screen pixels
        public double OverlayTop { get; set; } = 40;
        public double OverlayScale { get; set; } = 1.0;
        public double OverlayBackgroundOpacity { get; set; } = 0.55;
        public string OverlayBorderColor { get; set; } = "#FFCA28";   // amber
        public double OverlayBorderOpacity { get; set; } = 1.0;
        public double OverlayBorderThickness { get; set; } = 2.0;
        public bool OverlayShowHeart { get; set; } = true;          // heart icon next to the BPM
        public int OverlayAnimation { get; set; } = -1;             // replaces the bool — migrated from OverlayPulseAnimation if -1 predates it
        public double OverlayValueSize { get; set; } = 34;          // BPM / kcal number pixel size
        public double OverlayLabelSize { get; set; } = 15;          // "bpm" / zone / kcal labels size
        public double OverlayKcalLeft { get; set; } = 40;           // kcal counter position (virtual-screen pixels)
        public double OverlayKcalTop { get; set; } = 140;
        public int OverlayFlameAnimation { get; set; } = 1;         // replaces the bool
        public string OverlayHeartColor { get; set; } = "";         // optional per-component color ("" = default)
        public string OverlayFlameColor { get; set; } = "#FF7043";
        public string OverlayValueColor { get; set; } = "#FFFFFF";
        public string OverlayLabelColor { get; set; } = "";         // optional ("" = default)

        // Stream logo overlay.
        public bool StreamLogoEnabled { get; set; }
        public double StreamLogoLeft { get; set; } = 40;
        public double StreamLogoTop { get; set; } = 240;
        public double StreamLogoScale { get; set; } = 1.0;
        public double StreamLogoBackgroundOpacity { get; set; } = 0.85;

        // Calories — body data and the wheel base used by the estimate.
        public string KcalSex { get; set; } = "M";
        public int KcalAge { get; set; } = 35;
        public double KcalWeightKg { get; set; } = 75;
        public int KcalHeightCm { get; set; } = 175;
        public string KcalWheelBase { get; set; } = "controller";
        public double KcalCustomNm { get; set; } = 10;             // torque of the "Custom" base, N·m
        public int Theme { get; set; } = -1;        // legacy theme index, -1 = none
        public int KcalDailyGoal { get; set; } = 500;
        public bool AutoSession { get; set; } = true;
        public int KcalChartPeriod { get; set; }                 // kcal chart period selector (0..3)
        public bool KcalDynamicRig { get; set; }                 // chart-driven rig button, off by default
        public bool RunAtStartup { get; set; }
        public int CloseAction { get; set; }          // what the window's X does: 0 = ask, 1 = tray, 2 = exit — app-wide chrome
        public List<string> CustomGames { get; set; } = new List<string>();
        public List<string> IgnoredGames { get; set; } = new List<string>();

        // Last main-window geometry. NaN left/top means "no saved position yet".
        public double WindowLeft { get; set; } = double.NaN;
        public double WindowTop { get; set; } = double.NaN;
        public double WindowWidth { get; set; } = 1180;
        public double WindowHeight { get; set; } = 780;

        /// <summary>The profile with this id, or null.</summary>
        public UserProfile FindProfile(string id) => Profiles?.FirstOrDefault(p => p.Id == id);

        /// <summary>Snapshot the running configuration into the active profile.</summary>
        public void CaptureActiveProfile() => ActiveProfile?.CaptureFrom(this);

        private void NormalizeProfiles()
        {
            // Profiles has no initializer and ObjectCreationHandling.Replace swaps in whatever the
            // JSON holds, so it can be null or contain null entries after loading.
            if (Profiles == null) Profiles = new List<UserProfile>();
            Profiles.RemoveAll(p => p == null);
            if (Profiles.Count == 0)
            {
                // No profile at all: seed one out of the current settings.
                var seed = new UserProfile { Id = "default", Name = Loc.F("profile_default_name_fmt", 1) };
                // The seed takes its per-runner values from the current top-level settings, so an
                // old flat settings file keeps its values as the first profile.
                seed.CaptureFrom(this);
                Profiles.Add(seed);
                ActiveProfileId = seed.Id;
            }

            // Ids unique and well-formed; names present and bounded; every linked watch usable.
            var seen = new HashSet<string>();
            int i = 1;
            foreach (var p in Profiles)
            {
                // A blank or repeated id gets a fresh GUID, and the first profile keeps a given
                // id. The new id is added to the set too, so the profiles after it compare against
                // it.
                if (string.IsNullOrWhiteSpace(p.Id) || !seen.Add(p.Id)) { p.Id = Guid.NewGuid().ToString("N"); seen.Add(p.Id); }
                // The fallback number is the position in the list, counted from 1, not a count of
                // unnamed profiles.
                if (string.IsNullOrWhiteSpace(p.Name)) p.Name = Loc.F("profile_default_name_fmt", i);
                p.Name = p.Name.Trim();
                // A name is trimmed first and then cut to 40 characters, so surrounding spaces do
                // not use up the limit.
                if (p.Name.Length > 40) p.Name = p.Name.Substring(0, 40);
                if (p.Watches == null) p.Watches = new List<LinkedWatch>();
                // A watch without a Key is dropped, so every remaining linked watch has a
                // non-empty key.
                p.Watches.RemoveAll(w => w == null || string.IsNullOrEmpty(w.Key));
                i++;
            }
            // Checked after the ids may have been rewritten, so an active id that pointed at a
            // duplicate falls back to the first profile. There is always at least one profile at
            // this point.
            if (FindProfile(ActiveProfileId) == null) ActiveProfileId = Profiles[0].Id;
        }

        /// <summary>Validates optional HTML colors, normalizing accepted values to the canonical
        /// #RRGGBB form and clearing anything malformed. Empty means "no override".</summary>
        private static string NormalizeOptionalColor(string text) =>
            string.IsNullOrWhiteSpace(text) ? ""
            : HeartRateZones.TryParseColor(text, out var c) ? HeartRateZones.ToHex(c)
            : "";

        public void Normalize()
        {
            // The Windows language is looked up again on each start, because "auto" is stored
            // rather than a resolved language.
            if (!Loc.IsValidSetting(Language)) Language = "auto";
            // Any value other than "F", including null or lower case, becomes "M".
            if (KcalSex != "F") KcalSex = "M";

            if (KcalAge < 10 || KcalAge > 100) KcalAge = 35;
            // NaN fails every comparison, so it has to be tested by itself or it would pass the
            // range check. The same reason applies to the other double checks below.
            if (double.IsNaN(KcalWeightKg) || KcalWeightKg < 30 || KcalWeightKg > 250) KcalWeightKg = 75;
            if (KcalHeightCm < 120 || KcalHeightCm > 230) KcalHeightCm = 175;
            if (string.IsNullOrWhiteSpace(KcalWheelBase) || WheelBases.Find(KcalWheelBase) == null)
                KcalWheelBase = "controller";
            if (double.IsNaN(KcalCustomNm) || KcalCustomNm < 1 || KcalCustomNm > 60) KcalCustomNm = 10;
            if (KcalChartPeriod < 0 || KcalChartPeriod > 3) KcalChartPeriod = 0;

            if (TcpPort < 1024 || TcpPort > 65535) TcpPort = 47811;
            if (DiscoveryPort < 1024 || DiscoveryPort > 65535) DiscoveryPort = 47810;
            // Runs after both range checks, so a clash is settled between two valid ports. Only
            // DiscoveryPort moves, to whichever default TcpPort is not using, so the two never end
            // up equal.
            if (DiscoveryPort == TcpPort) DiscoveryPort = TcpPort == 47810 ? 47811 : 47810;

            if (MaxHeartRate < 100 || MaxHeartRate > 230) MaxHeartRate = 190;
            // MaxHeartRate is fixed on the line above so the zones are normalized against a valid
            // maximum.
            Zones = HeartRateZones.Normalize(Zones, MaxHeartRate);
            if (HeartRateAlertThreshold < 60 || HeartRateAlertThreshold > 240) HeartRateAlertThreshold = 170;
            if (MaxStoredSessions < 10 || MaxStoredSessions > 5000) MaxStoredSessions = 300;

            // Double modulo keeps a negative count in range, because C# % keeps the sign of the
            // dividend: -1 % 4 = -1, +4 = 3, % 4 = 3, so -1 becomes three clockwise quarter-turns.
            TrackMapRotation = ((TrackMapRotation % 4) + 4) % 4;

            // A NaN scale or opacity passes these two checks unchanged, because NaN fails every
            // comparison.
            if (OverlayScale < 0.5 || OverlayScale > 3.0) OverlayScale = 1.0;
            if (OverlayBackgroundOpacity < 0 || OverlayBackgroundOpacity > 1) OverlayBackgroundOpacity = 0.55;
            OverlayBorderColor = HeartRateZones.TryParseColor(OverlayBorderColor, out var borderColor)
                ? HeartRateZones.ToHex(borderColor)
                : "#FFCA28";
            if (double.IsNaN(OverlayBorderOpacity) || OverlayBorderOpacity < 0 || OverlayBorderOpacity > 1)
                OverlayBorderOpacity = 1.0;
            if (double.IsNaN(OverlayBorderThickness) || OverlayBorderThickness < 0 || OverlayBorderThickness > 10)
                OverlayBorderThickness = 2.0;
            // Positions have no range limit and may be negative on a multi-monitor virtual screen.
            // Only values that are not numbers at all are reset.
            if (double.IsNaN(OverlayLeft) || double.IsInfinity(OverlayLeft)) OverlayLeft = 40;
            if (double.IsNaN(OverlayTop) || double.IsInfinity(OverlayTop)) OverlayTop = 40;
            if (double.IsNaN(OverlayKcalLeft) || double.IsInfinity(OverlayKcalLeft)) OverlayKcalLeft = 40;
            if (double.IsNaN(OverlayKcalTop) || double.IsInfinity(OverlayKcalTop)) OverlayKcalTop = 140;
            // Any out-of-range value, including the -1 default, is taken as "never set" and is
            // derived from the legacy OverlayPulseAnimation flag: true gives 1, false gives 0. A
            // valid saved value is never overwritten by the bool.
            if (OverlayAnimation < 0 || OverlayAnimation > 5)
                OverlayAnimation = OverlayPulseAnimation ? 1 : 0;
            if (OverlayFont < 0 || OverlayFont > 20) OverlayFont = 0;
            if (double.IsNaN(OverlayValueSize) || OverlayValueSize < 12 || OverlayValueSize > 120) OverlayValueSize = 34;
            if (double.IsNaN(OverlayLabelSize) || OverlayLabelSize < 8 || OverlayLabelSize > 60) OverlayLabelSize = 15;
            if (OverlayFlameAnimation < 0 || OverlayFlameAnimation > 5)
                OverlayFlameAnimation = 1;
            if (double.IsNaN(StreamLogoLeft) || double.IsInfinity(StreamLogoLeft)) StreamLogoLeft = 40;
            if (double.IsNaN(StreamLogoTop) || double.IsInfinity(StreamLogoTop)) StreamLogoTop = 240;
            if (double.IsNaN(StreamLogoScale) || StreamLogoScale < 0.3 || StreamLogoScale > 3.0) StreamLogoScale = 1.0;
            if (double.IsNaN(StreamLogoBackgroundOpacity) || StreamLogoBackgroundOpacity < 0 || StreamLogoBackgroundOpacity > 1)
                StreamLogoBackgroundOpacity = 0.85;
            OverlayHeartColor = NormalizeOptionalColor(OverlayHeartColor);
            OverlayLabelColor = NormalizeOptionalColor(OverlayLabelColor);
            // Required colors fall back to their own defaults. The optional ones above fall back
            // to "" instead.
            OverlayFlameColor = HeartRateZones.TryParseColor(OverlayFlameColor, out var flameColor) ? HeartRateZones.ToHex(flameColor) : "#FF7043";
            OverlayValueColor = HeartRateZones.TryParseColor(OverlayValueColor, out var valueColor) ? HeartRateZones.ToHex(valueColor) : "#FFFFFF";
            // JSON can set a string to null explicitly, which bypasses the property initializer.
            BleDeviceName ??= "";
            if (Theme < -1 || Theme > 2) Theme = -1;
            if (CloseAction < 0 || CloseAction > 2) CloseAction = 0;

            if (KcalDailyGoal < 50 || KcalDailyGoal > 5000) KcalDailyGoal = 500;

            CustomGames ??= new List<string>();
            // Blank entries are dropped and case-insensitive duplicates removed, with the first
            // spelling kept and otherwise left as entered.
            CustomGames = CustomGames.Where(p => !string.IsNullOrWhiteSpace(p))
                                     .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            IgnoredGames ??= new List<string>();
            // Unlike CustomGames, entries are trimmed and lower-cased before the de-duplication,
            // so this list is stored in canonical form.
            IgnoredGames = IgnoredGames.Where(p => !string.IsNullOrWhiteSpace(p))
                                       .Select(p => p.Trim().ToLowerInvariant()).Distinct().ToList();

            // NaN left and top are not checked here, because NaN is their "no saved position"
            // marker.
            if (double.IsNaN(WindowWidth) || WindowWidth < 900 || WindowWidth > 4000) WindowWidth = 1180;
            if (double.IsNaN(WindowHeight) || WindowHeight < 600 || WindowHeight > 3000) WindowHeight = 780;

            // Runs last, so a profile seeded here captures the values already repaired above
            // rather than raw loaded ones.
            NormalizeProfiles();
        }
    }
}
