using System;
using System.Windows;
using System.Windows.Media;

namespace FenvaRia.ApexWatch.Overlay
{
    public sealed class StreamLogoWindow : Window
    {
        public StreamLogoWindow(ApexWatchPlugin hub) { throw new NotImplementedException(); }
        public static ImageSource Logo => throw new NotImplementedException();
        public void ApplySettings() { throw new NotImplementedException(); }
    }
}
