using System;

namespace FenvaRia.ApexWatch.Core
{
    public sealed class KcalProfile
    {
        public static KcalProfile FromSettings(ApexWatchSettings settings) { throw new NotImplementedException(); }
        public string Summary => throw new NotImplementedException();
    }

    public static class KcalCalculator
    {
        public static double PerMinute(KcalProfile profile, int heartRate, bool foreground) { throw new NotImplementedException(); }
    }
}
