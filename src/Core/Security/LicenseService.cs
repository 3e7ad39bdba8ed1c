using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

// The licence server speaks JSON over HTTPS. Its base URL is https://license.example/v1/ unless the
// file FenvaRia.ApexWatch.license beside the assembly holds another one. Every call is a POST of a
// JSON object to <base><action>:
//   activate   {"code","deviceId"} -> 200 {"holder","expiresUtc"}
//   validate   {"code","deviceId"} -> 200 {"holder","expiresUtc"}
//   deactivate {"code","deviceId"} -> 200 {}
//   restore    {"deviceId"}        -> 200 {"code","holder","expiresUtc"}   (this device's licence)
// A 4xx answer is a refusal, with the reason in {"error":"..."}. Anything else (no answer, a 5xx,
// a body that cannot be read) means the server could not be asked, and the licence stays as it is.
namespace FenvaRia.ApexWatch.Core.Security
{
    public enum LicenseStatus { None, Active, Expired }

    /// <summary>What this build is: a licensed edition, so the licence check is in force.</summary>
    public static class Edition
    {
        public static bool Licensed => true;
        public static string Name => "Standard";
    }

    public static class OfficialApp
    {
        /// <summary>Set by the app; the Wi-Fi welcome reports whether the receiver is licensed.</summary>
        public static Func<bool> ReceiverLicensed { get; set; } = () => false;
    }

    public sealed class LicenseInfo
    {
        public string Holder { get; set; } = "";
        public DateTime ExpiresUtc { get; set; }
    }

    /// <summary>
    /// The licence of this device: kept in license.json beside a generated device id, obtained and
    /// re-validated only through the licence server. Thread-safe; raises Changed after every change.
    /// </summary>
    public sealed class LicenseService
    {
        public const string ServerFile = "FenvaRia.ApexWatch.license";
        private const string DefaultServer = "https://license.example/v1/";
        private static readonly TimeSpan RefreshEvery = TimeSpan.FromDays(1);
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        public event Action Changed;

        /// <summary>Every field below and the files are read and written under _sync.</summary>
        private readonly object _sync = new object();
        private readonly string _folder;
        // Whether the server has answered for the licence in this run, and when it was last asked.
        private bool _confirmed;
        private DateTime _lastTryUtc = DateTime.MinValue;

        public LicenseService(string folder)
        {
            _folder = folder;
        }

        public LicenseStatus Status { get; private set; }
        /// <summary>
        /// Only an active licence whose expiry is still ahead, and that the server has answered for in
        /// this run, lets the data source run: without a key, a stored file alone proves nothing.
        /// </summary>
        public bool IsUsable
        {
            get { lock (_sync) return _confirmed && Status == LicenseStatus.Active && Info != null && Info.ExpiresUtc > DateTime.UtcNow; }
        }
        /// <summary>True while a server call runs; Changed follows once it is false again.</summary>
        public bool IsBusy { get; private set; }
        public LicenseInfo Info { get; private set; }
        public string Code { get; private set; } = "";
        public string LastError { get; private set; } = "";
        public string DeviceId { get; private set; } = "";

        private string LicensePath => Path.Combine(_folder, "license.json");
        private string DeviceIdPath => Path.Combine(_folder, "device.id");

        public void Load()
        {
            lock (_sync)
            {
                DeviceId = LoadDeviceIdLocked();
                _confirmed = false;
                Stored s = null;
                try
                {
                    if (File.Exists(LicensePath))
                        s = JsonConvert.DeserializeObject<Stored>(File.ReadAllText(LicensePath));
                }
                catch (Exception e)
                {
                    PluginLog.Warn("Licence file not readable: " + e.Message);
                }
                // Only a licence the server gave to this very device counts: a file copied from
                // another machine, or written for another id, is ignored.
                if (s == null || s.DeviceId != DeviceId || s.Status == LicenseStatus.None || string.IsNullOrEmpty(s.Code))
                {
                    Status = LicenseStatus.None;
                    Info = null;
                    Code = "";
                }
                else
                {
                    Status = s.Status;
                    Info = new LicenseInfo { Holder = s.Holder ?? "", ExpiresUtc = s.ExpiresUtc.ToUniversalTime() };
                    Code = s.Code;
                }
            }
            RaiseChanged();
        }

