using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FenvaRia.ApexWatch.Core;
using Newtonsoft.Json;

namespace FenvaRia.ApexWatch
{
    /// <summary>A watch linked to a profile: its device key and the name it reported.</summary>
    public sealed class LinkedWatch
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
    }

    /// <summary>
    /// One runner: the per-runner values of <see cref="ApexWatchSettings"/>, the watches that
    /// pick this profile and the folder that holds its sessions and calorie history.
    /// </summary>
    public sealed class UserProfile
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<LinkedWatch> Watches { get; set; } = new List<LinkedWatch>();

        // Per-runner values, the same defaults as the settings.
        public int MaxHeartRate { get; set; } = 190;
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<HeartRateZoneSetting> Zones { get; set; }
        public bool HeartRateAlertEnabled { get; set; } = true;
        public int HeartRateAlertThreshold { get; set; } = 170;
        public bool RecordSessions { get; set; } = true;
        public int MaxStoredSessions { get; set; } = 300;
        public string KcalSex { get; set; } = "M";
        public int KcalAge { get; set; } = 35;
        public double KcalWeightKg { get; set; } = 75;
        public int KcalHeightCm { get; set; } = 175;
        public string KcalWheelBase { get; set; } = "controller";
        public double KcalCustomNm { get; set; } = 10;
        public bool KcalDynamicRig { get; set; }
        public int KcalDailyGoal { get; set; } = 500;

        /// <summary>The "default" profile keeps the root folder used before profiles existed.</summary>
        [JsonIgnore]
        public string DataFolder => Id == "default"
            ? AppDataFolder.Root
            : Path.Combine(AppDataFolder.Root, "Profiles", Id);
        [JsonIgnore]
        public string SessionsFolder => Path.Combine(DataFolder, "Sessions");
        [JsonIgnore]
        public string KcalHistoryPath => Path.Combine(DataFolder, "kcal_history.json");

        public bool HasWatch(string key) =>
            !string.IsNullOrEmpty(key) && Watches != null && Watches.Any(w => w.Key == key);

        /// <summary>A new profile with default values; its null zones are filled by Normalize.</summary>
        public static UserProfile CreateNew(string name) =>
            new UserProfile { Id = Guid.NewGuid().ToString("N"), Name = name ?? "" };

        /// <summary>Stores the running per-runner values into this profile.</summary>
        public void CaptureFrom(ApexWatchSettings s)
        {
            MaxHeartRate = s.MaxHeartRate;
            Zones = CloneZones(s.Zones);
            HeartRateAlertEnabled = s.HeartRateAlertEnabled;
            HeartRateAlertThreshold = s.HeartRateAlertThreshold;
            RecordSessions = s.RecordSessions;
            MaxStoredSessions = s.MaxStoredSessions;
            KcalSex = s.KcalSex;
            KcalAge = s.KcalAge;
            KcalWeightKg = s.KcalWeightKg;
            KcalHeightCm = s.KcalHeightCm;
            KcalWheelBase = s.KcalWheelBase;
            KcalCustomNm = s.KcalCustomNm;
            KcalDynamicRig = s.KcalDynamicRig;
            KcalDailyGoal = s.KcalDailyGoal;
        }

        /// <summary>Makes this profile's values the running settings.</summary>
        public void ApplyTo(ApexWatchSettings s)
        {
            s.MaxHeartRate = MaxHeartRate;
            s.Zones = CloneZones(Zones);
            s.HeartRateAlertEnabled = HeartRateAlertEnabled;
            s.HeartRateAlertThreshold = HeartRateAlertThreshold;
            s.RecordSessions = RecordSessions;
            s.MaxStoredSessions = MaxStoredSessions;
            s.KcalSex = KcalSex;
            s.KcalAge = KcalAge;
            s.KcalWeightKg = KcalWeightKg;
            s.KcalHeightCm = KcalHeightCm;
            s.KcalWheelBase = KcalWheelBase;
            s.KcalCustomNm = KcalCustomNm;
            s.KcalDynamicRig = KcalDynamicRig;
            s.KcalDailyGoal = KcalDailyGoal;
        }

        private static List<HeartRateZoneSetting> CloneZones(List<HeartRateZoneSetting> zones) =>
            zones?.Select(z => z?.Clone()).ToList();
    }
}
