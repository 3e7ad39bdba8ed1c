using System;
using System.Collections.Generic;
using System.Windows;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.UI
{
    public sealed class KcalBarChart : FrameworkElement
    {
        public void SetData(IList<KcalBar> bars) { throw new NotImplementedException(); }
    }
}
