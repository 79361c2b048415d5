/*
 * Defines the light effects the serial controller offers: sweep, toggle, dissolve and randomize.
 * Each is a metadata class edited in a property grid, plus a nested simulator named by its
 * LightSimulator property. A simulator's Execute reads its LightMetadata, works out a point range
 * from IncludeAll, StartIndex and EndIndex clamped to PointCount, and reports colours through
 * OnLightSimulatorColorChange. Effects with more than one step are paced by ExitEvent.WaitOne, and
 * a true result from it ends them early. The dissolve and randomize metadata own a colour list
 * that Clone copies.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

using Xlights;

namespace SerialPortController
{
	/// <summary>
	/// Shared range settings for every effect. When IncludeAll is set, StartIndex and EndIndex are
	/// ignored and the range runs from 0 to the last point, PointCount - 1.
	/// </summary>
	public abstract class SerialPortLightEffectsBase : IControllerLightMetadata, ICloneable
	{
		/// <summary>
		/// Every simulator tests EndIndex &lt; StartIndex before looking at this flag, so a
		/// reversed range stops the effect even when IncludeAll is set.
		/// </summary>
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Category"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_IncludeAll_Display"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_IncludeAll_Description")]
		public bool IncludeAll { get; set; }
		/// <summary>
		/// The simulators clamp this to PointCount, so an index past the graphic's points is pulled
		/// back rather than rejected.
		/// </summary>
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Category"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_StartIndex_Display"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_StartIndex_Description")]
		public ushort StartIndex { get; set; }
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Category"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_EndIndex_Display"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_EndIndex_Description")]
		public ushort EndIndex { get; set; }

		/// <summary>
		/// Each subclass supplies its own copy. MemberwiseClone is enough for the single-colour
		/// effects because Color is a value type, while the effects that hold a list copy the list.
		/// </summary>
		public abstract object Clone();

		/// <summary>
		/// Hidden from the grid; returns the nested simulator type that plays this effect.
		/// </summary>
		[Browsable(false)]
		public abstract Type LightSimulator { get; }
	}

	[ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Sweep_Name"),
	ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Sweep_Description")]
	public class SerialPortLightEffectsSweepMetadata : SerialPortLightEffectsBase
	{
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Sweep_Color"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Sweep_Color_Display"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Sweep_Color_Description"),
		Editor(typeof(ColorPickerType), typeof(ColorPickerType))]
		public System.Windows.Media.Color Color { get; set; }

		public override object Clone()
		{
			return MemberwiseClone();
		}

		[Browsable(false)]
		public override Type LightSimulator
		{
			get { return typeof(SerialPortLightEffectsSweepSimulator); }
		}

		public class SerialPortLightEffectsSweepSimulator : LightSimulatorBase
		{
			public override void Execute()
			{
				SerialPortLightEffectsSweepMetadata meta = LightMetadata as SerialPortLightEffectsSweepMetadata;
				// For example, StartIndex 6 with EndIndex 2 returns here without any colour
				// change.
				if ((meta == null) || (meta.EndIndex < meta.StartIndex))
					return;

				// Both ends are clamped to PointCount; with IncludeAll the end is the last point,
				// PointCount - 1, or 0 for a graphic without points, which is lit as a whole.
				int start = meta.IncludeAll ? 0 : Math.Min(meta.StartIndex, PointCount);
				int end = meta.IncludeAll ? Math.Max(PointCount - 1, 0) : Math.Min(meta.EndIndex, PointCount);
				// The duration is split evenly over the points, with truncating integer division:
				// 1000 ms over points 2..6 gives 5 slices of 200 ms.
				int sliceDuration = (int)(Duration.TotalMilliseconds / ((end - start) + 1));
				int index = start;
				while (true) {
					// Each call passes a single point, so the points light one after another
					// rather than as a group.
					OnLightSimulatorColorChange(meta.Color, new int[] { index }, 0xFF, true);
					index++;
					// Returning before the wait means the last point gets no slice of its own, so
					// the sweep ends one slice before Duration; in the example above that is after
					// 800 ms.
					if (index > end)
						return;
					if (ExitEvent.WaitOne(sliceDuration))
						return;
				}
			}
		}

	}

	[ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Toggle_Name"),
	ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Toggle_Description")]
	public class SerialPortLightEffectsToggleMetadata : SerialPortLightEffectsBase
	{
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Toggle_Color"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Toggle_Color_Display"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Toggle_Color_Description"),
		Editor(typeof(ColorPickerType), typeof(ColorPickerType))]
		public System.Windows.Media.Color Color { get; set; }

		public override object Clone()
		{
			return MemberwiseClone();
		}

		[Browsable(false)]
		public override Type LightSimulator
		{
			get { return typeof(SerialPortLightEffectsToggleSimulator); }
		}

		public class SerialPortLightEffectsToggleSimulator : LightSimulatorBase
		{
			public override void Execute()
			{
				SerialPortLightEffectsToggleMetadata meta = LightMetadata as SerialPortLightEffectsToggleMetadata;
				if ((meta == null) || (meta.EndIndex < meta.StartIndex))
					return;

				int start = meta.IncludeAll ? 0 : Math.Min(meta.StartIndex, PointCount);
				// With IncludeAll, end is set to PointCount, but that value goes unused because
				// the IncludeAll case always takes the else branch.
				int end = meta.IncludeAll ? PointCount : Math.Min(meta.EndIndex, PointCount);
				// One colour change covers the whole range at once; for example, points 3..5 send
				// {3, 4, 5}. With IncludeAll, null is passed in place of a point list.
				if (!meta.IncludeAll && (start <= end)) {
					var points = new int[(end - start) + 1];
					int pointIndex = 0;
					for (int lightIndex = start; lightIndex <= end; lightIndex++, pointIndex++)
						points[pointIndex] = lightIndex;
					OnLightSimulatorColorChange(meta.Color, points, 0xFF, true);
				} else
					OnLightSimulatorColorChange(meta.Color, null, 0xFF, true);
			}
		}

	}

	[ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Dissolve_Name"),
	ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Dissolve_Description")]
	public class SerialPortLightEffectsDissolveMetadata : SerialPortLightEffectsBase
	{
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Dissolve_Colors"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Dissolve_Colors_Display"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Dissolve_Colors_Description"),
		Editor(typeof(MultiColorPickerType), typeof(MultiColorPickerType))]
		public List<System.Windows.Media.Color> Colors { get; set; }

		public SerialPortLightEffectsDissolveMetadata()
		{
			Colors = new List<System.Windows.Media.Color>();
		}

		public override object Clone()
		{
			// MemberwiseClone alone would leave both objects sharing one Colors list, so a fresh
			// list is filled with the same entries. Color is a struct, so each entry is copied by
			// value.
			var metadataClone = MemberwiseClone() as SerialPortLightEffectsDissolveMetadata;
			metadataClone.Colors = new List<System.Windows.Media.Color>();
			foreach (var color in Colors)
				metadataClone.Colors.Add(color);
			return metadataClone;
		}

		[Browsable(false)]
		public override Type LightSimulator
		{
			get { return typeof(SerialPortLightEffectsDissolveSimulator); }
		}

		public class SerialPortLightEffectsDissolveSimulator : LightSimulatorBase
		{
			public override void Execute()
			{
				SerialPortLightEffectsDissolveMetadata meta = LightMetadata as SerialPortLightEffectsDissolveMetadata;
				if ((meta == null) || (meta.EndIndex < meta.StartIndex))
					return;

				int start = meta.IncludeAll ? 0 : Math.Min(meta.StartIndex, PointCount);
				int end = meta.IncludeAll ? Math.Max(PointCount - 1, 0) : Math.Min(meta.EndIndex, PointCount);
				// There is nothing to show without colours, and the slice length below divides by
				// the colour count.
				if ((start > end) || (meta.Colors.Count == 0))
					return;

				// Duration is shared among the colours, not the points: 900 ms with 3 colours
				// gives 300 ms each. The last colour is shown with no wait after it, so the effect
				// ends after 600 ms.
				int sliceDuration = (int)(Duration.TotalMilliseconds / meta.Colors.Count);
				int colorIndex = 0;

				// Every step recolours the whole range together, so all points move through the
				// list in order.
				var points = new int[(end - start) + 1];
				int pointIndex = 0;
				for (int lightIndex = start; lightIndex <= end; lightIndex++, pointIndex++)
					points[pointIndex] = lightIndex;

				while (true) {
					// false is passed here, where the other effects pass true.
					OnLightSimulatorColorChange(meta.Colors[colorIndex], points, 0xFF, false);
					colorIndex++;
					if (colorIndex >= meta.Colors.Count)
						return;
					if (ExitEvent.WaitOne(sliceDuration))
						return;
				}
			}
		}

	}

	[ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Randomize_Name"),
	ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Randomize_Description")]
	public class SerialPortLightEffectsRandomizeMetadata : SerialPortLightEffectsBase
	{
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Randomize_Colors"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Randomize_Colors_Display"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Randomize_Colors_Description"),
		Editor(typeof(MultiColorPickerType), typeof(MultiColorPickerType))]
		public List<System.Windows.Media.Color> Colors { get; set; }
		[ControllerCategory(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Randomize_Colors"),
		ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Randomize_Rate_Display"),
		ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Light_Effect_Randomize_Rate_Description")]
		public ushort Rate { get; set; }

		public SerialPortLightEffectsRandomizeMetadata()
		{
			Colors = new List<System.Windows.Media.Color>();
			// Rate is the wait in milliseconds between colour changes; a Rate of 0 makes the
			// simulator return without doing anything.
			Rate = 500;
		}

		public override object Clone()
		{
			var metadataClone = MemberwiseClone() as SerialPortLightEffectsRandomizeMetadata;
			metadataClone.Colors = new List<System.Windows.Media.Color>();
			foreach (var color in Colors)
				metadataClone.Colors.Add(color);
			return metadataClone;
		}

		[Browsable(false)]
		public override Type LightSimulator
		{
			get { return typeof(SerialPortLightEffectsRandomizeSimulator); }
		}

		public class SerialPortLightEffectsRandomizeSimulator : LightSimulatorBase
		{
			public override void Execute()
			{
				SerialPortLightEffectsRandomizeMetadata meta = LightMetadata as SerialPortLightEffectsRandomizeMetadata;
				if ((meta == null) || (meta.EndIndex < meta.StartIndex))
					return;

				int start = meta.IncludeAll ? 0 : Math.Min(meta.StartIndex, PointCount);
				int end = meta.IncludeAll ? Math.Max(PointCount - 1, 0) : Math.Min(meta.EndIndex, PointCount);
				if ((start > end) || (meta.Colors.Count == 0) || (meta.Rate == 0))
					return;

				int step = start;

				var pointIndexes = new int[(end - start) + 1];
				int pointIndex = 0;
				for (int i = start; i <= end; i++, pointIndex++)
					pointIndexes[pointIndex] = i;

				// The seed is the millisecond part of the clock, 0..999, so runs that start at the
				// same millisecond value pick the same colour sequence.
				var random = new Random(DateTime.Now.Millisecond);

				while (true) {
					// random.Next(0, Count) returns 0..Count-1, so any colour in the list can be
					// chosen, and all points take that same colour on each step.
					OnLightSimulatorColorChange(meta.Colors[random.Next(0, meta.Colors.Count)], pointIndexes, 0xFF, true);
					// step only counts iterations: the loop makes (end - start + 1) colour
					// changes, e.g. 5 for points 2..6, and never indexes with it.
					step++;
					if (step > end)
						return;
					// The wait uses Rate rather than Duration, so the total length is (points - 1)
					// × Rate; for example, 5 points at 500 ms run about 2000 ms.
					if (ExitEvent.WaitOne(meta.Rate))
						return;
				}
			}
		}


	}
}