        public async Task<string> ActivateAsync(string code)
        {
            code = (code ?? "").Trim();
            if (code.Length == 0) return Loc.T("lic_code_empty");
            if (!TryBegin()) return Loc.T("lic_busy");
            var reply = await PostAsync("activate", Body(code), true).ConfigureAwait(false);
            string error;
            lock (_sync)
            {
                if (reply.Answer != null) TakeLocked(code, reply.Answer);
                else LastError = reply.Refusal ?? reply.Failure;
                // A licence the server reports as already expired is no activation either.
                error = Status == LicenseStatus.Active && reply.Answer != null ? null : LastError;
                IsBusy = false;
            }
            RaiseChanged();
            return error;
        }

        public async Task<string> DeactivateAsync()
        {
            if (!TryBegin()) return Loc.T("lic_busy");
            string code;
            lock (_sync) code = Code;
            // The seat is freed on the server first; offline or refused, the licence stays here so
            // it can be freed later.
            var reply = code.Length == 0 ? new Reply() : await PostAsync("deactivate", Body(code), false).ConfigureAwait(false);
            string error;
            lock (_sync)
            {
                error = reply.Refusal ?? reply.Failure;
                if (error == null) ClearLocked();
                LastError = error ?? "";
                IsBusy = false;
            }
            RaiseChanged();
            return error;
        }

        /// <summary>With no licence here, asks the server in the background for this device's one.</summary>
        public void RestoreIfNeeded()
        {
            lock (_sync)
            {
                if (Status != LicenseStatus.None || IsBusy) return;
                IsBusy = true;
            }
            Task.Run(async () =>
            {
                var body = new JObject { ["deviceId"] = DeviceId };
                var reply = await PostAsync("restore", body, true).ConfigureAwait(false);
                lock (_sync)
                {
                    // A refusal only means the server holds no licence for this device.
                    if (reply.Answer != null && !string.IsNullOrEmpty(reply.Answer.Code))
                        TakeLocked(reply.Answer.Code, reply.Answer);
                    else if (reply.Failure != null) PluginLog.Info("Licence restore skipped: " + reply.Failure);
                    IsBusy = false;
                }
                RaiseChanged();
            });
        }

        /// <summary>Marks a stored active licence past its expiry as Expired, saves it and raises Changed.</summary>
        public void CheckExpiry()
        {
            lock (_sync)
            {
                if (Status != LicenseStatus.Active || Info == null || Info.ExpiresUtc > DateTime.UtcNow) return;
                Status = LicenseStatus.Expired;
                LastError = Loc.T("lic_expired");
                SaveLocked();
            }
            RaiseChanged();
        }

        /// <summary>
        /// Asks the server for the stored licence in the background: on every call until it has
        /// answered in this run, then at most once a day. A refusal ends the licence; no answer
        /// (offline) leaves it as it is.
        /// </summary>
        public void RefreshIfNeeded()
        {
            string code;
            lock (_sync)
            {
                var now = DateTime.UtcNow;
                if (Status == LicenseStatus.None || IsBusy) return;
                if (_confirmed && now - _lastTryUtc < RefreshEvery) return;
                _lastTryUtc = now;
                IsBusy = true;
                code = Code;
            }
            Task.Run(async () =>
            {
                var reply = await PostAsync("validate", Body(code), true).ConfigureAwait(false);
                lock (_sync)
                {
                    if (reply.Answer != null) TakeLocked(code, reply.Answer);
                    else if (reply.Refusal != null)
                    {
                        // Shown on the licence card through LastError.
                        ClearLocked();
                        LastError = reply.Refusal;
                    }
                    else PluginLog.Info("Licence check put off: " + reply.Failure);
                    IsBusy = false;
                }
                RaiseChanged();
            });
        }

        // ---------- helpers ----------

        private bool TryBegin()
        {
            lock (_sync)
            {
                if (IsBusy) return false;
                IsBusy = true;
                return true;
            }
        }

        private JObject Body(string code)
        {
            return new JObject { ["code"] = code, ["deviceId"] = DeviceId };
        }

        /// <summary>Takes a licence the server has just confirmed, and saves it.</summary>
        private void TakeLocked(string code, Answer a)
        {
            Code = code;
            Info = new LicenseInfo { Holder = a.Holder ?? "", ExpiresUtc = a.ExpiresUtc.Value.ToUniversalTime() };
            Status = Info.ExpiresUtc > DateTime.UtcNow ? LicenseStatus.Active : LicenseStatus.Expired;
            LastError = Status == LicenseStatus.Active ? "" : Loc.T("lic_expired");
            _confirmed = true;
            _lastTryUtc = DateTime.UtcNow;
            SaveLocked();
        }

