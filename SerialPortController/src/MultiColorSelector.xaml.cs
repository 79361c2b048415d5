/*
 * A dialog for choosing several colors from eight localized names: the seven named colors plus
 * white. The constructor fills the list box and preselects the names that match the incoming
 * colors. SelectedColors maps the selected names back to Color values. OK and Cancel set
 * DialogResult, so the caller of ShowDialog knows whether to read SelectedColors.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SerialPortController
{
    /// <summary>
    /// Interaction logic for MultiColorSelector.xaml
    /// </summary>
    internal partial class MultiColorSelector : Window
    {
        /// <summary>
        /// colors must not be null, because the foreach below would throw.
        /// </summary>
        public MultiColorSelector(List<Color> colors)
        {
            InitializeComponent();

            // Items are set first so that the names added to SelectedItems below already exist in
            // the list.
            lb.ItemsSource = new[]
            {
                Properties.Resources.SerialPort_Color_Blue,
                Properties.Resources.SerialPort_Color_Green,
                Properties.Resources.SerialPort_Color_Magenta,
                Properties.Resources.SerialPort_Color_Orange,
                Properties.Resources.SerialPort_Color_Purple,
                Properties.Resources.SerialPort_Color_Red,
                Properties.Resources.SerialPort_Color_Yellow,
                Properties.Resources.SerialPort_Color_White
            };

            // Colors outside these eight are skipped. Unlike ColorConverter, white has its own
            // entry here, so a white color stays selected.
            foreach (var c in colors)
            {
                if (c == Colors.Blue)
                    lb.SelectedItems.Add(Properties.Resources.SerialPort_Color_Blue);
                else if (c == Colors.Green)
                    lb.SelectedItems.Add(Properties.Resources.SerialPort_Color_Green);
                else if (c == Colors.Magenta)
                    lb.SelectedItems.Add(Properties.Resources.SerialPort_Color_Magenta);
                else if (c == Colors.Orange)
                    lb.SelectedItems.Add(Properties.Resources.SerialPort_Color_Orange);
                else if (c == Colors.Purple)
                    lb.SelectedItems.Add(Properties.Resources.SerialPort_Color_Purple);
                else if (c == Colors.Red)
                    lb.SelectedItems.Add(Properties.Resources.SerialPort_Color_Red);
                else if (c == Colors.Yellow)
                    lb.SelectedItems.Add(Properties.Resources.SerialPort_Color_Yellow);
                else if (c == Colors.White)
                    lb.SelectedItems.Add(Properties.Resources.SerialPort_Color_White);
            }
            // This runs after the preselection, so OK starts disabled even when colors were
            // preselected; only a later selection change through ListBox_SelectionChanged enables
            // it.
            btnOk.IsEnabled = false;
        }

        /// <summary>
        /// Results follow SelectedItems order. Each item can be cast to string because ItemsSource
        /// is a string array.
        /// </summary>
        public List<Color> SelectedColors()
        {
            var colors = new List<Color>();

            foreach (var c in lb.SelectedItems)
            {
                var name = (string)c;

                if (name == Properties.Resources.SerialPort_Color_Blue)
                    colors.Add(Colors.Blue);
                else if (name == Properties.Resources.SerialPort_Color_Green)
                    colors.Add(Colors.Green);
                else if (name == Properties.Resources.SerialPort_Color_Magenta)
                    colors.Add(Colors.Magenta);
                else if (name == Properties.Resources.SerialPort_Color_Orange)
                    colors.Add(Colors.Orange);
                else if (name == Properties.Resources.SerialPort_Color_Purple)
                    colors.Add(Colors.Purple);
                else if (name == Properties.Resources.SerialPort_Color_Red)
                    colors.Add(Colors.Red);
                else if (name == Properties.Resources.SerialPort_Color_Yellow)
                    colors.Add(Colors.Yellow);
                else if (name == Properties.Resources.SerialPort_Color_White)
                    colors.Add(Colors.White);
            }

            return colors;
        }

        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // An empty selection disables OK, so the dialog cannot be confirmed with no colors;
            // for example, deselecting the last item sets IsEnabled to false.
            btnOk.IsEnabled = lb.SelectedItems.Count > 0;
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // true makes ShowDialog return true, which the caller checks before it reads
            // SelectedColors.
            this.DialogResult = true;
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // false makes ShowDialog return false, so the caller leaves its list unchanged.
            this.DialogResult = false;
            this.Close();
        }
    }
}
