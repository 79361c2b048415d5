/*
 * Holds the serial line settings a controller connection is opened with, edits them in a property
 * grid, and lists the port names present on the machine for the Port field.
 * SerialPortController.OpenConnection passes Port, BaudRate, Parity, DataBits and StopBits to the
 * SerialPort constructor and sets Handshake afterwards. A null or empty Port makes it return
 * without opening anything.
 */
using System.IO.Ports;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xlights;

namespace SerialPortController
{
	public class SerialPortControllerConnectionMetadata : IControllerConnectionMetadata
	{
		/// <summary>
		/// The defaults give 8 data bits, no parity and one stop bit at 57600 baud with no flow
		/// control. Port stays null until chosen, so a fresh instance cannot open a port.
		/// </summary>
		public SerialPortControllerConnectionMetadata()
		{
			DataBits = 8;
			BaudRate = 57600;
			StopBits = StopBits.One;
			Parity = Parity.None;
			Handshake = Handshake.None;
		}

		/// <summary>
		/// The factory's IsValidConnection accepts a connection only if this matches a name from
		/// SerialPort.GetPortNames exactly, case included.
		/// </summary>
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Category_Communications"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Display_Port"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Description_Port"),
		ItemsSource(typeof(SerialPortItemsSource))]
		public string Port { get; set; }
		/// <summary>
		/// No range is checked here; a value SerialPort rejects shows up as an exception from
		/// OpenConnection when the port is built or opened.
		/// </summary>
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Category_Communications"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Display_BaudRate"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Description_BaudRate")]
		public int BaudRate { get; set; }
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Category_ByteBits"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Display_DataBits"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Description_DataBits")]
		public int DataBits { get; set; }
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Category_ByteBits"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Display_StopBits"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Description_StopBits")]
		public StopBits StopBits { get; set; }
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Category_Protocol"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Display_Handshake"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Description_Handshake")]
		public Handshake Handshake { get; set; }
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Category_Protocol"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Display_Parity"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Metadata_Controller_Description_Parity")]
		public Parity Parity { get; set; }
	}

	public class SerialPortItemsSource : IItemsSource
	{
		#region IItemsSource Members

		public ItemCollection GetValues()
		{
			var result = new ItemCollection();

			// The list reflects only the ports present when the grid asks for values; with no
			// ports it is empty.
			var portNames = SerialPort.GetPortNames();
			foreach (var s in portNames)
				result.Add(s);

			return result;
		}

		#endregion
	}
}
