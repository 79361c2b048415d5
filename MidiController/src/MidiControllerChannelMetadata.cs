/*
 * Per-channel settings naming the MIDI channel and pitch the controller sends note-on and note-off
 * messages to for one light. The attributes take category, display name and description from
 * resource strings. Clone returns a shallow memberwise copy of both properties.
 */
using Midi;
using MidiController.Properties;
using System;
using Xlights;

namespace MidiController
{
    public class MidiControllerChannelMetadata : IControllerChannelMetadata, ICloneable
	{

		[ControllerCategory(typeof(Resources), "Midi_Channel_Category_Channel")]
		[ControllerDescription(typeof(Resources), "Midi_Channel_Pitch_Description")]
		[ControllerDisplayName(typeof(Resources), "Midi_Channel_Pitch_Display")]
		public Pitch Pitch {
			get;set; 
		}

		[ControllerCategory(typeof(Resources), "Midi_Channel_Category_Channel")]
		[ControllerDescription(typeof(Resources), "Midi_Channel_Channel_Description")]
		[ControllerDisplayName(typeof(Resources), "Midi_Channel_Channel_Display")]
		public Midi.Channel Channel
		{
			get; set;
		}

		#region ICloneable Members

		public object Clone()
		{
			return MemberwiseClone();
		}

		#endregion
	}
	
}
