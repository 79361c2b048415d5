/*
 * Describes one output channel of the serial controller as a single index, with a property-grid
 * list that offers the values 0 to 63.
 */
using System;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xlights;

namespace SerialPortController
{
	public class SerialPortControllerChannelMetadata : IControllerChannelMetadata, ICloneable
	{
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Channel_Category"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Channel_Display"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Channel_Description"),
		ItemsSource(typeof(SerialPortChannelItemsSource))]
		public uint Index { get; set; }

		public object Clone()
		{
			return MemberwiseClone();
		}
	}

	public class SerialPortChannelItemsSource : IItemsSource
	{
		#region IItemsSource Members

		public ItemCollection GetValues()
		{
			var result = new ItemCollection();

			// SetChannel in SerialPortController sends this index as one byte and sets bit 0x80 to
			// switch the channel on. Keeping to 0..63 leaves that top bit free; for example, index
			// 5 switched on goes out as 0x85.
			for (int index = 0; index < 64; index++)
				result.Add(index);

			return result;
		}

		#endregion
	}
}
