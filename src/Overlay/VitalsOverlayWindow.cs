using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using FenvaRia.ApexWatch.Core;
using FenvaRia.ApexWatch.Desktop.UI;

namespace FenvaRia.ApexWatch.Overlay
{
    /// <summary>
    /// Main is the heart-rate panel (with the calories inline unless they are separate);
    /// Calories is the separate calorie panel.
    /// </summary>
    public enum OverlayPart { Main, Calories }

    /// <summary>
    /// A borderless, transparent, always-on-top panel meant for stream capture. Everything it
    /// shows and how it looks comes from the Overlay* settings; its own timer refreshes the values
    /// and drives the heart and flame animations.
    /// </summary>
    public sealed class VitalsOverlayWindow : Window
    {
        // Both icons are drawn in a 24 x 24 box and stretched to the icon size.
        private const string HeartData = "M12,21.35L10.55,20.03C5.4,15.36 2,12.27 2,8.5C2,5.41 4.42,3 7.5,3C9.24,3 10.91,3.81 12,5.08C13.09,3.81 14.76,3 16.5,3C19.58,3 22,5.41 22,8.5C22,12.27 18.6,15.36 13.45,20.03L12,21.35Z";
        private const string FlameData = "M12,2C13,6 19,9 19,15C19,19 16,22 12,22C8,22 5,19 5,15C5,11 8,9 9,6C10,8 11,9 12,10C12.5,7 11.5,4.5 12,2Z";
        private static readonly Color AutoLabel = Color.FromRgb(0xCC, 0xCC, 0xCC);
        private static readonly Color HotColor = Color.FromRgb(0xFF, 0xEB, 0x3B);

        private readonly ApexWatchPlugin _hub;
        private readonly OverlayPart _part;
        private readonly DispatcherTimer _timer;
        private readonly Stopwatch _clock = Stopwatch.StartNew();
        private double _lastTime, _refreshIn, _phase;

