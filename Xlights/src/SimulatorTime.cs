/*
 * Holds one on-period of a simulator channel: start and end in milliseconds from the simulation
 * start, its length, and the light metadata of the item behind it. Nothing here keeps Duration
 * equal to EndTime minus StartTime; SimulatorChannel is what sets them that way. Simulator
 * switches on an entry with StartTime 0 in Start, before the channel threads run.
 */
using System;

namespace Xlights
{
    internal class SimulatorTime
    {
        #region Members

        private Int32 _start;
        private Int32 _end;
        private TimeSpan _duration;
        private IControllerLightMetadata _metadata;

        #endregion

        #region Constructors

        public SimulatorTime(Int32 start, Int32 end, TimeSpan duration, IControllerLightMetadata metadata)
        {
            StartTime = start;
            EndTime = end;
            Duration = duration;
            LightMetadata = metadata;
        }

        #endregion

        #region Properties

        public Int32 StartTime
        {
            get { return _start; }
            set { _start = value; }
        }

        public Int32 EndTime
        {
            get { return _end; }
            set { _end = value; }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        public IControllerLightMetadata LightMetadata
        {
            get { return _metadata; }
            set { _metadata = value; }
        }

        #endregion
    }
}
