using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using FenvaRia.ApexWatch;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Core.Security;
using Xunit;

namespace ApexWatch.Tests
{
    // The endpoint files live beside the assembly, so the tests that write them never run together.
    [CollectionDefinition("EndpointFiles", DisableParallelization = true)]
    public class EndpointFilesCollection { }

    [Collection("EndpointFiles")]
    public class LicenseTests : IDisposable
    {
        static readonly string Beside = Path.GetDirectoryName(typeof(LicenseService).Assembly.Location);
        readonly string _dir = Path.Combine(Path.GetTempPath(), "aw-lic-" + Guid.NewGuid().ToString("N"));
        HttpListener _server;
        volatile int _status = 200;
        volatile string _body = "";

        public void Dispose()
        {
            if (_server != null) _server.Close();
            File.Delete(Path.Combine(Beside, LicenseService.ServerFile));
            File.Delete(Path.Combine(Beside, UpdateChecker.FeedFile));
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        /// <summary>Answers every request with _status and _body on a free loopback port; returns its URL.</summary>
        string Serve()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new HttpListener();
            _server.Prefixes.Add("http://localhost:" + port + "/");
            _server.Start();
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = _server.GetContext();
                        var bytes = Encoding.UTF8.GetBytes(_body);
                        c.Response.StatusCode = _status;
                        c.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        c.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            return "http://localhost:" + port + "/";
        }

        void Store(string deviceId, string status, DateTime expiresUtc)
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "license.json"),
                "{\"Code\":\"AW-1\",\"DeviceId\":\"" + deviceId + "\",\"Holder\":\"Ann\",\"Status\":\"" + status
                + "\",\"ExpiresUtc\":\"" + expiresUtc.ToString("o") + "\",\"ValidatedUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
        }

        LicenseService Loaded()
        {
            var svc = new LicenseService(_dir);
            svc.Load();
            return svc;
        }

        [Fact]
        public void NoLicence_OrOneOfAnotherDevice_IsNotUsable()
        {
            var svc = Loaded();
            Assert.Equal(LicenseStatus.None, svc.Status);
            Assert.False(svc.IsUsable);
            Assert.NotEqual("", svc.DeviceId);

            // A stored licence bound to another device id does not count, whatever its expiry.
            Store("another-device", "Active", DateTime.UtcNow.AddYears(1));
            var again = Loaded();
            Assert.Equal(svc.DeviceId, again.DeviceId);
            Assert.Equal(LicenseStatus.None, again.Status);
            Assert.False(again.IsUsable);
        }

        /// <summary>Calls RefreshIfNeeded and waits until its server call has ended.</summary>
        static async Task Refreshed(LicenseService svc)
        {
            var done = new TaskCompletionSource<bool>();
            Action ended = () => { if (!svc.IsBusy) done.TrySetResult(true); };
            svc.Changed += ended;
            svc.RefreshIfNeeded();
            Assert.Same(done.Task, await Task.WhenAny(done.Task, Task.Delay(5000)));
            svc.Changed -= ended;
        }

        [Fact]
        public async Task StoredLicence_IsUsableOnlyOnceTheServerAnswers_AndRefusalEndsIt()
        {
            _status = 403;
            _body = "{\"error\":\"unknown code\"}";
            File.WriteAllText(Path.Combine(Beside, LicenseService.ServerFile), Serve() + "v1/");
            var svc = Loaded();

            var err = await svc.ActivateAsync("AW-1");
            Assert.Equal(Loc.F("lic_refused_fmt", "unknown code"), err);
            Assert.Equal(err, svc.LastError);
            Assert.False(svc.IsUsable);
            Assert.False(svc.IsBusy);
            Assert.False(File.Exists(Path.Combine(_dir, "license.json")));

            // A stored licence file, however fresh its stamp, is not usable until the server has
            // answered for it; the first check of a run asks at once.
            Store(svc.DeviceId, "Active", DateTime.UtcNow.AddYears(1));
            svc.Load();
            Assert.Equal(LicenseStatus.Active, svc.Status);
            Assert.False(svc.IsUsable);
            _status = 200;
            _body = "{\"holder\":\"Ann\",\"expiresUtc\":\"" + DateTime.UtcNow.AddYears(1).ToString("o") + "\"}";
            await Refreshed(svc);
            Assert.True(svc.IsUsable);

            // Loaded again (a new run), the same file asks again, and a refusal ends it and removes the file.
            svc.Load();
            Assert.False(svc.IsUsable);
            _status = 403;
            _body = "{\"error\":\"unknown code\"}";
            await Refreshed(svc);
            Assert.Equal(LicenseStatus.None, svc.Status);
            Assert.Equal(Loc.F("lic_refused_fmt", "unknown code"), svc.LastError);
            Assert.False(File.Exists(Path.Combine(_dir, "license.json")));
        }

        [Fact]
        public void StoredLicence_PastExpiry_BecomesExpiredOnCheckExpiry()
        {
            var svc = Loaded();
            Store(svc.DeviceId, "Active", DateTime.UtcNow.AddMinutes(-5));
            svc.Load();
            Assert.Equal(LicenseStatus.Active, svc.Status);
            int changed = 0;
            svc.Changed += () => changed++;

            svc.CheckExpiry();
            Assert.Equal(LicenseStatus.Expired, svc.Status);
            Assert.Equal(1, changed);
            Assert.False(svc.IsUsable);
            Assert.Equal(LicenseStatus.Expired, Loaded().Status);   // saved
        }

        [Fact]
        public async Task UpdateChecker_ComparesTheFeedWithThisVersion()
        {
            var upd = new UpdateChecker();
            await upd.CheckAsync();
            Assert.Equal(UpdateState.NotConfigured, upd.State);

            File.WriteAllText(Path.Combine(Beside, UpdateChecker.FeedFile), Serve() + "feed.json");
            _body = "{\"version\":\"99.1\",\"url\":\"ApexWatchSetup.exe\"}";
            await upd.CheckAsync();
            Assert.Equal(UpdateState.Available, upd.State);
            Assert.Equal("99.1", upd.LatestVersion);

            // "1.0" and "1.0.0" are the same version.
            _body = "{\"version\":\"" + ApexWatchPlugin.Version + ".0\",\"url\":\"ApexWatchSetup.exe\"}";
            await upd.CheckAsync();
            Assert.Equal(UpdateState.UpToDate, upd.State);

            _body = "{\"version\":";
            await upd.CheckAsync();
            Assert.Equal(UpdateState.Failed, upd.State);
            Assert.Equal(Loc.T("upd_bad_feed"), upd.Error);
        }
    }
}
