/*
 * Edits an AppSettings object that the caller supplies through Settings. SetSettings copies its
 * font size, topmost flag and four colors into radio buttons, a checkbox and preview rectangles.
 * The color buttons replace a preview's brush through a Windows Forms color picker, and OK writes
 * every control back into that same object. The caller must assign Settings before calling
 * SetSettings or pressing OK, since both dereference it without a check. Colors travel as strings:
 * BrushConverter parses them on the way in, and each brush's string form is stored on the way out.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ColorDialog = System.Windows.Forms.ColorDialog;
using QuadaRo.AIAssistant.Models;

namespace QuadaRo.AIAssistant.Dialogs
{
    public partial class frmSettings : Window
    {
        // This property is set by the caller before showing the dialog.
        internal AppSettings? Settings { get; set; }

        public frmSettings()
        {
            InitializeComponent();

            // Selecting the first tab shows the display panel; the selection handler guards
            // against panel fields that are not assigned yet.
            TabSelector.SelectedIndex = 0;
            
            // Set default checkbox values.
            rbMedium.IsChecked = true;
        }

        public void SetSettings()
        {
            // Stored sizes are the FontSizes point values 10, 12 and 14; any other number, such as
            // 11 from a hand-edited file, selects Medium.
            switch (Settings!.FontSize)
            {
                case (int)FontSizes.Small:
                    rbSmall.IsChecked = true;
                    break;
                case (int)FontSizes.Medium:
                    rbMedium.IsChecked = true;
                    break;
                case (int)FontSizes.Large:
                    rbLarge.IsChecked = true;
                    break;
                default:
                    rbMedium.IsChecked = true;
                    break;
            }

            chbAlwaysontop.IsChecked = Settings.IsTopmost;

            // Set the colors.
            rectBgColor.Fill = (SolidColorBrush)new BrushConverter()
                .ConvertFromString(Settings.BackgroundColor)!;

            // Each stored string, such as "#FF32333D", is parsed by BrushConverter, which yields a
            // solid brush for a color string.
            rectforeColor.Fill = (SolidColorBrush)new BrushConverter()
                .ConvertFromString(Settings.ForegroundColor)!;

            rectidentColor.Fill = (SolidColorBrush)new BrushConverter()
                .ConvertFromString(Settings.IdentifierColor)!;

            rectAIBgColor.Fill = (SolidColorBrush)new BrushConverter()
                .ConvertFromString(Settings.AIAssistBackColor)!;
        }

        private void Border_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove only works while the left button is held, hence the state check; it lets
            // the user drag the window by this border.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // Save the desired settings.
            Settings!.IsTopmost = Topmost = (bool)chbAlwaysontop.IsChecked!;
            // A SolidColorBrush prints as its color in #AARRGGBB form, so these strings parse back
            // through BrushConverter in SetSettings.
            Settings.BackgroundColor = $"{rectBgColor.Fill}";
            Settings.ForegroundColor = $"{rectforeColor.Fill}";
            Settings.IdentifierColor = $"{rectidentColor.Fill}";
            Settings.AIAssistBackColor = $"{rectAIBgColor.Fill}";

            // Read settings from controls...
            Settings.FontSize = (bool)rbSmall.IsChecked!
                ? (int)FontSizes.Small
                : (bool)rbMedium.IsChecked!
                    ? (int)FontSizes.Medium
                    : (bool)rbLarge.IsChecked!
                        ? (int)FontSizes.Large
                        : (int)FontSizes.Medium;

            // Setting DialogResult ends ShowDialog with true, which tells the caller to keep the
            // edited Settings.
            this.DialogResult = true;
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            Close();
        }

        private void TabSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skip if the panels have not been initialized.
            if (FontPanel == null || ColorPanel == null || DisplayPanel == null)
            {
                return;
            }

            // The disclaimer shows on the color and font tabs and is hidden again only for tab 0.
            lblDisclaimer.Visibility = Visibility.Visible;

            // All three panels are hidden first so that one stays visible after the switch; an
            // unknown index leaves all of them hidden.
            FontPanel.Visibility =
                ColorPanel.Visibility =
                    DisplayPanel.Visibility = Visibility.Hidden;

            switch (TabSelector.SelectedIndex)
            {
                case 0:
                    DisplayPanel.Visibility = Visibility.Visible;
                    lblDisclaimer.Visibility = Visibility.Hidden;
                    break;
                case 1:
                    ColorPanel.Visibility = Visibility.Visible;
                    break;
                case 2:
                    FontPanel.Visibility = Visibility.Visible;
                    break;
                default:
                    break;
            }
        }

        private void btnSelectColor_Click(object sender, RoutedEventArgs e)
        {
            var brush = PickColor();

            // A cancelled picker returns null and leaves every preview as it was.
            if (brush is null)
            {
                return;
            }

            var button = sender as Button;

            // The button's Tag names which preview to update; an unrecognised tag changes nothing.
            if (button?.Tag.ToString() == "bgcolor")
            {
                rectBgColor.Fill = brush;
            }
            else if (button?.Tag.ToString() == "fgcolor")
            {
                rectforeColor.Fill = brush;
            }
            else if (button?.Tag.ToString() == "idcolor")
            {
                rectidentColor.Fill = brush;
            }
            else if (button?.Tag.ToString() == "aibgcolor")
            {
                rectAIBgColor.Fill = brush;
            }
        }

        private SolidColorBrush? PickColor()
        {
            using var dialog = new ColorDialog
            {
                AllowFullOpen = true,
                AnyColor = true,
                FullOpen = true,
                SolidColorOnly = false
            };

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The Windows Forms color is rebuilt as a WPF color channel by channel, keeping
                // its alpha.
                System.Drawing.Color picked = dialog.Color;

                var brush = new SolidColorBrush(
                    Color.FromArgb(picked.A, picked.R, picked.G, picked.B)
                );

                return brush;
            }

            return null;
        }
    }
}
