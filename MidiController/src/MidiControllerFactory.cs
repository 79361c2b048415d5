/*
 * Plugin entry point that builds the MIDI controller and its connection, channel and light
 * metadata objects. MidiControllerLightMetadata is the only light metadata type offered, and
 * CreateControllerLightMetadata returns null for any other type. IsValidConnection accepts only
 * MIDI connection metadata whose device name matches an installed output device.
 */
using Midi;
using System;
using System.Collections.Generic;
using MidiController.Properties;
using Xlights;

namespace MidiController
{
	[ControllerDisplayName(typeof(Resources), "Midi_Controller_Name")]
	[ControllerDescription(typeof(Resources), "Midi_Controller_Description")]
	public class MidiControllerFactory : IControllerFactory
	{
		public IController CreateController(IControllerConnectionMetadata connectionInfo)
		{
			return new MidiController(connectionInfo);
		}
		public IControllerChannelMetadata CreateControllerChannelMetadata()
		{
			return new MidiControllerChannelMetadata();
		}
		public IControllerConnectionMetadata CreateControllerMetadata()
		{
			return new MidiControllerConnectionMetadata();
		}
		public IEnumerable<Type> GetControllerLightMetadataTypes()
		{
			return new Type[] { typeof(MidiControllerLightMetadata) };
		}
		public IControllerLightMetadata CreateControllerLightMetadata(Type t)
		{
			if (t == typeof(MidiControllerLightMetadata))
				return new MidiControllerLightMetadata();
			return null;
		}

		public string DisplayName
		{
			get { return Resources.Midi_DisplayName; }
		}

		public bool IsValidConnection(IControllerConnectionMetadata connectionInfo)
		{
			if (connectionInfo == null || !(connectionInfo is MidiControllerConnectionMetadata))
				return false;
			MidiControllerConnectionMetadata midiConn = connectionInfo as MidiControllerConnectionMetadata;
			var list = OutputDevice.InstalledDevices;
			if (list == null)
				return false;
			foreach (var device in list)
				if (String.Compare(midiConn.Device, device.Name) == 0)
					return true;
			return false;
		}
	}
}
