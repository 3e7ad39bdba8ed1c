using System;
using System.Threading.Tasks;

namespace FenvaRia.ApexWatch.Core
{
    public enum UpdateState { UpToDate, NotConfigured, Checking, Available, Failed, Downloading, Started }

    public sealed class UpdateChecker
    {
        public UpdateState State { get; private set; }
        public string LatestVersion { get; private set; } = "";
        public string Error { get; private set; } = "";
        public Task CheckAsync() { throw new NotImplementedException(); }
        public Task InstallAsync() { throw new NotImplementedException(); }
    }
}
