/*
 * Builds themed dialog windows on one base class. The base holds a title heading, a Body panel for
 * content and a right-aligned button row, and Escape closes it. The static Confirm, Info and Input
 * helpers build a dialog, show it modally and read DialogResult to report the outcome.
 * ClosePromptWindow records the user's choice between exiting and staying in the tray, plus a
 * remember flag. ThemePickWindow lays out three theme cards in a UniformGrid3 and applies the
 * chosen theme, rebuilding the main window when the displayed look must change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using FenvaRia.ApexWatch.Core;

namespace FenvaRia.ApexWatch.Desktop.UI
{
    public class AwDialog : Window
    {
        public readonly StackPanel Body = new StackPanel();
        public readonly WrapPanel Buttons = new WrapPanel
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0)
        };

        public AwDialog(string title, double width = 460)
        {
            Title = title;
            Width = width;
            // The width stays fixed while the height follows the content added to Body.
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Background = Themes.WindowBackground();
            FontFamily = Themes.Body;
            UseLayoutRounding = true;

            var head = U.Text(title, 18, Themes.Current.Text, Themes.Bold, FontWeights.SemiBold);
            head.Margin = new Thickness(0, 0, 0, 12);

            var root = U.Stack(head, Body, Buttons);
            Content = new Border { Padding = new Thickness(24, 20, 24, 20), Child = root };

            // Closing without setting DialogResult makes ShowDialog return false, so Escape counts
            // as cancel.
            KeyDown += (s, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Close();
                }
            };
        }

        /// <summary>
        /// Buttons appear left to right in the order they are added, each with an 8-pixel gap on
        /// its left. The button is returned so callers can adjust it.
        /// </summary>
        public Button AddButton(string label, bool primary, Action click)
        {
            var b = U.Button(label, click, primary);
            b.Margin = new Thickness(8, 0, 0, 0);
            Buttons.Children.Add(b);
            return b;
        }

        public static bool Confirm(Window owner, string title, string text, string ok = null)
        {
            var dlg = new AwDialog(title) { Owner = owner };
            dlg.Body.Children.Add(U.Text(text, 14, Themes.Current.Text2));
            dlg.AddButton(U.S("m_cancel"), false, () => dlg.Close());
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            // The cancel button only closes the dialog, so Confirm returns false.
            dlg.AddButton(ok ?? U.S("m_ok"), true, () => { dlg.DialogResult = true; });
            return dlg.ShowDialog() == true;
        }

        public static void Info(Window owner, string title, string text)
        {
            var dlg = new AwDialog(title) { Owner = owner };
            dlg.Body.Children.Add(U.Text(text, 14, Themes.Current.Text2));
            dlg.AddButton(U.S("m_ok"), true, () => { dlg.DialogResult = true; });
            dlg.ShowDialog();
        }

        /// <summary>
        /// Returns the edited text when the user clicks OK or presses Enter. It returns null on
        /// cancel, Escape or window close, so callers can tell a cancel apart from an empty entry.
        /// </summary>
        public static string Input(Window owner, string title, string label, string initial)
        {
            var dlg = new AwDialog(title) { Owner = owner };
            dlg.Body.Children.Add(U.Text(label, 13.5, Themes.Current.Text2));
            var box = U.Edit(initial, 380);
            box.Margin = new Thickness(0, 8, 0, 0);
            dlg.Body.Children.Add(box);

            string result = null;
            dlg.AddButton(U.S("m_cancel"), false, () => dlg.Close());
            dlg.AddButton(U.S("m_ok"), true, () =>
            {
                result = box.Text;
                dlg.DialogResult = true;
            });
            // Focus and select-all wait for Loaded so that typing at once replaces the initial
            // text.
            dlg.Loaded += (s, e) =>
            {
                box.Focus();
                box.SelectAll();
            };
            box.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Return)
                {
                    result = box.Text;
                    dlg.DialogResult = true;
                }
            };
            return dlg.ShowDialog() == true ? result : null;
        }
    }

    public sealed class ClosePromptWindow : AwDialog
    {
        /// <summary>
        /// The defaults are 1 for the tray and true for remember. Callers should check
        /// DialogResult, because Escape leaves these values unchanged.
        /// </summary>
        public int Choice { get; private set; } = 1;
        public bool Remember { get; private set; } = true;

        public ClosePromptWindow()
            : base(Loc.T("win_close_title"), 500)
        {
            Body.Children.Add(U.Text(U.S("win_close_text"), 14, Themes.Current.Text2));
            var remember = U.Switch(U.S("win_close_remember"), true, v => { Remember = v; });
            remember.Margin = new Thickness(0, 14, 0, 0);
            Body.Children.Add(remember);
            AddButton(U.S("win_close_btn_exit"), false, () =>
            {
                // The exit button stores 2 and the tray button stores 1 in Choice.
                Choice = 2;
                DialogResult = true;
            });
            AddButton(U.S("win_close_btn_tray"), true, () =>
            {
                Choice = 1;
                DialogResult = true;
            });
        }
    }

    public sealed class ThemePickWindow : AwDialog
    {
        /// <summary>
        /// Shows one card per theme id, 0 through 2. The button of the current theme gets the
        /// primary style.
        /// </summary>
        public ThemePickWindow()
            : base(Loc.T("theme_choose_title"), 980)
        {
            Body.Children.Add(U.Text(U.S("theme_choose_hint"), 14, Themes.Current.Text2));

            var grid = new UniformGrid3();
            for (int id = 0; id < 3; id++)
            {
                int captured = id;
                var name = U.Text(Themes.Name(captured), 17, Themes.Current.Text, Themes.Bold, FontWeights.SemiBold);
                name.Margin = new Thickness(0, 12, 0, 4);
                var desc = U.Text(Themes.Description(captured), 13, Themes.Current.Text2);
                desc.MinHeight = 54;
                var use = U.Button(U.S("theme_btn_use"), () =>
                {
                    var hub = ApexWatchPlugin.Instance;
                    // This is read before hub.SetTheme, so it reflects the setting as it was
                    // before this choice.
                    bool firstRun = hub.Settings.Theme < 0;
                    hub.SetTheme(captured);
                    DialogResult = true;
                    // On first run the window is rebuilt unless id 1 is chosen. Otherwise it is
                    // rebuilt only when the id differs from the displayed theme; for example, if
                    // theme 0 is shown, picking 2 rebuilds, while picking 0 just calls Themes.Set.
                    // The rebuild is posted through the dispatcher so that it runs after this
                    // dialog has closed, and it keeps the current page.
                    if (firstRun ? captured != 1 : captured != Themes.Current.Id)
                    {
                        Themes.Set(captured);
                        int page = Program.Window != null ? Program.Window.PageIndex : 0;
                        Dispatcher.BeginInvoke(new Action(() => Program.RebuildWindow(page)));
                    }
                    else
                    {
                        Themes.Set(captured);
                    }
                }, Themes.Current.Id == captured);
                use.Margin = new Thickness(0, 10, 0, 0);
                var preview = new ThemePreview(captured);
                grid.Add(U.Card(U.Stack(preview, name, desc, use), null, new Thickness(14)));
            }
            grid.Margin = new Thickness(0, 14, 0, 0);
            Body.Children.Add(grid);

            // While no theme is stored (Theme below 0), no Cancel button is added.
            if (ApexWatchPlugin.Instance.Settings.Theme >= 0)
            {
                AddButton(U.S("m_cancel"), false, () => Close());
            }
        }
    }

    /// <summary>
    /// Places children in three equal columns within a single row, which matches the three cards
    /// ThemePickWindow adds.
    /// </summary>
    public sealed class UniformGrid3 : Grid
    {
        public UniformGrid3()
        {
            for (int i = 0; i < 3; i++)
            {
                ColumnDefinitions.Add(new ColumnDefinition());
            }
        }

        public void Add(FrameworkElement e)
        {
            int n = Children.Count;
            SetColumn(e, n % 3);
            // The margins leave 16 pixels between cards and none at the outer edges. The first
            // card gets (0,0,8,0), the second (8,0,8,0) and the third (8,0,0,0).
            e.Margin = new Thickness(n % 3 == 0 ? 0 : 8, 0, n % 3 == 2 ? 0 : 8, 0);
            Children.Add(e);
        }
    }
}
