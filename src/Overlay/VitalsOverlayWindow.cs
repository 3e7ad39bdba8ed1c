using System;
using System.Windows;

namespace FenvaRia.ApexWatch.Overlay
{
    public enum OverlayPart { Main, Calories }

    public sealed class VitalsOverlayWindow : Window
    {
        public VitalsOverlayWindow(ApexWatchPlugin hub, OverlayPart part) { throw new NotImplementedException(); }
        public void ApplySettings() { throw new NotImplementedException(); }
    }
}
