/*
 * Carries one on or off switch of a channel from Simulator to its ChangeChannelVisibility
 * handlers: which channel, which graphics, and, for an on switch, how long it lasts and its light
 * metadata. Simulator builds a new instance for each switch. Every property stays settable, so a
 * handler can change what later handlers receive.
 */
using DrawToolsLib;
using System;
using System.Collections.Generic;

namespace Xlights
{
    internal class ChangeChannelVisibilityArgs : EventArgs
    {
        #region Members

        private List<GraphicsBase> _graphics;
        private bool _powerOn;
        private TimeSpan _duration;
        private IControllerChannelMetadata _channelMetadata;
        private IControllerLightMetadata _lightMetadata;
        /// <summary>
        /// True only when the switch powers on and its light metadata names a simulator type. In
        /// that case Simulator has already started one simulator thread per graphic before it
        /// raises the event.
        /// </summary>
        private bool _customSimulatorController;

        #endregion

        #region Constructors

        public ChangeChannelVisibilityArgs(IControllerChannelMetadata channelMetadata, List<GraphicsBase> graphics, bool powerOn, TimeSpan duration, IControllerLightMetadata lightMetadata, bool customSimulatorController)
        {
            Graphics = graphics;
            PowerOn = powerOn;
            ChannelMetadata = channelMetadata;
            Duration = duration;
            LightMetadata = lightMetadata;
            CustomSimulatorController = customSimulatorController;
        }
        #endregion

        #region Properties

        /// <summary>
        /// This is the SimulatorChannel's own list object, not a copy, so changing it changes that
        /// channel's graphics.
        /// </summary>
        public List<GraphicsBase> Graphics
        {
            get { return _graphics; }
            set { _graphics = value; }
        }

        public bool PowerOn
        {
            get { return _powerOn; }
            set { _powerOn = value; }
        }

        /// <summary>
        /// For power-off switches, Simulator passes zero here and null as LightMetadata.
        /// </summary>
        public TimeSpan Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        public IControllerChannelMetadata ChannelMetadata
        {
            get { return _channelMetadata; }
            set { _channelMetadata = value; }
        }

        public IControllerLightMetadata LightMetadata
        {
            get { return _lightMetadata; }
            set { _lightMetadata = value; }
        }

        public bool CustomSimulatorController
        {
            get { return _customSimulatorController; }
            set { _customSimulatorController = value; }
        }
        
        #endregion
    }
}
