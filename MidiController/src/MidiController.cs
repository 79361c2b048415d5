/*
 * Drives one MIDI output port as a light controller, where each channel maps to a MIDI channel and
 * pitch: power-on sends a note-on and power-off a note-off. OpenConnection keeps the opened device
 * in _device, which SetChannel and Clear send through, so a connection must be opened first.
 */
using Midi;
using System;
using Xlights;

namespace MidiController
{
	public class MidiController : ControllerBase
	{
		OutputDevice _device = null;	
		public MidiController(IControllerConnectionMetadata connectionInfo) : base(connectionInfo) { }
		public override void SetChannel(IControllerChannelMetadata channelMetadata, bool powerOn, TimeSpan duration, IControllerLightMetadata metadata)
		{
			// Velocity comes from the light metadata when given, otherwise full force 127;
			// duration is not used.
			if (powerOn)
				if (metadata != null && metadata is MidiControllerLightMetadata)
					_device.SendNoteOn((channelMetadata as MidiControllerChannelMetadata).Channel, (channelMetadata as MidiControllerChannelMetadata).Pitch, (metadata as MidiControllerLightMetadata).Velocity);
				else
					_device.SendNoteOn((channelMetadata as MidiControllerChannelMetadata).Channel, (channelMetadata as MidiControllerChannelMetadata).Pitch, 127);
			else			
					_device.SendNoteOff((channelMetadata as MidiControllerChannelMetadata).Channel, (channelMetadata as MidiControllerChannelMetadata).Pitch, 0); 
		}
		public override void Clear()
		{
			// Sends All Notes Off on every Midi.Channel value, so notes still sounding on any
			// channel stop.
			foreach (var channel in (Midi.Channel[])Enum.GetValues(typeof(Midi.Channel)))
				_device.SendControlChange(channel, Midi.Control.AllNotesOff, 0);
		}
		public override void OpenConnection()
		{			
			var connInfo = ConnectionInfo as MidiControllerConnectionMetadata;
			if (connInfo == null) return;
			// Case-sensitive name match; the first matching installed device is opened.
			foreach (var d in OutputDevice.InstalledDevices)
				if (String.Compare(d.Name, connInfo.Device) == 0)
				{
					d.Open();
					_device = d;
					return; 
				}
		}
		public override void CloseConnection()
		{
			// Any exception is swallowed, and if Close throws, _device keeps its reference.
			try
			{
				var connInfo = ConnectionInfo as MidiControllerConnectionMetadata;
				if (connInfo == null) return;
				foreach (var d in OutputDevice.InstalledDevices)
					if (String.Compare(d.Name, connInfo.Device) == 0)
					{
						d.Close();
						_device = null;
						return;
					}
			}
			catch { }
		}
		public override bool ValidConnection()
		{
			if (_device == null) return false;
			return _device.IsOpen;
		}
	}
}
