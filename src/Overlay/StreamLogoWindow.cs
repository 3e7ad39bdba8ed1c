using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Desktop.UI;

namespace FenvaRia.ApexWatch.Overlay
{
    /// <summary>
    /// The stream logo on a white rounded card: a transparent, topmost window placed, scaled,
    /// locked and dragged like the vitals overlay.
    /// </summary>
    public sealed class StreamLogoWindow : Window
    {
        private const string LogoUri = "pack://application:,,,/ApexWatch;component/Overlay/StreamLogo.png";
        private static ImageSource _logo;

        private readonly ApexWatchPlugin _hub;
        private readonly Border _card;

        public StreamLogoWindow(ApexWatchPlugin hub)
        {
            _hub = hub;
            OverlayWindows.Init(this, U.S("ov_title_logo"));
            // 220 px wide like the preview on the overlay page; StreamLogoScale scales the card.
            var image = new Image { Source = Logo, Width = 220, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            _card = new Border { CornerRadius = new CornerRadius(8), Padding = new Thickness(12, 8, 12, 8), Child = image };
            Content = _card;
            MouseLeftButtonDown += (o, e) => OverlayWindows.Drag(this, _hub, e, s => { s.StreamLogoLeft = Left; s.StreamLogoTop = Top; });
            ApplySettings();
        }

        /// <summary>
        /// The logo embedded in the assembly (a blank placeholder), loaded once and frozen so any
        /// thread can use it; null if it cannot be read.
        /// </summary>
        public static ImageSource Logo
        {
            get
            {
                if (_logo != null) return _logo;
                try
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(LogoUri, UriKind.Absolute);
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    bmp.Freeze();
                    _logo = bmp;
                }
                catch (Exception ex) { PluginLog.Warn("Stream logo: " + ex.Message); }
                return _logo;
            }
        }

        /// <summary>Reads the StreamLogo* settings; the lock is the overlay's (OverlayLocked).</summary>
        public void ApplySettings()
        {
            var s = _hub.Settings;
            if (s == null) return;
            _card.Background = OverlayWindows.Fill(Colors.White, s.StreamLogoBackgroundOpacity, s.OverlayLocked);
            _card.LayoutTransform = new ScaleTransform(s.StreamLogoScale, s.StreamLogoScale);
            Left = s.StreamLogoLeft;
            Top = s.StreamLogoTop;
            OverlayWindows.ApplyLock(this, s.OverlayLocked);
            if (s.StreamLogoEnabled && !IsVisible) Show();
            else if (!s.StreamLogoEnabled && IsVisible) Hide();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The handle did not exist yet when the constructor applied the lock.
            OverlayWindows.ApplyLock(this, _hub.Settings.OverlayLocked);
        }
    }
}
