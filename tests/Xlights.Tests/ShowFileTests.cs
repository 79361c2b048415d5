/*
 * Tests saving and reopening a show through ViewModel's CreateSimulationFile, WriteSimulationFile
 * and ReadSimulationFile. It also checks how RecentFile shortens long paths. xUnit builds a new
 * instance for each test, so every test writes its own temp file, which Dispose deletes. The
 * nested TestLight, Shade and ShadeConverter types model light metadata with a value that can only
 * be stored as text through a TypeConverter, plus a property that is meant to be left out.
 */
using Midi;
using MidiController;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using Xlights.Utilities;
using Xunit;

namespace Xlights.Tests
{
    public class ShowFileTests : IDisposable
    {
        /// <summary>
        /// Path.GetTempFileName creates the empty file at once, so Dispose always has a file to
        /// delete.
        /// </summary>
        readonly string _path = Path.GetTempFileName();

        public void Dispose()
        {
            File.Delete(_path);
        }

        static DateTime Ms(int milliseconds)
        {
            // The int is promoted to long before multiplying, so there is no overflow. Ms(1500) is
            // 15,000,000 ticks, which is 1.5 s after DateTime.MinValue.
            return new DateTime(milliseconds * TimeSpan.TicksPerMillisecond);
        }

        static ChannelItem Item(int start, int end, IControllerLightMetadata metadata)
        {
            // Metadata may be null here, which lets a test check that an item without metadata
            // reads back as null.
            var item = new ChannelItem(null, Ms(start)) { EndTime = Ms(end) };
            item.Metadata = metadata;
            return item;
        }

        [Fact]
        public void ChannelsItemsAndControllerSurviveSaveAndOpen()
        {
            var front = new Channel("Front") { ChannelMetadata = new MidiControllerChannelMetadata { Channel = Midi.Channel.Channel3, Pitch = Pitch.C4 } };
            front.Items.Add(Item(1500, 2750, new MidiControllerLightMetadata { Velocity = 90 }));
            front.Items.Add(Item(4000, 4200, null));
            var roof = new Channel("Roof") { Disabled = true };
            // Like the controller tests, this one needs an installed MIDI output device.
            var connection = new MidiControllerConnectionMetadata { Device = OutputDevice.InstalledDevices[0].Name };

            ViewModel.WriteSimulationFile(_path, ViewModel.CreateSimulationFile(new[] { front, roof }, new MidiControllerFactory(), connection));
            IControllerFactory factory;
            IControllerConnectionMetadata openedConnection;
            SimulationFile file = ViewModel.ReadSimulationFile(_path, out factory, out openedConnection);

            Assert.IsType<MidiControllerFactory>(factory);
            Assert.Equal(connection.Device, ((MidiControllerConnectionMetadata)openedConnection).Device);
            Assert.Equal(new[] { "Front", "Roof" }, file.Channels.Select(c => c.Name));
            Assert.True(file.Channels[1].Disabled);
            // Roof never set ChannelMetadata, so it must read back as null rather than as a
            // default instance.
            Assert.Null(file.Channels[1].ChannelMetadata);
            var channelMetadata = (MidiControllerChannelMetadata)file.Channels[0].ChannelMetadata;
            Assert.Equal(Midi.Channel.Channel3, channelMetadata.Channel);
            Assert.Equal(Pitch.C4, channelMetadata.Pitch);
            ChannelItem[] items = file.Channels[0].Items.ToArray();
            // Items are expected back in the order they were added, with start and end times
            // unchanged to the tick.
            Assert.Equal(new[] { Ms(1500), Ms(4000) }, items.Select(i => i.StartTime));
            Assert.Equal(new[] { Ms(2750), Ms(4200) }, items.Select(i => i.EndTime));
            Assert.Equal(90, ((MidiControllerLightMetadata)items[0].Metadata).Velocity);
            Assert.Null(items[1].Metadata);
        }

