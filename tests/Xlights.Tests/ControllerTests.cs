using Midi;
using MidiController;
using SerialPortController;
using System.ComponentModel;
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
            Assert.False(factory.IsValidConnection(new MidiControllerConnectionMetadata { Device = installed.ToUpper() }));
            Assert.False(factory.IsValidConnection(new MidiControllerConnectionMetadata()));
            Assert.False(factory.IsValidConnection(null));
            Assert.False(factory.IsValidConnection(new SerialPortControllerConnectionMetadata()));
        }

        [Fact]
        public void MetadataTextsComeFromThePlugInResources()
        {
            PropertyDescriptor pitch = TypeDescriptor.GetProperties(typeof(MidiControllerChannelMetadata))["Pitch"];

            Assert.Equal("MIDI Note (NT)", pitch.DisplayName);
            Assert.Equal("Channel", pitch.Category);
            Assert.Equal("MIDI Controller", new MidiControllerFactory().DisplayName);
            Assert.Equal("Serial Port", new SerialPortControllerFactory().DisplayName);
        }
    }
}
