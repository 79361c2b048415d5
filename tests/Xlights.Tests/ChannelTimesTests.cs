/*
 * Tests the minimum length that ChannelTimes enforces between start and end.
 */
using System;
using Xunit;

namespace Xlights.Tests
{
    public class ChannelTimesTests
    {
        static DateTime Ms(int milliseconds)
        {
            return new DateTime(milliseconds * TimeSpan.TicksPerMillisecond);
        }

        [Fact]
        public void ChannelTimesEndAtLeastTenMillisecondsAfterTheStart()
        {
            var times = new ChannelTimes(Ms(1000), Ms(2000), null);

            // With the start at 1000 ms, an end at 1009 ms (9 ms later) is refused, so EndTime
            // stays at 2000 ms. An end at 1010 ms (exactly 10 ms later) is accepted.
            times.EndTime = Ms(1009);
            Assert.Equal(Ms(2000), times.EndTime);
            times.EndTime = Ms(1010);
            Assert.Equal(Ms(1010), times.EndTime);
        }
    }
}
