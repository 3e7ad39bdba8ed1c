using System;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Connections
{
    public sealed class WifiServer : IVitalsSource
    {
        public WifiServer(VitalsState state, int tcpPort, int discoveryPort) { throw new NotImplementedException(); }
        public void Start() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
