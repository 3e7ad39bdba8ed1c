using System;
using System.Collections.Generic;
using System.Windows;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.UI
{
    public sealed class HeartRateChart : FrameworkElement
    {
        public void SetZones(IList<HeartRateZoneSetting> zones) { throw new NotImplementedException(); }
        public void SetData(SessionData data, bool live) { throw new NotImplementedException(); }
    }
}
