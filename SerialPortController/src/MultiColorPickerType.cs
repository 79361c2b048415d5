/*
 * Provides a property-grid editor that shows a "..." button. Clicking it opens MultiColorSelector
 * preloaded with the property's color list, and on OK it replaces that list's contents in place.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace SerialPortController
{
    public class MultiColorPickerType : ITypeEditor
    {
        private List<System.Windows.Media.Color> _colors = new List<System.Windows.Media.Color>();

        public FrameworkElement ResolveEditor(PropertyItem propertyItem)
        {
            Button btn = new Button()
            {
                Content = "..."
            };
            btn.Click += btn_Click;

            // The as-cast yields null when the property value is not a List<Color>.
            _colors = propertyItem.Value as List<System.Windows.Media.Color>;

            return btn;
        }

        private void btn_Click(object sender, RoutedEventArgs e)
        {
            var colorSelector = new MultiColorSelector(_colors);
            var dResult = colorSelector.ShowDialog();
            if (dResult.HasValue && dResult.Value)
            {
                // Clearing and refilling changes the captured list instance itself instead of
                // assigning a new list to the property.
                _colors.Clear();
                _colors.AddRange(colorSelector.SelectedColors());
            }
            
        }
    }
}