        private readonly Border _card = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 6, 14, 6) };
        private readonly StackPanel _groups = new StackPanel();
        private readonly StackPanel _hrGroup = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly StackPanel _kcalGroup = new StackPanel { Orientation = Orientation.Horizontal };
        private readonly Grid _heartCell = new Grid { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        private readonly Path _heart = IconPath(HeartData);
        private readonly Ellipse _ripple = new Ellipse { StrokeThickness = 2, Opacity = 0 };
        private readonly Path _flame = IconPath(FlameData);
        private readonly TextBlock _bpm = new TextBlock(), _bpmUnit = new TextBlock(), _zone = new TextBlock();
        private readonly TextBlock _kcalMin = new TextBlock(), _kcalUnit = new TextBlock(), _kcalTotal = new TextBlock();
        private readonly ScaleTransform _heartScale = new ScaleTransform(), _rippleScale = new ScaleTransform(), _flameScale = new ScaleTransform();
        private readonly TranslateTransform _heartShift = new TranslateTransform();
        private readonly RotateTransform _flameTurn = new RotateTransform();
        private readonly DropShadowEffect _heartGlow = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 14, Opacity = 0 };
        private readonly DropShadowEffect _flameGlow = new DropShadowEffect { ShadowDepth = 0, BlurRadius = 14, Opacity = 0 };
        // These brushes stay unfrozen: the timer changes their colour with the zone or animation.
        private readonly SolidColorBrush _heartBrush = new SolidColorBrush(), _flameBrush = new SolidColorBrush(), _zoneBrush = new SolidColorBrush();

        private Color? _heartColor, _labelColor;   // null = follow the zone / automatic
        private Color _flameColor;
        private int _heartAnim, _flameAnim, _heartRate;

        public VitalsOverlayWindow(ApexWatchPlugin hub, OverlayPart part)
        {
            _hub = hub;
            _part = part;
            OverlayWindows.Init(this, U.S(part == OverlayPart.Main ? "ov_title_main" : "ov_title_kcal"));

            _heart.Fill = _heartBrush;
            _heart.RenderTransformOrigin = new Point(0.5, 0.5);
            var heartMove = new TransformGroup();
            heartMove.Children.Add(_heartScale);
            heartMove.Children.Add(_heartShift);
            _heart.RenderTransform = heartMove;
            _ripple.Stroke = _heartBrush;
            _ripple.RenderTransformOrigin = new Point(0.5, 0.5);
            _ripple.RenderTransform = _rippleScale;
            _heartCell.Children.Add(_ripple);
            _heartCell.Children.Add(_heart);

            // The flame scales and sways from its base.
            _flame.Fill = _flameBrush;
            _flame.Margin = new Thickness(0, 0, 8, 0);
            _flame.RenderTransformOrigin = new Point(0.5, 1);
            var flameMove = new TransformGroup();
            flameMove.Children.Add(_flameScale);
            flameMove.Children.Add(_flameTurn);
            _flame.RenderTransform = flameMove;
            _zone.Foreground = _zoneBrush;

            _hrGroup.Children.Add(_heartCell);
            _hrGroup.Children.Add(Centered(_bpm));
            _hrGroup.Children.Add(Labels(_bpmUnit, _zone));
            _kcalGroup.Children.Add(_flame);
            _kcalGroup.Children.Add(Centered(_kcalMin));
            _kcalGroup.Children.Add(Labels(_kcalUnit, _kcalTotal));
            _groups.Children.Add(_hrGroup);
            _groups.Children.Add(_kcalGroup);
            _card.Child = _groups;
            Content = _card;

            MouseLeftButtonDown += (o, e) => OverlayWindows.Drag(this, _hub, e, s =>
            {
                if (_part == OverlayPart.Main) { s.OverlayLeft = Left; s.OverlayTop = Top; }
                else { s.OverlayKcalLeft = Left; s.OverlayKcalTop = Top; }
            });

            // 25 frames a second for the animations; the values are read every quarter second.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _timer.Tick += OnTick;
            ApplySettings();
        }

        /// <summary>Reads every Overlay* setting; called again whenever one of them changes.</summary>
        public void ApplySettings()
        {
            var s = _hub.Settings;
            if (s == null) return;
            bool main = _part == OverlayPart.Main;

            FontFamily font = OverlayFonts.Get(s.OverlayFont);
            foreach (var t in new[] { _bpm, _bpmUnit, _zone, _kcalMin, _kcalUnit, _kcalTotal }) t.FontFamily = font;
            _bpm.FontSize = _kcalMin.FontSize = s.OverlayValueSize;
            _bpmUnit.FontSize = _zone.FontSize = _kcalUnit.FontSize = _kcalTotal.FontSize = s.OverlayLabelSize;
            double icon = s.OverlayValueSize * 0.8;
            _heart.Width = _heart.Height = _ripple.Width = _ripple.Height = _flame.Width = _flame.Height = icon;

            // Colours: "" heart follows the zone; "" label is automatic (zone name in the zone
            // colour, the other labels light grey).
            Color c;
            _heartColor = HeartRateZones.TryParseColor(s.OverlayHeartColor, out c) ? c : (Color?)null;
            _labelColor = HeartRateZones.TryParseColor(s.OverlayLabelColor, out c) ? c : (Color?)null;
            _flameColor = HeartRateZones.ColorOrDefault(s.OverlayFlameColor, Themes.Kcal);
            _flameBrush.Color = _flameColor;
            _bpm.Foreground = _kcalMin.Foreground = Themes.B(HeartRateZones.ColorOrDefault(s.OverlayValueColor, Colors.White));
            _bpmUnit.Foreground = _kcalUnit.Foreground = _kcalTotal.Foreground = Themes.B(_labelColor ?? AutoLabel);

            // Layout: the Main part holds the heart rate, plus the calories inline when they are
            // shown but not separate; Vertical stacks the two groups.
            bool vertical = main && s.OverlayVertical;
            _hrGroup.Visibility = main ? Visibility.Visible : Visibility.Collapsed;
            _kcalGroup.Visibility = !main || (s.OverlayShowCalories && !s.OverlaySeparate) ? Visibility.Visible : Visibility.Collapsed;
            _heartCell.Visibility = s.OverlayShowHeart ? Visibility.Visible : Visibility.Collapsed;
            _groups.Orientation = vertical ? Orientation.Vertical : Orientation.Horizontal;
            _kcalGroup.Margin = !main ? new Thickness(0) : vertical ? new Thickness(0, 4, 0, 0) : new Thickness(18, 0, 0, 0);

            Color border = HeartRateZones.ColorOrDefault(s.OverlayBorderColor, Colors.Gold);
            border.A = (byte)Math.Round(255 * s.OverlayBorderOpacity);
            _card.BorderBrush = Themes.B(border);
            _card.BorderThickness = new Thickness(s.OverlayBorderThickness);
            _card.Background = OverlayWindows.Fill(Colors.Black, s.OverlayBackgroundOpacity, s.OverlayLocked);
            _card.LayoutTransform = new ScaleTransform(s.OverlayScale, s.OverlayScale);

            _heartAnim = s.OverlayAnimation;
            _flameAnim = s.OverlayFlameAnimation;
            Left = main ? s.OverlayLeft : s.OverlayKcalLeft;
            Top = main ? s.OverlayTop : s.OverlayKcalTop;
            OverlayWindows.ApplyLock(this, s.OverlayLocked);

            // The timer runs whenever this part is wanted, even while it waits hidden for a game.
            _timer.IsEnabled = Wanted(s);
            Refresh();
            Animate(_clock.Elapsed.TotalSeconds, 0);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The handle did not exist yet when the constructor applied the lock.
            OverlayWindows.ApplyLock(this, _hub.Settings.OverlayLocked);
        }

        protected override void OnClosed(EventArgs e)
        {
            _timer.Stop();
            base.OnClosed(e);
        }

        /// <summary>Whether this part is on at all; the "only in game" check comes on top.</summary>
        private bool Wanted(ApexWatchSettings s)
        {
            if (!s.OverlayEnabled) return false;
            return _part == OverlayPart.Main || (s.OverlayShowCalories && s.OverlaySeparate);
        }

        private void OnTick(object sender, EventArgs e)
        {
            double now = _clock.Elapsed.TotalSeconds;
            double dt = now - _lastTime;
            _lastTime = now;
            _refreshIn -= dt;
            if (_refreshIn <= 0)
            {
                _refreshIn = 0.25;
                Refresh();
            }
            if (IsVisible) Animate(now, dt);
        }

        /// <summary>Shows or hides the window, then reads bpm, zone and calories.</summary>
        private void Refresh()
        {
            var s = _hub.Settings;
            bool show = Wanted(s) && (!s.OverlayOnlyInGame || _hub.IsGameRunning);
            if (show && !IsVisible) Show();
            else if (!show && IsVisible) Hide();
            if (!show) return;

            var zones = _hub.Zones;
            _heartRate = _hub.State.Current.ValidHeartRate(DateTime.UtcNow);
            // Compute gives 0 without a reading or below zone 1; ColorOf then gives the grey
            // below-zone colour and NameOf an empty name.
            int zone = HeartRateZones.Compute(zones, _heartRate);
            Color zoneColor = HeartRateZones.ColorOrDefault(HeartRateZones.ColorOf(zones, zone), AutoLabel);
            _heartBrush.Color = _heartColor ?? zoneColor;
            _zoneBrush.Color = _labelColor ?? zoneColor;
            _bpm.Text = _heartRate > 0 ? _heartRate.ToString(CultureInfo.InvariantCulture) : "--";
            _bpmUnit.Text = U.S("ov_unit_bpm");
            _zone.Text = HeartRateZones.NameOf(zones, zone) ?? "";
            _zone.Visibility = s.OverlayShowZoneName && _zone.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            var rec = _hub.Recorder;
            bool recording = rec != null && rec.IsRecording;
            _kcalMin.Text = recording ? (rec.CurrentKcalPerHour / 60.0).ToString("0.0", Loc.Culture) : "--";
            _kcalUnit.Text = U.S("ov_unit_kcal_min");
            _kcalTotal.Text = U.F("ov_kcal_total_fmt", U.Kcal(recording ? rec.CurrentKcal : 0));
        }

        /// <summary>One animation frame; t is seconds since start, dt since the last frame.</summary>
        private void Animate(double t, double dt)
        {
            // The beat phase runs 0..1 once per heartbeat (at 60 bpm while there is no reading);
            // "kick" is a short pulse at the start of each beat.
            _phase += dt * (_heartRate > 0 ? _heartRate : 60) / 60.0;
            _phase -= Math.Floor(_phase);
            double kick = Math.Max(0, 1 - _phase * 5);
            double scale = 1, lift = 0, glow = 0;
            switch (_heartAnim)
            {
                case 1: scale = 1 + 0.18 * kick; break;                                   // beat
                case 2: scale = 1 + 0.08 * Math.Sin(t * Math.PI / 2); break;              // breath, 4 s
                case 3: glow = 0.3 + 0.7 * kick; break;                                   // glow
                case 4: lift = -0.2 * _heart.Height * Math.Sin(Math.PI * _phase); break;  // bounce
            }
            _heartScale.ScaleX = _heartScale.ScaleY = scale;
            _heartShift.Y = lift;
            _heartGlow.Color = _heartBrush.Color;
            _heartGlow.Opacity = glow;
            _heart.Effect = glow > 0 ? _heartGlow : null;
            // Ripple: a ring grows out of the heart and fades once per beat.
            _ripple.Opacity = _heartAnim == 5 ? 1 - _phase : 0;
            _rippleScale.ScaleX = _rippleScale.ScaleY = 1 + 0.6 * _phase;

            double fx = 1, fy = 1, angle = 0, flameGlow = 0;
            Color flame = _flameColor;
            switch (_flameAnim)
            {
                case 1: // flicker
                    fy = 1 + 0.06 * Math.Sin(t * 17) + 0.04 * Math.Sin(t * 29);
                    fx = 1 - 0.03 * Math.Sin(t * 23);
                    break;
                case 2: angle = 7 * Math.Sin(t * 4.5); break;                         // sway
                case 3: flameGlow = 0.5 + 0.5 * Math.Sin(t * 4); break;               // glow
                case 4: // flare: a burst every two seconds
                    double f = Math.Pow(Math.Max(0, Math.Sin(t * Math.PI)), 8);
                    fy = 1 + 0.35 * f;
                    fx = 1 + 0.1 * f;
                    flameGlow = f;
                    break;
                case 5: // hot: the colour swings towards yellow, with a steady glow
                    flame = Themes.Blend(_flameColor, HotColor, 0.5 + 0.5 * Math.Sin(t * 5));
                    fy = 1 + 0.05 * Math.Sin(t * 19);
                    flameGlow = 0.7;
                    break;
            }
            _flameBrush.Color = flame;
            _flameScale.ScaleX = fx;
            _flameScale.ScaleY = fy;
            _flameTurn.Angle = angle;
            _flameGlow.Color = flame;
            _flameGlow.Opacity = flameGlow;
            _flame.Effect = flameGlow > 0 ? _flameGlow : null;
        }

        private static Path IconPath(string data)
        {
            return new Path { Data = Geometry.Parse(data), Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        }

        private static TextBlock Centered(TextBlock t)
        {
            t.VerticalAlignment = VerticalAlignment.Center;
            return t;
        }

        private static StackPanel Labels(TextBlock top, TextBlock bottom)
        {
            var p = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
            p.Children.Add(top);
            p.Children.Add(bottom);
            return p;
        }
    }

    /// <summary>What the overlay windows and the stream logo share: window flags, lock, drag.</summary>
    internal static class OverlayWindows
    {
        private const int GWL_EXSTYLE = -20;
        private const long WS_EX_TRANSPARENT = 0x20;
        private const long WS_EX_LAYERED = 0x80000;

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        private static extern int GetWindowLong32(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
        private static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
        private static extern int SetWindowLong32(IntPtr hWnd, int index, int value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);

        /// <summary>Borderless, transparent, topmost, out of the taskbar and never activated.</summary>
        public static void Init(Window w, string title)
        {
            // The title is what OBS lists for a window capture.
            w.Title = title;
            w.WindowStyle = WindowStyle.None;
            w.AllowsTransparency = true;
            w.Background = Brushes.Transparent;
            w.ResizeMode = ResizeMode.NoResize;
            w.SizeToContent = SizeToContent.WidthAndHeight;
            w.WindowStartupLocation = WindowStartupLocation.Manual;
            w.Topmost = true;
            w.ShowInTaskbar = false;
            w.ShowActivated = false;
        }

        /// <summary>
        /// A background colour at the given opacity. Fully transparent pixels of a layered window
        /// take no clicks, so an unlocked window keeps alpha 1 (invisible) to stay draggable.
        /// </summary>
        public static Brush Fill(Color c, double opacity, bool locked)
        {
            byte a = (byte)Math.Round(255 * opacity);
            if (!locked && a == 0) a = 1;
            return Themes.B(Color.FromArgb(a, c.R, c.G, c.B));
        }

        /// <summary>Locked = click-through (WS_EX_TRANSPARENT); unlocked = a move cursor and hint.</summary>
        public static void ApplyLock(Window w, bool locked)
        {
            w.Cursor = locked ? null : Cursors.SizeAll;
            w.ToolTip = locked ? null : U.S("ov_tooltip_drag");
            IntPtr h = new WindowInteropHelper(w).Handle;
            if (h == IntPtr.Zero) return;   // OnSourceInitialized applies it once the handle exists
            bool wide = IntPtr.Size == 8;
            long ex = wide ? GetWindowLongPtr64(h, GWL_EXSTYLE).ToInt64() : GetWindowLong32(h, GWL_EXSTYLE);
            // WS_EX_LAYERED stays on when unlocking: a WPF transparent window needs it to draw.
            long next = locked ? ex | WS_EX_TRANSPARENT | WS_EX_LAYERED : ex & ~WS_EX_TRANSPARENT;
            if (next == ex) return;
            if (wide) SetWindowLongPtr64(h, GWL_EXSTYLE, new IntPtr(next));
            else SetWindowLong32(h, GWL_EXSTYLE, (int)next);
        }

        /// <summary>
        /// Unlocked: moves the window with the mouse, then stores where it was dropped, saves and
        /// tells the open settings page.
        /// </summary>
        public static void Drag(Window w, ApexWatchPlugin hub, MouseButtonEventArgs e, Action<ApexWatchSettings> store)
        {
            if (hub.Settings.OverlayLocked || e.ButtonState != MouseButtonState.Pressed) return;
            // DragMove returns when the button is released.
            w.DragMove();
            store(hub.Settings);
            hub.RequestSaveSettings();
            hub.OnOverlayMoved();
        }
    }
}
