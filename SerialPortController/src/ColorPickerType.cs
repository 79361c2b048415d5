/*
 * Supplies a property-grid editor for a colour property: a drop-down of eight localised colour
 * names whose selected item is bound two-way to the edited property's Value. A ColorConverter sits
 * between the string items and the property, so values pass through it in both directions.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SerialPortController
{
	public class ColorPickerType : ITypeEditor
	{
		#region ITypeEditor Members

		public FrameworkElement ResolveEditor(Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem propertyItem)
		{
			ComboBox box = new ComboBox();
			Binding b = new Binding("Value");
			b.Source = propertyItem;
			b.Mode = BindingMode.TwoWay;
			b.Converter = new ColorConverter();
			BindingOperations.SetBinding(box, Selector.SelectedItemProperty, b);
			// The items come from the resource file, so their text follows the UI culture, and the
			// converter has to accept these same strings for a selection to reach the property.
			box.ItemsSource = new string[] { 
				global::SerialPortController.Properties.Resources.SerialPort_Color_Blue,
				global::SerialPortController.Properties.Resources.SerialPort_Color_Green,
				global::SerialPortController.Properties.Resources.SerialPort_Color_Magenta,
				global::SerialPortController.Properties.Resources.SerialPort_Color_Orange,
				global::SerialPortController.Properties.Resources.SerialPort_Color_Purple,
				global::SerialPortController.Properties.Resources.SerialPort_Color_Red,
				global::SerialPortController.Properties.Resources.SerialPort_Color_Yellow,
				global::SerialPortController.Properties.Resources.SerialPort_Color_White
			};
			return box;
		}

		#endregion
	}
}
