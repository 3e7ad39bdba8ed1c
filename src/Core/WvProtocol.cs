using System;

namespace FenvaRia.ApexWatch.Core
{
    /// <summary>The watch protocol, shared by the Wi-Fi and Bluetooth links.</summary>
    public static class WvProtocol
    {
        public static string FormatBleAddress(ulong address) { throw new NotImplementedException(); }
    }
}
