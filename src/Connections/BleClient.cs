using System;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Connections
{
    public sealed class BleClient : IVitalsSource
    {
        public BleClient(VitalsState state, uint watchId, ulong address, string name) { throw new NotImplementedException(); }
        public void Start() { throw new NotImplementedException(); }
        public void Dispose() { throw new NotImplementedException(); }
    }
}
