/*
 * Builds a settings page for the overlay and the stream logo. Each control writes its value
 * straight into the shared settings object and then calls Changed, which normalizes the settings,
 * requests a save, applies them to the overlay and refreshes which rows are enabled. Build must
 * run before any other member, because FillPosition and ApplyPosition read _hrX, _hrY, _kcalX and
 * _kcalY without null checks. Build also subscribes OnMoved to the plugin's OverlayMoved event.
 * OnMoved only raises a flag, and Tick later copies the current positions back into the text
 * boxes, so Dispose is needed to remove that subscription.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenvaRia.ApexWatch;
using FenvaRia.ApexWatch.Overlay;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    /// <summary>
    /// Keeps the position text boxes and the setting-dependent rows in fields, so that handlers
    /// created inside Build can read or update them after Build returns.
    /// </summary>
    public sealed class OverlayPage : IPage, IDisposable
    {
        /// <summary>
        /// Reads the static Instance on every access instead of caching it, so each handler reaches
        /// whatever instance is current when it runs.
        /// </summary>
        private ApexWatchPlugin Hub
        {
            get { return ApexWatchPlugin.Instance; }
        }

        /// <summary>
        /// Build captures this once into a local s for its delegates, while the other methods read
        /// it through this property each time.
        /// </summary>
        private ApexWatchSettings S
        {
            get { return Hub.Settings; }
        }

        /// <summary>
        /// Every edit on the page ends here, and the order matters: Normalize runs before the save
        /// request and before ApplyOverlaySettings, so both see normalized values. UpdateEnabled
        /// runs last so the dependent rows reflect the flags that were just set.
        /// </summary>
        private void Changed()
        {
            S.Normalize();
            Hub.RequestSaveSettings();
            Hub.ApplyOverlaySettings();
            UpdateEnabled();
        }

        private TextBox _hrX;
        private TextBox _hrY;
        private TextBox _kcalX;
        private TextBox _kcalY;
        private TextBox _logoX;
        private TextBox _logoY;
        /// <summary>
        /// Both fields stay null until Build assigns them, which is why UpdateEnabled checks them
        /// before use.
        /// </summary>
        private UIElement _kcalPos;
        private UIElement _layout;

        public UIElement Build()
        {
            // The theme is read once, so the corner radii and text colours taken from it stay
            // fixed for the controls built in this call.
            AppTheme t = Themes.Current;
            ApexWatchSettings s = S;

            StackPanel page = new StackPanel();

            // ---- Show/hide and behaviour ----------------------------------------
            page.Children.Add(
                U.Card(
                    U.Stack(
                        U.Section(U.S("sec_overlay")),
                        U.Hint(U.S("win_overlay_hint"), 12.5),
                        U.Switch(U.S("ov_show"), s.OverlayEnabled, delegate(bool v) { s.OverlayEnabled = v; Changed(); }),
                        U.Switch(U.S("ov_lock"), s.OverlayLocked, delegate(bool v) { s.OverlayLocked = v; Changed(); }),
                        U.Switch(U.S("win_ov_only_game"), s.OverlayOnlyInGame, delegate(bool v) { s.OverlayOnlyInGame = v; Changed(); }),
                        U.Hint(U.S("ov_tooltip_drag"), 12.5)
                    )
                )
            );

            // ---- Content assembly -----------------------------------------------
            _layout = U.LabeledRow(
                U.S("ov_layout"),
                U.Combo(
                    new[] { U.S("ov_layout_h"), U.S("ov_layout_v") },
                    s.OverlayVertical != false ? 1 : 0,
                    delegate(int i) { s.OverlayVertical = i == 1; Changed(); },
                    220
                ),
                240
            );
            // Combo indices 0 to 5 map directly onto the stored animation numbers, and index 0 in
            // both arrays is the "none" entry. The stored value is clamped into 0..5 before it is
            // selected, so a stored 9 selects index 5 and a stored -2 selects index 0.
            string[] anims = new[]
            {
                U.S("ov_anim_none"), U.S("ov_anim_beat"), U.S("ov_anim_breath"),
                U.S("ov_anim_glow"), U.S("ov_anim_bounce"), U.S("ov_anim_ripple")
            };
            string[] flames = new[]
            {
                U.S("ov_anim_none"), U.S("ov_flame_flicker"), U.S("ov_flame_sway"),
                U.S("ov_flame_glow"), U.S("ov_flame_flare"), U.S("ov_flame_hot")
            };
            // The layout row was built ahead of this card and kept in _layout so UpdateEnabled can
            // disable it. Its combo stores index 1 as vertical and index 0 as horizontal.
            page.Children.Add(
                U.Card(
                    U.Stack(
                        U.Section(U.S("ov_sec_content")),
                        U.Switch(U.S("ov_show_heart"), s.OverlayShowHeart, delegate(bool v) { s.OverlayShowHeart = v; Changed(); }),
                        U.Switch(U.S("ov_show_kcal"), s.OverlayShowCalories, delegate(bool v) { s.OverlayShowCalories = v; Changed(); }),
                        U.Switch(U.S("ov_separate"), s.OverlaySeparate, delegate(bool v) { s.OverlaySeparate = v; Changed(); }),
                        U.Switch(U.S("ov_zone_name"), s.OverlayShowZoneName, delegate(bool v) { s.OverlayShowZoneName = v; Changed(); }),
                        _layout,
                        U.LabeledRow(
                            U.S("ov_animation"),
                            U.Combo(
                                anims,
                                Math.Max(0, Math.Min(5, s.OverlayAnimation)),
                                delegate(int i)
                                {
                                    // The numeric choice is stored as-is, and the next line keeps
                                    // the older boolean in step with it.
                                    s.OverlayAnimation = i;
                                    // Any animation other than "none" turns the pulse flag on:
                                    // index 3 gives true, index 0 gives false.
                                    s.OverlayPulseAnimation = i > 0;
                                    Changed();
                                },
                                220
                            ),
                            240
                        ),
                        U.LabeledRow(
                            U.S("ov_flame_animation"),
                            U.Combo(
                                flames,
                                Math.Max(0, Math.Min(5, s.OverlayFlameAnimation)),
                                delegate(int i) { s.OverlayFlameAnimation = i; Changed(); },
                                220
                            ),
                            240
                        )
                    )
                )
            );

            // ---- Colours ---------------------------------------------------------
            _colors = new StackPanel();
            // The card wraps the _colors panel. After each colour edit, FillColors empties and
            // refills only that panel, so the card and its hint stay in place.
            page.Children.Add(
                U.Card(
                    U.Stack(
                        U.Section(U.S("ov_sec_colors")),
                        U.Hint(U.S("ov_colors_hint"), 12.5),
                        _colors
                    )
                )
            );
            // This call must come after _colors is created above, since FillColors clears and
            // fills that panel.
            FillColors();

            // ---- Visual sizing ---------------------------------------------------
            System.Collections.Generic.List<string> fonts = OverlayFonts.DisplayNames();
            ComboBox fontCombo = new ComboBox
            {
                Width = 260,
                HorizontalAlignment = HorizontalAlignment.Left,
                MaxDropDownHeight = 420
            };
            // Each item shows its name in its own font, fetched with the same index. An item's
            // position in the list is therefore the value stored in OverlayFont.
            for (int fCount = 0; fCount < fonts.Count; fCount++)
            {
                fontCombo.Items.Add(
                    new ComboBoxItem
                    {
                        Content = new TextBlock
                        {
                            Text = fonts[fCount],
                            FontFamily = OverlayFonts.Get(fCount),
                            FontSize = 15
                        }
                    }
                );
            }
            // Clamps the stored font index into the list. With 12 fonts, a stored 20 selects 11
            // and a negative value selects 0.
            fontCombo.SelectedIndex = Math.Max(0, Math.Min(fonts.Count - 1, s.OverlayFont));
            fontCombo.SelectionChanged += delegate
            {
                // SelectedIndex is -1 when nothing is selected, and returning here keeps that
                // value out of the settings.
                if (fontCombo.SelectedIndex < 0)
                {
                    return;
                }
                s.OverlayFont = fontCombo.SelectedIndex;
                Changed();
            };
            // pxFmt rounds to a whole pixel, so 14.6 shows as "15 px". pctFmt treats its value as
            // a fraction, so a scale of 1.25 shows as "125%" and an opacity of 0.85 as "85%". Both
            // use the invariant culture so the text does not change with the user's locale.
            Func<double, string> pxFmt = delegate(double v) { return Math.Round(v).ToString(CultureInfo.InvariantCulture) + " px"; };
            Func<double, string> pctFmt = delegate(double v) { return Math.Round(v * 100.0).ToString(CultureInfo.InvariantCulture) + "%"; };
            page.Children.Add(
                U.Card(
                    U.Stack(
                        U.Section(U.S("ov_sec_text")),
                        U.LabeledRow(U.S("ov_font"), fontCombo, 240),
                        U.SliderRow(
                            U.S("ov_value_size"),
                            12,
                            120,
                            s.OverlayValueSize,
                            1,
                            pxFmt,
                            delegate(double v) { s.OverlayValueSize = v; Changed(); }
                        ),
                        U.SliderRow(
                            U.S("ov_label_size"),
                            8,
                            60,
                            s.OverlayLabelSize,
                            1,
                            pxFmt,
                            delegate(double v) { s.OverlayLabelSize = v; Changed(); }
                        ),
                        U.SliderRow(
                            U.S("ov_size"),
                            0.5,
                            3.0,
                            s.OverlayScale,
                            0.05,
                            pctFmt,
                            delegate(double v) { s.OverlayScale = v; Changed(); }
                        ),
                        U.SliderRow(
                            U.S("ov_bg_opacity"),
                            0,
                            1,
                            s.OverlayBackgroundOpacity,
                            0.05,
                            pctFmt,
                            delegate(double v) { s.OverlayBackgroundOpacity = v; Changed(); }
                        )
                    )
                )
            );

            // ---- Border ----------------------------------------------------------
            Border swatch = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(t.Id == 0 ? 2 : 15),
                Background = Themes.B(U.ParseColor(s.OverlayBorderColor, Colors.Gold)),
                BorderBrush = Themes.B(t.Line),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // Opens the WinForms colour dialog seeded with the current border colour; the using
            // block disposes the dialog when the handler ends. Only R, G and B are copied in and
            // out, so alpha is never part of the stored string. Cancel leaves the settings and the
            // swatch untouched.
            swatch.MouseLeftButtonUp += delegate
            {
                using (System.Windows.Forms.ColorDialog cd = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true })
                {
                    // The stored string is parsed on each click, with Colors.Gold passed as the
                    // fallback argument. A second click therefore starts from the last saved
                    // choice, not from the colour at build time.
                    Color cur = U.ParseColor(s.OverlayBorderColor, Colors.Gold);
                    cd.Color = System.Drawing.Color.FromArgb(cur.R, cur.G, cur.B);
                    if (cd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    // Writes the choice as # followed by two upper-case hex digits per channel:
                    // R=255, G=128, B=0 becomes "#FF8000".
                    s.OverlayBorderColor = "#" + cd.Color.R.ToString("X2") + cd.Color.G.ToString("X2") + cd.Color.B.ToString("X2");
                    // The swatch is repainted from the stored string, not from the dialog colour,
                    // so it shows exactly what was saved.
                    swatch.Background = Themes.B(U.ParseColor(s.OverlayBorderColor, Colors.Gold));
                    Changed();
                }
            };
            // The thickness slider uses its own "0.#" format to match its 0.5 step: 2.5 shows as
            // "2.5 px" and 3.0 as "3 px".
            page.Children.Add(
                U.Card(
                    U.Stack(
                        U.Section(U.S("ov_border")),
                        U.LabeledRow(U.S("ov_border"), swatch, 240),
                        U.SliderRow(
                            U.S("ov_border_opacity"),
                            0,
                            1,
                            s.OverlayBorderOpacity,
                            0.05,
                            pctFmt,
                            delegate(double v) { s.OverlayBorderOpacity = v; Changed(); }
                        ),
                        U.SliderRow(
                            U.S("ov_border_thickness"),
                            0,
                            10,
                            s.OverlayBorderThickness,
                            0.5,
                            delegate(double v) { return v.ToString("0.#", CultureInfo.InvariantCulture) + " px"; },
                            delegate(double v) { s.OverlayBorderThickness = v; Changed(); }
                        )
                    )
                )
            );

            // The boxes show positions rounded to whole numbers, so 120.6 shows as "121". The
            // unrounded value stays in settings until ApplyPosition parses the box text back in.
            _hrX = U.Edit(Math.Round(s.OverlayLeft).ToString(CultureInfo.InvariantCulture), 80);
            _hrY = U.Edit(Math.Round(s.OverlayTop).ToString(CultureInfo.InvariantCulture), 80);
            _kcalX = U.Edit(Math.Round(s.OverlayKcalLeft).ToString(CultureInfo.InvariantCulture), 80);
            _kcalY = U.Edit(Math.Round(s.OverlayKcalTop).ToString(CultureInfo.InvariantCulture), 80);
            // ApplyPosition reads every position box at once, and the logo card further down
            // reuses the same method for its own Apply button.
            Button apply = U.Button(U.S("btn_apply"), ApplyPosition, true, null);
            Button reset = U.Button(
                U.S("btn_reset_overlay"),
                delegate
                {
                    // The reset does not go through the text boxes, so FillPosition copies the
                    // resulting values back into them afterwards.
                    Hub.ResetOverlayPosition();
                    FillPosition();
                },
                false,
                null
            );
            // Kept in a field so UpdateEnabled can disable the calorie position row unless
            // calories are shown in a separate panel.
            _kcalPos = U.LabeledRow(
                U.S("ov_pos_kcal"),
                U.Row(U.Text("X ", 13, t.Text3), _kcalX, U.Text("   Y ", 13, t.Text3), _kcalY),
                240
            );
            page.Children.Add(
                U.Card(
                    U.Stack(
                        U.Section(U.S("ov_sec_position")),
                        U.Hint(U.S("ov_pos_hint"), 12.5),
                        U.LabeledRow(
                            U.S("ov_pos_hr"),
                            U.Row(U.Text("X ", 13, t.Text3), _hrX, U.Text("   Y ", 13, t.Text3), _hrY),
                            240
                        ),
                        _kcalPos,
                        U.Row(apply, reset)
                    )
                )
            );

            // ---- Stream logo -----------------------------------------------------
            Border logoPreview = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF)),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 4, 0, 6),
                Child = new System.Windows.Controls.Image
                {
                    Source = StreamLogoWindow.Logo,
                    Width = 220,
                    Stretch = System.Windows.Media.Stretch.Uniform
                }
            };
            // The image is drawn 220 wide with Uniform stretch, so the bitmap is resampled, and
            // this sets high-quality scaling for that resampling.
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(
                logoPreview.Child,
                System.Windows.Media.BitmapScalingMode.HighQuality
            );
            // Logo positions are rounded for display the same way as the overlay positions above.
            _logoX = U.Edit(Math.Round(s.StreamLogoLeft).ToString(CultureInfo.InvariantCulture), 80);
            _logoY = U.Edit(Math.Round(s.StreamLogoTop).ToString(CultureInfo.InvariantCulture), 80);
            // The Apply button in this card calls ApplyPosition, which also re-reads the
            // heart-rate and calorie boxes. Any pending edits there are applied together with the
            // logo position.
            page.Children.Add(
                U.Card(
                    U.Stack(
                        U.Section(U.S("sec_stream")),
                        U.Hint(U.S("stream_hint"), 12.5),
                        logoPreview,
                        U.Switch(U.S("stream_show"), s.StreamLogoEnabled, delegate(bool v) { s.StreamLogoEnabled = v; Changed(); }),
                        U.Hint(U.S("stream_game_hint"), 12.5),
                        U.SliderRow(
                            U.S("stream_size"),
                            0.3,
                            3.0,
                            s.StreamLogoScale,
                            0.05,
                            pctFmt,
                            delegate(double v) { s.StreamLogoScale = v; Changed(); }
                        ),
                        U.SliderRow(
                            U.S("ov_bg_opacity"),
                            0,
                            1,
                            s.StreamLogoBackgroundOpacity,
                            0.05,
                            pctFmt,
                            delegate(double v) { s.StreamLogoBackgroundOpacity = v; Changed(); }
                        ),
                        U.LabeledRow(
                            U.S("stream_pos"),
                            U.Row(
                                U.Text("X ", 13, t.Text3),
                                _logoX,
                                U.Text("   Y ", 13, t.Text3),
                                _logoY,
                                U.Text("   ", 13, t.Text3),
                                U.Button(U.S("btn_apply"), ApplyPosition, true, null)
                            ),
                            240
                        )
                    )
                )
            );

            // The subscription is paired with the removal in Dispose. UpdateEnabled runs only now,
            // once _kcalPos and _layout exist, to set their initial state.
            Hub.OverlayMoved += OnMoved;
            UpdateEnabled();
            return page;
        }

        /// <summary>
        /// The container that FillColors empties and refills each time a colour changes.
        /// </summary>
        private StackPanel _colors;

        /// <summary>
        /// Rebuilds all four colour rows from the current settings, so each swatch, value text and
        /// reset button reflects the latest stored value. Only the heart and label rows pass an
        /// auto label, so only those two settings can be set back to an empty string.
        /// </summary>
        private void FillColors()
        {
            ApexWatchSettings s = S;
            _colors.Children.Clear();
            // The default string is what the swatch shows while the setting is blank. The setter
            // delegates only assign the value, and ColorRow calls Changed and rebuilds the rows
            // itself.
            _colors.Children.Add(
                ColorRow(
                    U.S("ov_color_heart"),
                    s.OverlayHeartColor,
                    "#EF5350",
                    U.S("ov_color_zone"),
                    delegate(string v) { s.OverlayHeartColor = v; }
                )
            );
            _colors.Children.Add(
                ColorRow(
                    U.S("ov_color_flame"),
                    s.OverlayFlameColor,
                    "#FF7043",
                    null,
                    delegate(string v) { s.OverlayFlameColor = v; }
                )
            );
            _colors.Children.Add(
                ColorRow(
                    U.S("ov_color_values"),
                    s.OverlayValueColor,
                    "#FFFFFF",
                    null,
                    delegate(string v) { s.OverlayValueColor = v; }
                )
            );
            _colors.Children.Add(
                ColorRow(
                    U.S("ov_color_labels"),
                    s.OverlayLabelColor,
                    "#CCCCCC",
                    U.S("ov_color_auto"),
                    delegate(string v) { s.OverlayLabelColor = v; }
                )
            );
        }

        /// <summary>
        /// current is the stored string and def is the colour shown when current is blank. A
        /// non-null autoLabel means a blank value counts as automatic rather than default.
        /// </summary>
        private UIElement ColorRow(string label, string current, string def, string autoLabel, Action<string> set)
        {
            AppTheme t = Themes.Current;
            // A row is auto only when it supports auto and its value is blank. Whitespace also
            // counts as blank, so "  " gives auto and shows def dimmed to 45% opacity.
            bool isAuto = autoLabel != null && string.IsNullOrWhiteSpace(current);
            string shown = string.IsNullOrWhiteSpace(current) ? def : current;
            Border sw = new Border
            {
                Width = 30,
                Height = 30,
                CornerRadius = new CornerRadius(t.Id == 0 ? 2 : 15),
                Background = Themes.B(U.ParseColor(shown, Colors.White)),
                BorderBrush = Themes.B(t.Line),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                Opacity = isAuto ? 0.45 : 1
            };
            sw.MouseLeftButtonUp += delegate
            {
                using (System.Windows.Forms.ColorDialog cd = new System.Windows.Forms.ColorDialog { FullOpen = true, AnyColor = true })
                {
                    // The dialog starts from shown, captured when the row was built. That value is
                    // current because every change rebuilds the rows through FillColors.
                    Color cur = U.ParseColor(shown, Colors.White);
                    cd.Color = System.Drawing.Color.FromArgb(cur.R, cur.G, cur.B);
                    if (cd.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    {
                        return;
                    }
                    set("#" + cd.Color.R.ToString("X2") + cd.Color.G.ToString("X2") + cd.Color.B.ToString("X2"));
                    // Changed runs before FillColors so the rebuilt rows read the already
                    // normalized settings. FillColors then replaces this whole row, including the
                    // swatch whose handler is running.
                    Changed();
                    FillColors();
                }
            };
            // An automatic row shows its auto label in place of a hex string.
            TextBlock value = U.Text(isAuto ? autoLabel : shown, 13, t.Text3);
            value.Margin = new Thickness(10, 0, 10, 0);
            StackPanel inner = U.Row(sw, value);
            // Offers an undo button only when there is something to undo. In a row that supports
            // auto, the button appears when a colour is set; it is captioned with the auto label
            // and stores an empty string. In any other row, it appears when the value differs from
            // def, ignoring case, so "#ffffff" against "#FFFFFF" shows no button; clicking it
            // stores def.
            if (autoLabel != null ? !isAuto : !string.Equals(current, def, StringComparison.OrdinalIgnoreCase))
            {
                inner.Children.Add(
                    U.Button(
                        autoLabel ?? U.S("ov_color_reset"),
                        delegate
                        {
                            set(autoLabel != null ? "" : def);
                            // Changed runs before FillColors here for the same reason as in the
                            // swatch handler above.
                            Changed();
                            FillColors();
                        },
                        false,
                        null
                    )
                );
            }
            // The row is rebuilt from scratch on every FillColors call, so nothing here needs to
            // update it later.
            return U.LabeledRow(label, inner, 240);
        }

        /// <summary>
        /// Recomputes which rows can be edited from the current flags, and is called at the end of
        /// every Changed.
        /// </summary>
        private void UpdateEnabled()
        {
            if (_kcalPos != null)
            {
                // The calorie position is editable only when OverlaySeparate and
                // OverlayShowCalories are both true.
                _kcalPos.IsEnabled = S.OverlaySeparate && S.OverlayShowCalories;
            }
            if (_layout != null)
            {
                // The layout choice is disabled whenever separate panels are on.
                _layout.IsEnabled = !S.OverlaySeparate;
            }
        }

        private void ApplyPosition()
        {
            double x;
            double y;
            // Each pair is written only if both coordinates parse. A bad X leaves that element's
            // stored position unchanged even if Y is valid, and the three pairs do not depend on
            // each other.
            if (U.TryDouble(_hrX.Text, out x) && U.TryDouble(_hrY.Text, out y))
            {
                S.OverlayLeft = x;
                S.OverlayTop = y;
            }
            double kx;
            double ky;
            if (U.TryDouble(_kcalX.Text, out kx) && U.TryDouble(_kcalY.Text, out ky))
            {
                S.OverlayKcalLeft = kx;
                S.OverlayKcalTop = ky;
            }
            double lx;
            double ly;
            // Among the pairs, only the logo pair checks _logoX for null before parsing.
            if (_logoX != null && U.TryDouble(_logoX.Text, out lx) && U.TryDouble(_logoY.Text, out ly))
            {
                S.StreamLogoLeft = lx;
                S.StreamLogoTop = ly;
            }
            // Changed runs even if no pair parsed. FillPosition then rewrites the boxes from
            // settings, so text that failed to parse is replaced by the stored value.
            Changed();
            FillPosition();
        }

        /// <summary>
        /// Overwrites whatever is in the boxes, including edits not yet applied, with the stored
        /// positions rounded to whole numbers.
        /// </summary>
        private void FillPosition()
        {
            _hrX.Text = Math.Round(S.OverlayLeft).ToString(CultureInfo.InvariantCulture);
            _hrY.Text = Math.Round(S.OverlayTop).ToString(CultureInfo.InvariantCulture);
            _kcalX.Text = Math.Round(S.OverlayKcalLeft).ToString(CultureInfo.InvariantCulture);
            _kcalY.Text = Math.Round(S.OverlayKcalTop).ToString(CultureInfo.InvariantCulture);
            // Both logo boxes are checked for null separately before being written.
            if (_logoX != null)
            {
                _logoX.Text = Math.Round(S.StreamLogoLeft).ToString(CultureInfo.InvariantCulture);
            }
            if (_logoY != null)
            {
                _logoY.Text = Math.Round(S.StreamLogoTop).ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Set by the OverlayMoved handler and cleared by Tick, so the text boxes are refreshed
        /// from Tick and not from inside the event.
        /// </summary>
        private bool _moved;

        /// <summary>
        /// Only records that a move happened and touches no controls.
        /// </summary>
        private void OnMoved()
        {
            _moved = true;
        }

        /// <summary>
        /// Removes the handler added in Build, so the plugin's event stops referring to this page.
        /// </summary>
        public void Dispose()
        {
            Hub.OverlayMoved -= OnMoved;
        }

        /// <summary>
        /// Consumes the flag: several moves between two ticks lead to a single refresh, and ticks
        /// with no move do nothing.
        /// </summary>
        public void Tick()
        {
            if (!_moved)
            {
                return;
            }
            _moved = false;
            // Replaces any unapplied text in the position boxes with the overlay's stored
            // position.
            FillPosition();
        }
    }
}
