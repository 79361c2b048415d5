using DrawToolsLib;
using System;
using System.Collections.Generic;
using System.Windows.Media;

namespace Xlights
{
    /// <summary>
    /// Base for add-on light simulators; the host fills the properties before calling Execute on a
    /// thread of its own.
    /// </summary>
    public abstract class LightSimulatorBase
    {
        #region Members

        private GraphicsBase _graphics;
        private TimeSpan _duration;
        private IControllerLightMetadata _lightMetadata;
        private ushort _pointCount;
        /// <summary>
        /// Set from the host's exit event; Execute should wait on it so Cancel can end the
        /// simulation.
        /// </summary>
        private IExitWaitHandle _exitEvent;

        #endregion

        #region Events

        internal event EventHandler<LightSimulatorColorChangeEventArgs> LightSimulatorColorChange;

        #endregion

        #region Properties

        internal GraphicsBase Graphics
        {
            get { return _graphics; }
            set { _graphics = value; }
        }

        public TimeSpan Duration
        {
            get { return _duration; }
            internal set { _duration = value; }
        }

        public IControllerLightMetadata LightMetadata
        {
            get { return _lightMetadata; }
            internal set { _lightMetadata = value; }
        }

        public ushort PointCount
        {
            get { return _pointCount; }
            internal set { _pointCount = value; }
        }

        public IExitWaitHandle ExitEvent
        {
            get { return _exitEvent; }
            internal set { _exitEvent = value; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Runs on a thread of its own; returning ends the simulation and unhooks the colour event.
        /// </summary>
        public abstract void Execute();

        /// <summary>
        /// Raises a colour change for this simulator's graphic; pointIndexes selects points of a
        /// multi-point line.
        /// </summary>
        protected void OnLightSimulatorColorChange(Color color, IEnumerable<int> pointIndexes, byte brightness, bool turnNonIndexedOff)
        {
            if (LightSimulatorColorChange != null)
                LightSimulatorColorChange(this, new LightSimulatorColorChangeEventArgs(Graphics, color, pointIndexes, brightness, turnNonIndexedOff));
        }

        #endregion
    }
}
