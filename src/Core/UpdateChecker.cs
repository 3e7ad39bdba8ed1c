/*
 * Reads a feed address from a file beside the assembly, fetches that JSON feed and compares its
 * version with the running plugin's, recording the outcome in State, LatestVersion and Error. When
 * the feed is newer, CheckAsync stores the installer address and sets Available; only then does
 * InstallAsync download that installer into the temp folder and start it. Errors while fetching,
 * parsing or downloading end in Failed with a message instead of an exception.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace FenvaRia.ApexWatch.Core
{
    public enum UpdateState { UpToDate, NotConfigured, Checking, Available, Failed, Downloading, Started }

    /// <summary>
    /// Checks the update feed named in the FenvaRia.ApexWatch.update file beside the assembly. The
    /// feed is JSON {"version":"1.2.3","url":"&lt;installer&gt;"}; the url may be relative to the feed.
    /// </summary>
    public sealed class UpdateChecker
    {
        public const string FeedFile = "FenvaRia.ApexWatch.update";
        /// <summary>
        /// One client serves both the feed check and the installer download.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        // The installer of the version found by the last check.
        private volatile Uri _installer;

        /// <summary>
        /// Starts as Checking, so before the first check ends the state already reads as a check in
        /// progress.
        /// </summary>
        public UpdateState State { get; private set; } = UpdateState.Checking;
        public string LatestVersion { get; private set; } = "";
        public string Error { get; private set; } = "";

        public async Task CheckAsync()
        {
            string feed = AppDataFolder.ReadBesideAssembly(FeedFile);
            if (feed == null)
            {
                State = UpdateState.NotConfigured;
                return;
            }
            State = UpdateState.Checking;
            try
            {
                var feedUri = new Uri(feed);
                var o = JObject.Parse(await Http.GetStringAsync(feedUri).ConfigureAwait(false));
                string version = o.Value<string>("version");
                string url = o.Value<string>("url");
                Version latest;
                if (!Version.TryParse((version ?? "").Trim(), out latest) || string.IsNullOrWhiteSpace(url))
                {
                    Fail(Loc.T("upd_bad_feed"));
                    return;
                }
                // A relative url such as setup.exe replaces the last path segment of the feed
                // address; an absolute url is used as it stands.
                _installer = new Uri(feedUri, url.Trim());
                LatestVersion = version.Trim();
                Error = "";
                // Both versions go through Full, so a feed version 1.2 against a plugin version
                // 1.2.0 gives UpToDate rather than Available.
                State = Full(latest) > Full(Version.Parse(ApexWatchPlugin.Version)) ? UpdateState.Available : UpdateState.UpToDate;
            }
            catch (JsonException) { Fail(Loc.T("upd_bad_feed")); }
            catch (Exception e) { Fail(e.Message); }
        }

        /// <summary>Downloads the installer found by the last check into the temp folder and starts it.</summary>
        public async Task InstallAsync()
        {
            // Read once, so a check running at the same time cannot change the installer between
            // this test and the download.
            var url = _installer;
            if (State != UpdateState.Available || url == null) return;
            State = UpdateState.Downloading;
            try
            {
                string name = Path.GetFileName(url.LocalPath);
                // Used when the installer address has no file name, for example when its path ends
                // in '/'.
                if (string.IsNullOrEmpty(name)) name = "ApexWatchSetup.exe";
                string path = Path.Combine(Path.GetTempPath(), name);
                File.WriteAllBytes(path, await Http.GetByteArrayAsync(url).ConfigureAwait(false));
                // UseShellExecute starts the downloaded file through the shell, as opening it by
                // hand would.
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                State = UpdateState.Started;
            }
            catch (Exception e)
            {
                PluginLog.Error("Update install", e);
                Fail(e.Message);
            }
        }

        private void Fail(string error)
        {
            Error = error;
            State = UpdateState.Failed;
        }

        // "1.2" and "1.2.0" are the same version, while System.Version puts the first below the second.
        private static Version Full(Version v)
        {
            // Version reports -1 for a missing Build or Revision; clamping to 0 turns 1.2 into
            // 1.2.0.0.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
        }
    }
}