        [Fact]
        public void ShowOfAControllerThatIsNotLoadedOpensWithoutIt()
        {
            var file = ViewModel.CreateSimulationFile(new[] { new Channel("Front") }, null, null);
            // Names a factory type that is not loaded. Reading should still return the channels,
            // with a null factory and a null connection.
            file.ConnectionFactoryInterface = "Missing.ControllerFactory";
            ViewModel.WriteSimulationFile(_path, file);

            IControllerFactory factory;
            IControllerConnectionMetadata connection;
            SimulationFile opened = ViewModel.ReadSimulationFile(_path, out factory, out connection);

            Assert.Null(factory);
            Assert.Null(connection);
            Assert.Equal("Front", opened.Channels.Single().Name);
        }

        [Fact]
        public void AFileHoldingAnyOtherTypeIsNotRead()
        {
            var file = ViewModel.CreateSimulationFile(new[] { new Channel("Front") }, null, null);
            // Version is not a type the reader accepts, so the whole read is expected to throw
            // SerializationException.
            file.ConnectionProperties["Version"] = new Version(1, 2);
            ViewModel.WriteSimulationFile(_path, file);

            IControllerFactory factory;
            IControllerConnectionMetadata connection;
            Assert.Throws<SerializationException>(() => ViewModel.ReadSimulationFile(_path, out factory, out connection));
        }

        [Fact]
        public void ValuesTheFormatterCannotWriteAreKeptAsTextAndNonSerializableOnesLeftOut()
        {
            var channel = new Channel("Front");
            // Shade and List<Shade> can only be written as converter text, and Cached is marked to
            // be left out.
            channel.Items.Add(Item(0, 100, new TestLight { Shade = new Shade(7), Shades = new List<Shade> { new Shade(1), new Shade(2) }, Cached = "x" }));

            ViewModel.WriteSimulationFile(_path, ViewModel.CreateSimulationFile(new[] { channel }, null, null));
            IControllerFactory factory;
            IControllerConnectionMetadata connection;
            ChannelItem item = ViewModel.ReadSimulationFile(_path, out factory, out connection).Channels[0].Items[0];
            var light = (TestLight)item.Metadata;

            // The marked property must be missing from the item's saved property dictionary and
            // must come back null.
            Assert.False(item.ChannelItemProperties.ContainsKey("Cached"));
            Assert.Null(light.Cached);
            // Shade and each list element are expected back through ShadeConverter's text form
            // ("7", then "1" and "2").
            Assert.Equal(7, light.Shade.Level);
            Assert.Equal(new[] { 1, 2 }, light.Shades.Select(s => s.Level));
        }

        [Fact]
        public void RecentFilesOverSixtyCharactersShowTheRootAndTheFileName()
        {
            string root = Path.GetPathRoot(Path.GetTempPath());
            // On a root such as C:\, this path is 67 characters, over sixty, so only the root,
            // "...\" and "show.seq" are expected. The short path is 23 characters and is shown
            // whole.
            string longPath = Path.Combine(root, "Light shows", "Christmas 2026", "Front of the house", "Roof line", "show.seq");
            string shortPath = Path.Combine(root, "Light shows", "show.seq");

            Assert.Equal(root + @"...\show.seq", new RecentFile(longPath).ToString());
            Assert.Equal(shortPath, new RecentFile(shortPath).ToString());
        }

        public class TestLight : IControllerLightMetadata
        {
            public Type LightSimulator { get { return null; } }
            /// <summary>
            /// MemberwiseClone is shallow, so a clone shares the same Shades list as the original.
            /// </summary>
            public object Clone() { return MemberwiseClone(); }
            public Shade Shade { get; set; }
            public List<Shade> Shades { get; set; }
            /// <summary>
            /// Marks Cached to be left out of the saved file.
            /// </summary>
            [NonSerializable]
            public string Cached { get; set; }
        }

        /// <summary>Like a WPF Color: not serializable, written and read through its converter.</summary>
        [TypeConverter(typeof(ShadeConverter))]
        public struct Shade
        {
            public Shade(int level) { Level = level; }
            public int Level { get; private set; }
        }

        public class ShadeConverter : TypeConverter
        {
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                // Only string input is accepted, matching the text that ConvertTo produces.
                return sourceType == typeof(string);
            }

            public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
            {
                // int.Parse throws on text that is not a number in the given culture.
                return new Shade(int.Parse((string)value, culture));
            }

            public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
            {
                // Always returns Level as text, whatever destinationType is asked for.
                return ((Shade)value).Level.ToString(culture);
            }
        }
    }
}
