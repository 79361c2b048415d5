/*
 * Tests the MIDI and serial-port controller factories. The checks cover which connection metadata
 * each factory accepts, how MIDI light metadata is created and range-checked, and the display
 * texts that descriptors and factories report. The MIDI connection test reads InstalledDevices[0],
 * so it needs at least one MIDI output device on the machine.
 */
using Midi;
using MidiController;
using SerialPortController;
using System.ComponentModel;
using System.Linq;
using Xunit;

namespace Xlights.Tests
{
    public class ControllerTests
    {
        [Fact]
        public void MidiConnectionIsValidOnlyForAnInstalledDevice()
        {
            var factory = new MidiControllerFactory();
            string installed = OutputDevice.InstalledDevices[0].Name;

            Assert.True(factory.IsValidConnection(new MidiControllerConnectionMetadata { Device = installed }));
            // The device name must match exactly, so an upper-cased copy of it is expected to be
            // rejected.
            Assert.False(factory.IsValidConnection(new MidiControllerConnectionMetadata { Device = installed.ToUpper() }));
            // Empty metadata, null and the serial factory's metadata type are all expected to be
            // rejected.
            Assert.False(factory.IsValidConnection(new MidiControllerConnectionMetadata()));
            Assert.False(factory.IsValidConnection(null));
            Assert.False(factory.IsValidConnection(new SerialPortControllerConnectionMetadata()));
        }

        [Fact]
        public void SerialConnectionIsValidOnlyForAPresentPort()
        {
            var factory = new SerialPortControllerFactory();

            // Relies on no port of this name being present on the test machine.
            Assert.False(factory.IsValidConnection(new SerialPortControllerConnectionMetadata { Port = "COM99" }));
            Assert.False(factory.IsValidConnection(new MidiControllerConnectionMetadata()));
        }

        [Fact]
        public void MidiLightsAreNotesOfAVelocityUpTo127()
        {
            var factory = new MidiControllerFactory();
            // Single() fails the test unless the factory reports exactly one light metadata type.
            var light = (MidiControllerLightMetadata)factory.CreateControllerLightMetadata(factory.GetControllerLightMetadataTypes().Single());

            // A note-on of velocity 0 is a note-off: a new light must come on.
            Assert.InRange(light.Velocity, 1, 127);
            light.Velocity = 100;
            // 128 is outside the accepted range of 1 to 127, so the setter is expected to ignore
            // it and keep 100.
            light.Velocity = 128;
            Assert.Equal(100, light.Velocity);
            // A type that is not a light metadata type yields null rather than an instance.
            Assert.Null(factory.CreateControllerLightMetadata(typeof(MidiControllerChannelMetadata)));
        }

        [Fact]
        public void MetadataTextsComeFromThePlugInResources()
        {
            PropertyDescriptor pitch = TypeDescriptor.GetProperties(typeof(MidiControllerChannelMetadata))["Pitch"];

            // Exact string comparisons: editing the display texts or categories means updating
            // these expectations.
            Assert.Equal("MIDI Note (NT)", pitch.DisplayName);
            Assert.Equal("Channel", pitch.Category);
            Assert.Equal("MIDI Controller", new MidiControllerFactory().DisplayName);
            Assert.Equal("Serial Port", new SerialPortControllerFactory().DisplayName);
        }
    }
}
