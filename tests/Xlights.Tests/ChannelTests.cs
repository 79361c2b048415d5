/*
 * Checks that a clone carries none of the original Channel's event subscribers and that renaming
 * the clone leaves the original's Name untouched.
 */
using Xunit;

namespace Xlights.Tests
{
    public class ChannelTests
    {
        [Fact]
        public void AClonedChannelTellsNoneOfTheOriginalsListeners()
        {
            var channel = new Channel("Front");
            int changes = 0;
            channel.PropertyChanged += (s, e) => changes++;
            channel.PropertyChanging += (s, e) => changes++;

            var clone = (Channel)channel.Clone();
            clone.Name = "Roof";

            Assert.Equal(0, changes);
            Assert.Equal("Front", channel.Name);
        }
    }
}
