using System;
using System.Threading.Tasks;

namespace FenvaRia.ApexWatch.Core.Security
{
    public enum LicenseStatus { None, Active, Expired }

    public static class Edition
    {
        public static bool Licensed => true;
        public static string Name => throw new NotImplementedException();
    }

    public static class OfficialApp
    {
        public static Func<bool> ReceiverLicensed { get; set; } = () => false;
    }

    public sealed class LicenseInfo
    {
        public string Holder { get; set; } = "";
        public DateTime ExpiresUtc { get; set; }
    }

    public sealed class LicenseService
    {
        public LicenseService(string folder) { throw new NotImplementedException(); }
        public event Action Changed;
        public LicenseStatus Status { get; private set; }
        public bool IsUsable => throw new NotImplementedException();
        public bool IsBusy { get; private set; }
        public LicenseInfo Info { get; private set; }
        public string Code { get; private set; } = "";
        public string LastError { get; private set; } = "";
        public string DeviceId { get; private set; } = "";
        public void Load() { throw new NotImplementedException(); }
        public Task<string> ActivateAsync(string code) { throw new NotImplementedException(); }
        public Task<string> DeactivateAsync() { throw new NotImplementedException(); }
        public void RestoreIfNeeded() { throw new NotImplementedException(); }
        public void CheckExpiry() { throw new NotImplementedException(); }
        public void RefreshIfNeeded() { throw new NotImplementedException(); }
    }
}
