using MidiController.Properties;
using System;
using System.ComponentModel;
using Xlights;

namespace MidiController
{
	[ControllerDisplayName(typeof(Resources), "Midi_Light_Note_Name")]
	[ControllerDescription(typeof(Resources), "Midi_Light_Note_Description")]
	public class MidiControllerLightMetadata : IControllerLightMetadata, ICloneable
	{

		/// <summary>
		/// Note force sent on power-on, limited to 0–127; larger values are ignored and the
		/// previous value kept, e.g. setting 200 leaves 64 as 64. A new light starts at full force
		/// 127, as a light without metadata does: a note-on of velocity 0 is a note-off.
		/// </summary>
		[ControllerCategory(typeof(Resources), "Midi_Light_Note_Category")]
		[ControllerDisplayName(typeof(Resources), "Midi_Light_Note_Velocity_Name")]
		[ControllerDescription(typeof(Resources), "Midi_Light_Note_Velocity_Description")]		
		public UInt16 Velocity
		{
			get { return _velocity;  }
			set 
			{
				if (_velocity == value)
					return;
				if (value > 127)
					return;
				_velocity = value;
			}
		}
		private UInt16 _velocity = 127;

		[Browsable(false)]
		public Type LightSimulator
		{
			// No light simulator is provided for MIDI lights.
			get { return null;  }
		}

		#region ICloneable Members

		public object Clone()
		{
			return MemberwiseClone();
		}

		#endregion
	}
}
