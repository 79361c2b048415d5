/*
 * Acts as the entry point the host uses to build a serial port controller: fresh connection and
 * channel metadata, the controller itself, and the four light-effect metadata types with their
 * instances. It can also tell whether a connection's port currently exists, without opening that
 * port.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Ports;

using Xlights;
using Xceed.Wpf.Toolkit.PropertyGrid;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;

namespace SerialPortController
{
    [ControllerDisplayName(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Controller_Name"),
    ControllerDescription(typeof(global::SerialPortController.Properties.Resources), "SerialPort_Controller_Description")]
    public class SerialPortControllerFactory : IControllerFactory
    {
        public IControllerConnectionMetadata CreateControllerMetadata()
        {
            return new SerialPortControllerConnectionMetadata();
        }

        public IController CreateController(IControllerConnectionMetadata connectionInfo)
        {
            return new SerialPortController(connectionInfo);
        }

        public IControllerChannelMetadata CreateControllerChannelMetadata()
        {
            return new SerialPortControllerChannelMetadata();
        }

        /// <summary>
        /// Each type listed here also needs a branch in CreateControllerLightMetadata; without one,
        /// creating that type yields null.
        /// </summary>
        public IEnumerable<Type> GetControllerLightMetadataTypes()
        {
            return new Type[]
            {
                typeof(SerialPortLightEffectsSweepMetadata),
                typeof(SerialPortLightEffectsToggleMetadata),
                typeof(SerialPortLightEffectsDissolveMetadata),
                typeof(SerialPortLightEffectsRandomizeMetadata)
            };
        }

        public IControllerLightMetadata CreateControllerLightMetadata(Type t)
        {
            if (t == typeof(SerialPortLightEffectsSweepMetadata))
                return new SerialPortLightEffectsSweepMetadata();
            if (t == typeof(SerialPortLightEffectsToggleMetadata))
                return new SerialPortLightEffectsToggleMetadata();
            if (t == typeof(SerialPortLightEffectsDissolveMetadata))
                return new SerialPortLightEffectsDissolveMetadata();
            if (t == typeof(SerialPortLightEffectsRandomizeMetadata))
                return new SerialPortLightEffectsRandomizeMetadata();
            // Unknown types, null included, give null rather than an exception.
            return null;
        }

        public string DisplayName
        {
            get { return global::SerialPortController.Properties.Resources.SerialPort_DisplayName; }
        }

        public bool IsValidConnection(IControllerConnectionMetadata connectionInfo)
        {
            if ((connectionInfo == null) || !(connectionInfo is SerialPortControllerConnectionMetadata))
                return false;

            // This only checks that the named port is present right now; whether it opens and
            // echoes is tested by SerialPortController.ValidConnection.
            var portNames = SerialPort.GetPortNames();
            var sname = (connectionInfo as SerialPortControllerConnectionMetadata).Port;
            foreach (var p in portNames) {
                // string.Compare here is case- and culture-sensitive. A null Port compares unequal
                // to every name and so yields false, as does a machine with no ports.
                if (string.Compare(sname, p) == 0)
                    return true;
            }

            return false;
        }
    }
}
