/*
 * Tests UserProfile as the carrier of per-person values inside ApexWatchSettings. CaptureFrom
 * copies a settings object's runner values and zones into a profile, and ApplyTo writes them into
 * another settings object without touching app-wide values. Profile folders are derived from the
 * Id. A settings object holding profiles and linked watches survives a Json.NET round trip without
 * its computed path properties.
 */
using System.Collections.Generic;
using System.IO;
using FenvaRia.ApexWatch;
using FenvaRia.ApexWatch.Core;
using Newtonsoft.Json;
using Xunit;

namespace ApexWatch.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// Property names read by reflection in the capture test. Each must hold a non-default
        /// value in the source settings for the check to prove a copy.
        /// </summary>
        private static readonly string[] RunnerValues =
        {
            "MaxHeartRate", "HeartRateAlertEnabled", "HeartRateAlertThreshold", "RecordSessions",
            "MaxStoredSessions", "KcalSex", "KcalAge", "KcalWeightKg", "KcalHeightCm", "KcalWheelBase",
            "KcalCustomNm", "KcalDynamicRig", "KcalDailyGoal",
        };

        [Fact]
        public void CaptureThenApply_CarriesRunnerValues_ClonesZones_LeavesTheRest()
        {
            var from = new ApexWatchSettings
            {
                MaxHeartRate = 180, HeartRateAlertEnabled = false, HeartRateAlertThreshold = 160,
                RecordSessions = false, MaxStoredSessions = 50, KcalSex = "F", KcalAge = 41,
                KcalWeightKg = 62.5, KcalHeightCm = 168, KcalWheelBase = "dd", KcalCustomNm = 15,
                KcalDynamicRig = true, KcalDailyGoal = 800,
                Zones = new List<HeartRateZoneSetting> { new HeartRateZoneSetting { Name = "Easy", MinBpm = 95 } },
                AutoSession = false, Language = "it", TcpPort = 50000,
            };
            var profile = new UserProfile();
            profile.CaptureFrom(from);
            var to = new ApexWatchSettings();
            profile.ApplyTo(to);

            foreach (var name in RunnerValues)
            {
                var p = typeof(ApexWatchSettings).GetProperty(name);
                // A fresh ApexWatchSettings supplies the default, so a value that merely stayed at
                // its default fails here instead of passing the equality below.
                Assert.NotEqual(p.GetValue(new ApexWatchSettings()), p.GetValue(to));   // not a default
                Assert.Equal(p.GetValue(from), p.GetValue(to));
            }
            // Changing the applied zone and growing the source list both leave the profile's
            // single zone at 95 BPM. This shows that capture copies the list and apply copies the
            // zone objects rather than sharing them.
            to.Zones[0].MinBpm = 120;
            from.Zones.Add(new HeartRateZoneSetting());
            Assert.Equal(95, Assert.Single(profile.Zones).MinBpm);
            // AutoSession, Language and TcpPort keep the fresh object's values, not the source's
            // false, "it" and 50000.
            Assert.True(to.AutoSession);
            Assert.Equal("auto", to.Language);
            Assert.Equal(47811, to.TcpPort);
        }

        [Fact]
        public void Folders_DefaultInRoot_OthersUnderProfiles()
        {
            var def = new UserProfile { Id = "default" };
            // Only the profile whose Id is "default" keeps its data directly in the root folder.
            Assert.Equal(AppDataFolder.Root, def.DataFolder);
            Assert.Equal(Path.Combine(AppDataFolder.Root, "Sessions"), def.SessionsFolder);
            Assert.Equal(Path.Combine(AppDataFolder.Root, "kcal_history.json"), def.KcalHistoryPath);

            var created = UserProfile.CreateNew("Anna");
            Assert.Matches("^[0-9a-f]{32}$", created.Id);
            Assert.Null(created.Zones);   // Normalize fills the default zones
            Assert.Equal(Path.Combine(AppDataFolder.Root, "Profiles", created.Id), created.DataFolder);
        }

        [Fact]
        public void Settings_WithProfilesAndWatches_RoundTripThroughJson()
        {
            var anna = UserProfile.CreateNew("Anna");
            anna.Watches.Add(new LinkedWatch { Key = "ble:1", Name = "Watch A" });
            anna.MaxHeartRate = 175;
            var settings = new ApexWatchSettings
            {
                Profiles = new List<UserProfile> { new UserProfile { Id = "default", Name = "Marco" }, anna },
                ActiveProfileId = anna.Id,
            };

            string json = JsonConvert.SerializeObject(settings);
            // These paths are computed from the Id and must stay out of the JSON.
            foreach (var path in new[] { "DataFolder", "SessionsFolder", "KcalHistoryPath" })
                Assert.DoesNotContain(path, json);

            var back = JsonConvert.DeserializeObject<ApexWatchSettings>(json);
            Assert.Equal(new[] { "default", anna.Id }, back.Profiles.ConvertAll(p => p.Id));
            Assert.Equal(new[] { "Marco", "Anna" }, back.Profiles.ConvertAll(p => p.Name));
            var watch = Assert.Single(back.Profiles[1].Watches);
            Assert.Equal("Watch A", watch.Name);
            Assert.True(back.Profiles[1].HasWatch("ble:1"));
            Assert.False(back.Profiles[0].HasWatch("ble:1"));
            // After loading, ActiveProfile is resolved through ActiveProfileId, which gives Anna's
            // 175.
            Assert.Equal(175, back.ActiveProfile.MaxHeartRate);
        }
    }
}
