/*
 * Holds the name of the MIDI output device a controller connects to. The property grid draws its
 * choices from MidiPortItemsSource, which lists the name of each installed output device in the
 * order the library reports them.
 */
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Midi;
using Xlights;
using MidiController.Properties;

namespace MidiController
{
	public class MidiControllerConnectionMetadata : IControllerConnectionMetadata 
	{
		[ItemsSource(typeof(MidiPortItemsSource))]
		[ControllerCategory(typeof(Resources), "Midi_Connection_Category_Devices")]
		[ControllerDescription(typeof(Resources), "Midi_Connection_Device_Description")]
		[ControllerDisplayName(typeof(Resources), "Midi_Connection_Device_Display")]
		public string Device{ get; set; }
	}

	public class MidiPortItemsSource : IItemsSource
	{
		#region IItemsSource Members

		public ItemCollection GetValues()
		{
			var val = new ItemCollection();
			var devices = OutputDevice.InstalledDevices;
			// With no device list, an empty collection is returned and no choices are shown.
			if (devices == null)
				return val;
			for (int i = 0; i < devices.Count; i++)
				val.Add(devices[i].Name);
			return val;
		}

		#endregion
	}
}
