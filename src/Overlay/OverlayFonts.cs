using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace FenvaRia.ApexWatch.Overlay
{
    public static class OverlayFonts
    {
        public static List<string> DisplayNames() { throw new NotImplementedException(); }
        public static FontFamily Get(int index) { throw new NotImplementedException(); }
    }
}
