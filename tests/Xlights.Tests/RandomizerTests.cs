/*
 * Tests the Randomizer through its SwitchChannel event, in in-order mode and in random mode. Every
 * run writes the process-wide Settings.Default values, so those values stay set for later code in
 * the same process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Xlights.Properties;
using Xunit;

namespace Xlights.Tests
{
    public class RandomizerTests
    {
        /// <summary>The switches seen until Stop returned.</summary>
        static List<SwitchChannelEventArgs> Run(bool random, int channelCount, int switches)
        {
            Settings.Default.RandomizerIsRandom = random;
            Settings.Default.RandomizerInterval = 0.005;
            var seen = new List<SwitchChannelEventArgs>();
            using (var randomizer = new Randomizer())
            {
                // The lock is there because the event may be raised off the test thread.
                randomizer.SwitchChannel += (s, e) => { lock (seen) seen.Add(e); };
                Assert.True(randomizer.Start(channelCount));
                var watch = Stopwatch.StartNew();
                // Polls until enough switches arrive or 5 seconds pass. More events than requested
                // can land before Stop, which is why callers use Take or check for at least the
                // count.
                while (watch.ElapsedMilliseconds < 5000 && seen.Count < switches)
                    Thread.Sleep(5);
                randomizer.Stop();
            }
            return seen;
        }

        [Fact]
        public void InOrderEachChannelComesOnBeforeThePreviousGoesOffAndTheOrderWraps()
        {
            // With 3 channels, two channels are lit at a time. Each new channel comes on before
            // the older one goes off (0+, 1+, 0-), and after channel 2 the order wraps back to 0.
            var seen = Run(false, 3, 9).Take(9).Select(e => e.Channel + (e.PowerOn ? "+" : "-"));

            Assert.Equal(new[] { "0+", "1+", "0-", "2+", "1-", "0+", "2-", "1+", "0-" }, seen);
        }

        [Fact]
        public void RandomSwitchesStayInsideTheChannelCount()
        {
            var seen = Run(true, 4, 40);

            Assert.True(seen.Count >= 40);
            Assert.All(seen, e => Assert.InRange(e.Channel, 0, 3));
        }

        [Fact]
        public void ARandomPickOfTheLitChannelLeavesItOn()
        {
            // With one channel every pick is channel 0, so every event is expected to switch it on
            // and none to switch it off.
            var seen = Run(true, 1, 5);

            Assert.True(seen.Count >= 5);
            Assert.All(seen, e => Assert.True(e.PowerOn));
        }

        [Fact]
        public void StopEndsTheSwitching()
        {
            var seen = Run(false, 2, 3);
            int count = seen.Count;
            // Run has already stopped and disposed the randomizer, so any switch arriving during
            // this 50 ms wait would grow the list and fail the test.
            Thread.Sleep(50);

            Assert.Equal(count, seen.Count);
        }

        [Fact]
        public void NoChannelsStartNothing()
        {
            using (var randomizer = new Randomizer())
            {
                bool switched = false;
                randomizer.SwitchChannel += (s, e) => switched = true;

                // Start with zero channels reports failure, and no switch may follow.
                Assert.False(randomizer.Start(0));
                Thread.Sleep(20);
                Assert.False(switched);
            }
        }
    }
}