        private void ClearLocked()
        {
            Status = LicenseStatus.None;
            Info = null;
            Code = "";
            _confirmed = false;
            try { if (File.Exists(LicensePath)) File.Delete(LicensePath); }
            catch (Exception e) { PluginLog.Error("Removing the licence file", e); }
        }

        private void SaveLocked()
        {
            var s = new Stored
            {
                Code = Code, DeviceId = DeviceId, Holder = Info.Holder, ExpiresUtc = Info.ExpiresUtc,
                Status = Status,
            };
            WriteAtomic(LicensePath, JsonConvert.SerializeObject(s, Formatting.Indented));
        }

        private string LoadDeviceIdLocked()
        {
            try
            {
                if (File.Exists(DeviceIdPath))
                {
                    var id = File.ReadAllText(DeviceIdPath).Trim();
                    if (id.Length > 0) return id;
                }
            }
            catch (Exception e)
            {
                PluginLog.Warn("Device id not readable: " + e.Message);
            }
            var created = Guid.NewGuid().ToString("N");
            WriteAtomic(DeviceIdPath, created);
            return created;
        }

        private static void WriteAtomic(string path, string text)
        {
            try
            {
                AppDataFolder.WriteAtomic(path, text);
            }
            catch (Exception e)
            {
                PluginLog.Error("Saving " + Path.GetFileName(path), e);
            }
        }

        /// <summary>A throwing subscriber is logged and does not break the service.</summary>
        private void RaiseChanged()
        {
            try { var h = Changed; if (h != null) h(); }
            catch (Exception e) { PluginLog.Warn("Licence changed handler: " + e.Message); }
        }

        /// <summary>The base URL from the file beside the assembly, or the default server.</summary>
        private static string ServerBase()
        {
            string url = AppDataFolder.ReadBesideAssembly(ServerFile) ?? DefaultServer;
            // The action names resolve under the base only when it ends in a slash.
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// Posts to the server. Exactly one of the reply's fields is set: the answer (with an expiry
        /// when a licence is wanted), the refusal text or the failure text.
        /// </summary>
        private static async Task<Reply> PostAsync(string action, JObject body, bool wantsLicence)
        {
            var reply = new Reply();
            string text;
            int status;
            try
            {
                var uri = new Uri(new Uri(ServerBase()), action);
                using (var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json"))
                using (var resp = await Http.PostAsync(uri, content).ConfigureAwait(false))
                {
                    status = (int)resp.StatusCode;
                    text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                reply.Failure = Loc.F("lic_no_answer_fmt", e.Message);
                return reply;
            }
            if (status >= 400 && status < 500)
            {
                string reason = null;
                try { reason = JObject.Parse(text).Value<string>("error"); }
                catch (Exception) { }
                reply.Refusal = Loc.F("lic_refused_fmt", string.IsNullOrWhiteSpace(reason) ? "HTTP " + status : reason);
            }
            else if (status < 200 || status > 299) reply.Failure = Loc.F("lic_no_answer_fmt", "HTTP " + status);
            else
            {
                try { reply.Answer = JsonConvert.DeserializeObject<Answer>(text); }
                catch (Exception) { }
                if (reply.Answer == null || (wantsLicence && reply.Answer.ExpiresUtc == null))
                {
                    reply.Answer = null;
                    reply.Failure = Loc.T("lic_bad_answer");
                }
            }
            return reply;
        }

        private sealed class Reply
        {
            public Answer Answer;
            public string Refusal;
            public string Failure;
        }

        /// <summary>The server's answer; the fields match its JSON names (case-insensitive).</summary>
        private sealed class Answer
        {
            public string Code { get; set; }
            public string Holder { get; set; }
            public DateTime? ExpiresUtc { get; set; }
        }

        /// <summary>license.json.</summary>
        private sealed class Stored
        {
            public string Code { get; set; } = "";
            public string DeviceId { get; set; } = "";
            public string Holder { get; set; } = "";
            public DateTime ExpiresUtc { get; set; }
            [JsonConverter(typeof(StringEnumConverter))]
            public LicenseStatus Status { get; set; }
        }
    }
}
