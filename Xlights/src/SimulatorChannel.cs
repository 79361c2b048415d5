/*
 * Turns a channel's items into a list of on-periods, in milliseconds measured from the simulation
 * start offset, trimmed so that they never overlap. Simulator builds one of these per non-empty
 * channel and fills Graphics afterwards. It drops the channel if no graphics were added, then
 * schedules switches from Times.
 */
using DrawToolsLib;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xlights
{
    internal class SimulatorChannel
    {
        #region Members

        private List<SimulatorTime> _times = new List<SimulatorTime>();
        /// <summary>
        /// Filled by Simulator after construction; this class never adds to it.
        /// </summary>
        private List<GraphicsBase> _graphics = new List<GraphicsBase>();
        private Channel _channel;
        /// <summary>
        /// Position among all the channels given to Simulator, empty ones included.
        /// </summary>
        private int _index;

        #endregion

        #region Constructors

        public SimulatorChannel(int index, Channel channel, double startInterval)
        {
            _channel = channel;
            _index = index;
            List<ChannelItem> itemsSorted = channel.Items.OrderBy(a => a.StartTime).ThenBy(b => b.EndTime).ToList();
            // The offset in milliseconds becomes a DateTime built from ticks, so item times can be
            // subtracted from it; for example, 1000 ms is 10,000,000 ticks.
            DateTime startTime = new DateTime((long)(TimeSpan.TicksPerMillisecond * startInterval));
            int x = 0;
            while (x < itemsSorted.Count)
            {
                if (itemsSorted[x].EndTime < startTime)
                {
                    // We're not interested in events before the start time
                }
                else
                {
                    // Example with a 1000 ms offset and items at 0.5–2 s and 1.5–3 s. The first
                    // becomes 0–1000 after clamping. The second starts at 500, is moved to 1000
                    // below, and becomes 1000–2000.
                    int thisStartTime = (Int32)itemsSorted[x].StartTime.Subtract(startTime).TotalMilliseconds;
                    if (thisStartTime < 0)
                        thisStartTime = 0;

                    int thisEndTime = (Int32)itemsSorted[x].EndTime.Subtract(startTime).TotalMilliseconds;

                    // An item ending exactly at the offset still gives a first entry of 0–0 here,
                    // while later zero-length entries are dropped.
                    if (_times.Count == 0)
                    {
                        // This is the first event
                        _times.Add(new SimulatorTime(thisStartTime, thisEndTime, new TimeSpan(0, 0, 0, 0, thisEndTime - thisStartTime), itemsSorted[x].Metadata));
                    }
                    else
                    {
                        // Potential overlap
                        if (_times[_times.Count - 1].EndTime >= thisStartTime)
                            thisStartTime = _times[_times.Count - 1].EndTime;

                        // An item that ends within the one before adds no time of its own, and
                        // nothing to switch off.
                        if (thisStartTime < thisEndTime)
                            _times.Add(new SimulatorTime(thisStartTime, thisEndTime, new TimeSpan(0, 0, 0, 0, thisEndTime - thisStartTime), itemsSorted[x].Metadata));
                    }
                }
                x += 1;
            }
        }

        #endregion

        #region Properties

        public List<SimulatorTime> Times
        {
            get
            {
                return _times;
            }
        }

        public List<GraphicsBase> Graphics
        {
            get
            {
                return _graphics;
            }
        }

        public Channel Channel
        {
            get
            {
                return _channel;
            }
        }

        public int Index
        {
            get
            {
                return _index;
            }
        }

        #endregion
    }
}
