/*
 * Builds the heart-rate zones settings page. One card holds the max heart rate, the per-zone rows,
 * Apply and reset; a second card holds the alarm switch and threshold. Build creates the controls
 * and calls Fill, which rebuilds the rows from Hub.Settings.Zones along with five parallel lists
 * indexed by zone position. PickColor changes only those lists and the swatch. Settings change
 * only when Apply validates every row and passes a new list to Hub.SetZones, or when the max and
 * reset buttons install defaults. Fill runs after each SetZones so that the lists match the
 * current zones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using FenvaRia.ApexWatch.Core;
using static FenvaRia.ApexWatch.Desktop.UI.U;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    /// <summary>
    /// Sezione “Zone”: modifica delle zone di frequenza (nome, soglia, colore), pulsanti
    /// “Applica” e “Ripristina”, e il blocco “Allarme battito” per la segnalazione
    /// di frequenza cardiaca eccessiva.
    /// </summary>
    public sealed class ZonesPage : IPage
    {
        private ApexWatchPlugin Hub { get { return ApexWatchPlugin.Instance; } }

        private TextBox _max;
        private TextBlock _message;
        private StackPanel _rows;
        /// <summary>
        /// These five lists run in parallel: index i in each one belongs to zone i. Fill clears and
        /// refills them together.
        /// </summary>
        private readonly List<TextBox> _names = new List<TextBox>();
        private readonly List<TextBox> _mins = new List<TextBox>();
        private readonly List<string> _colors = new List<string>();
        private readonly List<Border> _swatches = new List<Border>();
        private readonly List<TextBlock> _pcts = new List<TextBlock>();

        public UIElement Build()
        {
            var th = Themes.Current;
            var settings = Hub.Settings;
            var root = new StackPanel();

            _max = Edit(settings.MaxHeartRate.ToString(), 90);
            var applyMax = Button(S("btn_zones_from_max"), delegate
            {
                int m;
                // The accepted range is 100–230, the same as Apply. On invalid input the hint is
                // shown and settings stay unchanged.
                if (!TryInt(_max.Text, out m) || m < 100 || m > 230) { _message.Text = S("max_hr_hint"); return; }
                settings.MaxHeartRate = m;
                // Any custom names and colors are replaced by the defaults for m.
                Hub.SetZones(HeartRateZones.CreateDefault(m));
                Fill();
                _message.Text = S("zones_applied");
            });
            _rows = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            _message = Text("", 13.5, th.Accent);
            var apply = Button(S("btn_apply"), Apply, primary: true);
            var reset = Button(S("btn_reset_zones"), delegate
            {
                // Reset uses the stored MaxHeartRate, not an unapplied value in the text box.
                Hub.SetZones(HeartRateZones.CreateDefault(settings.MaxHeartRate));
                Fill();
                _message.Text = S("zones_restored");
            });

            root.Children.Add(Card(Stack(
                Section(S("sec_zones")),
                Hint(S("zones_hint"), 12.5),
                LabeledRow(S("max_hr"), Row(_max, applyMax)), Hint(S("max_hr_hint"), 12.5),
                _rows,
                Row(apply, reset),
                _message)));

            // --- Alarm box ---
            var threshold = Edit(settings.HeartRateAlertThreshold.ToString(), 90);
            var alarmMsg = Text("", 13, th.Accent);
            // The switch saves as soon as it is toggled, without waiting for any Apply button.
            var check = Switch(S("alarm_check"), settings.HeartRateAlertEnabled, delegate (bool v)
            {
                settings.HeartRateAlertEnabled = v;
                Hub.RequestSaveSettings();
            });
            var applyAlarm = Button(S("btn_apply"), delegate
            {
                int t;
                // The accepted range is 60–240. Invalid input puts the stored value back into the
                // box and shows no message.
                if (TryInt(threshold.Text, out t) && t >= 60 && t <= 240)
                {
                    settings.HeartRateAlertThreshold = t;
                    Hub.RequestSaveSettings();
                    alarmMsg.Text = S("m_saved");
                }
                else threshold.Text = settings.HeartRateAlertThreshold.ToString();
            });
            root.Children.Add(Card(Stack(
                Section(S("sec_alarm")),
                check,
                LabeledRow("bpm", Row(threshold, applyAlarm)),
                alarmMsg,
                Hint(S("win_alarm_hint"), 12.5))));

            // Fill reads _rows and _max, so it can only run after both have been created above.
            Fill();
            return root;
        }

        /// <summary>(Re)renders the zones' rows: number, colored swatch, name, bpm, bpm∕%max.</summary>
        private void Fill()
        {
            var th = Themes.Current;
            var settings = Hub.Settings;
            _rows.Children.Clear();
            _names.Clear(); _mins.Clear(); _colors.Clear(); _swatches.Clear(); _pcts.Clear();
            _max.Text = settings.MaxHeartRate.ToString();
            var zones = settings.Zones;
            for (var i = 0; i < zones.Count; i++)
            {
                // The index is copied on each iteration, so each swatch handler captures its own
                // zone position.
                var index = i; var z = zones[i];
                var name = Edit(z.Name, 220);
                var min = Edit(z.MinBpm.ToString(), 80);
                // Colored 30 px swatch — click opens the colour picker.
                var swatch = new Border
                {
                    Width = 30, Height = 30, CornerRadius = new CornerRadius(th.Id == 0 ? 2 : 15),
                    Background = Themes.B(ParseColor(z.Color, Colors.White)), Cursor = System.Windows.Input.Cursors.Hand,
                    BorderBrush = Themes.B(th.Line), BorderThickness = new Thickness(1)
                };
                swatch.MouseLeftButtonUp += delegate { PickColor(index); };
                // Example: MinBpm 133 with max 190 shows 70. Math.Max keeps the divisor at least
                // 1.
                var pct = Text(F("zone_range_pct_fmt", (int)Math.Round(100.0 * z.MinBpm / Math.Max(1, settings.MaxHeartRate))), 12.5, th.Text3);
                var number = Number((i + 1).ToString(CultureInfo.InvariantCulture), 18, ParseColor(z.Color, Colors.White)); number.Width = 26;
                var line = Row(number, swatch, name, min, Text("bpm", 12.5, th.Text3), pct);
                foreach (var c in line.Children) ((FrameworkElement)c).Margin = new Thickness(0, 4, 10, 4);
                _rows.Children.Add(line);
                _names.Add(name); _mins.Add(min); _colors.Add(z.Color); _swatches.Add(swatch); _pcts.Add(pct);
            }
        }

        /// <summary>Opens the standard Windows colour picker and applies the chosen colour to the zone.</summary>
        private void PickColor(int index)
        {
            using (var d = new WinForms.ColorDialog { FullOpen = true, AnyColor = true })
            {
                var cur = ParseColor(_colors[index], Colors.White);
                d.Color = System.Drawing.Color.FromArgb(cur.R, cur.G, cur.B);
                if (d.ShowDialog() != WinForms.DialogResult.OK) return;
                // Alpha is dropped. Example: R 255, G 128, B 0 becomes "#FF8000".
                var hex = "#" + d.Color.R.ToString("X2") + d.Color.G.ToString("X2") + d.Color.B.ToString("X2");
                // The chosen color lives only in _colors until Apply. A Fill triggered by reset or
                // the max button discards it.
                _colors[index] = hex;
                _swatches[index].Background = Themes.B(ParseColor(hex, Colors.White));
            }
        }

        private void Apply()
        {
            var settings = Hub.Settings;
            int max;
            // An invalid max is ignored without a message. A valid one is stored before the rows
            // are checked, so it stays even when a row is rejected.
            if (TryInt(_max.Text, out max) && max >= 100 && max <= 230) settings.MaxHeartRate = max;
            var list = new List<HeartRateZoneSetting>();
            var previous = 0;
            // Each row needs a non-empty name and a bpm from 30 to 250 that is strictly above the
            // previous row's. The first failure reports its 1-based row, so 60 followed by 60
            // fails row 2.
            for (var i = 0; i < _names.Count; i++)
            {
                var name = (_names[i].Text ?? "").Trim();
                int min;
                if (name.Length == 0) { _message.Text = F("zone_err_name_fmt", i + 1); return; }
                if (!TryInt(_mins[i].Text, out min) || min < 30 || min > 250) { _message.Text = F("zone_err_bpm_fmt", i + 1); return; }
                if (min <= previous) { _message.Text = F("zone_err_order_fmt", i + 1); return; }
                previous = min;
                list.Add(new HeartRateZoneSetting { Name = name, MinBpm = min, Color = _colors[i] });
            }
            Hub.SetZones(list);
            // Fill rebuilds the rows from the zones now in settings.
            Fill();
            _message.Text = S("zones_applied");
        }

        /// <summary>
        /// The page has no periodic work.
        /// </summary>
        public void Tick() { }
    }
}
