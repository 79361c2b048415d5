using DrawToolsLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Xlights
{
    /// <summary>
    /// Plays channel on/off times against one stopwatch, one thread per channel, and launches
    /// add-on light simulators when a timed item carries one.
    /// </summary>
    internal class Simulator
    {
        #region Members

        private ManualResetEvent _exitEvent;
        private List<SimulatorChannel> _channels = new List<SimulatorChannel>();
        private object _syncObject = new object();
        private Stopwatch _timer = new Stopwatch();
        /// <summary>
        /// Keys are the threads currently running a light simulator, each added as it is started;
        /// Cancel drains this set, and each entry is removed by its own thread when it finishes or
        /// by Cancel once it joined or aborted it.
        /// </summary>
        private Dictionary<Thread, DateTime> _lightSimulatorThreads = new Dictionary<Thread, DateTime>();
        private CountdownEvent _countDownEvent;
        private int _startInterval;
        /// <summary>
        /// Milliseconds Cancel waits for each simulator thread before aborting it.
        /// </summary>
        private const int JOIN_TIMEOUT = 100;

        struct LightSimulatorThreadArgs
        {
            public Type LightSimulator;
            public GraphicsBase Graphics;
            public IControllerLightMetadata LightMetadata;
            public ushort PointCount;
            public TimeSpan Duration;

            public LightSimulatorThreadArgs(Type lightSimulator, GraphicsBase graphics, IControllerLightMetadata lightMetadata, ushort pointCount, TimeSpan duration)
            {
                LightSimulator = lightSimulator;
                Graphics = graphics;
                LightMetadata = lightMetadata;
                PointCount = pointCount;
                Duration = duration;
            }
        }

        #endregion

        #region Events

        public event EventHandler<ChangeChannelVisibilityArgs> ChangeChannelVisibility;
        public event EventHandler<LightSimulatorColorChangeEventArgs> ChangeSimulatorChannelVisibility;

        #endregion

        #region Constructor

        public Simulator(IEnumerable<SimulatorItem> simulatorItems, IEnumerable<Channel> channels, int startInterval)
        {
            // The settings delay shifts the interval the channels below are built from.
            _startInterval = startInterval + Properties.Settings.Default.SimulationDelay;

            // In case channels was a filter
            int channelIndex = -1;
            foreach (Channel channel in channels)
            {
                channelIndex++;
                if (channel.Items.Count == 0) continue;
                _channels.Add(new SimulatorChannel(channelIndex, channel, _startInterval));
            }

            if (simulatorItems != null)
            {
                foreach (SimulatorItem simulatorItem in simulatorItems)
                {
                    // Assign graphics to the appropriate channel.  This is a one-to-many relationship - one graphic graphic to many channels
                    foreach (SimulatorChannel simChannel in _channels)
                    {
                        if (simulatorItem.Channel == simChannel.Channel)
                            simChannel.Graphics.Add(simulatorItem.Graphics);
                    }
                }
            }

            // Finally, cull channels that have no graphics assigned - we can't do anything with them
            for (int pos = _channels.Count - 1; pos >= 0; pos--)
            {
                if (_channels[pos].Graphics.Count == 0)
                    _channels.RemoveAt(pos);
            }
        }

        #endregion

        #region Methods

        public void Start()
        {
            // A fresh exit event per run, made before the first light simulator below so that all
            // of them wait on the one Cancel sets; it is closed once all channel threads have
            // counted down.
            _exitEvent = new ManualResetEvent(false);
            // Double check that nothing should be initialized to high before starting the thread
            foreach (SimulatorChannel channel in _channels)
            {
                bool powerOn = false;
                TimeSpan duration = TimeSpan.Zero;
                IControllerLightMetadata lightMetadata = null;
                foreach (SimulatorTime time in channel.Times)
                {
                    if (time.StartTime == 0)
                    {
                        duration = time.Duration;
                        lightMetadata = time.LightMetadata;
                        powerOn = true;
                        break;
                    }
                }
                OnChangeChannelVisibility(channel.Channel.ChannelMetadata, channel.Graphics, powerOn, duration, lightMetadata);
            }

            Thread thread = new Thread(ManagerThread);
            thread.Start();
        }

        public void Cancel()
        {
            try
            {
                if (_exitEvent != null)
                {
                    _exitEvent.Set();
                    // Take one thread at a time under the lock, then join outside it, because the
                    // thread removes itself under the same lock when it exits.
                    while (true)
                    {
                        Thread thread = null;
                        lock (_lightSimulatorThreads)
                        {
                            if (_lightSimulatorThreads.Count == 0)
                                break;

                            IEnumerator<Thread> enumerator = _lightSimulatorThreads.Keys.GetEnumerator();
                            enumerator.MoveNext();
                            thread = enumerator.Current;
                        }
                        // Threads can unregister themselves while we're trying to exit.                    
                        if (thread != null && !thread.Join(JOIN_TIMEOUT))
                            thread.Abort();
                        // A thread aborted before its simulator began cannot remove itself.
                        lock (_lightSimulatorThreads)
                            _lightSimulatorThreads.Remove(thread);
                    }
                }
            }
            catch { }
        }

        private void ManagerThread()
        {
            // One count per channel thread; each thread signals exactly once, on exit or on
            // completion, so Wait returns only when all are done.
            _countDownEvent = new CountdownEvent(_channels.Count);
            _timer.Reset();
            _timer.Start();
            for (int index = 0; index < _channels.Count; index++)
                new Thread(ChannelThread).Start(index);

            _countDownEvent.Wait();
            _timer.Stop();
            // Light simulators may outlive the last item and still wait on the event: stop them first.
            Cancel();
            _exitEvent.Close();
            _exitEvent = null;
        }

        private void ChannelThread(object stateInfo)
        {
            int index = (int)stateInfo;
            long duration;
            int timePos = 0;

            while (timePos < _channels[index].Times.Count)
            {
                // We skip the first "on" time if the first value is zero because we've already processed it
                if (timePos > 0 || (timePos == 0 && _channels[index].Times[timePos].StartTime > 0))
                {
                    // Times are milliseconds from the playback start, so the wait is the gap still
                    // left on the shared stopwatch; a late start waits zero.
                    duration = _channels[index].Times[timePos].StartTime - _timer.ElapsedMilliseconds;
                    if (_exitEvent.WaitOne((duration < 0) ? 0 : (int)duration))
                    {
                        _countDownEvent.Signal();
                        return;
                    }
                    OnChangeChannelVisibility(_channels[index].Channel.ChannelMetadata, _channels[index].Graphics, true, _channels[index].Times[timePos].Duration, _channels[index].Times[timePos].LightMetadata);
                }

                duration = _channels[index].Times[timePos].EndTime - _timer.ElapsedMilliseconds;
                // For a later item whose end already passed, the off event is skipped; the first
                // item always gets its off event, even if late.
                if (duration <= 0 && timePos > 0)
                {
                    // The end time has already passed
                }
                else
                {
                    if (_exitEvent.WaitOne((duration < 0) ? 0 : (int)duration))
                    {
                        _countDownEvent.Signal();
                        return;
                    }
                    OnChangeChannelVisibility(_channels[index].Channel.ChannelMetadata, _channels[index].Graphics, false, TimeSpan.Zero, null);
                }
                timePos++;
            }
            _countDownEvent.Signal();
        }

        private void OnChangeChannelVisibility(IControllerChannelMetadata channelMetadata, List<GraphicsBase> graphics, bool powerOn, TimeSpan duration, IControllerLightMetadata lightMetadata)
        {
            if (ChangeChannelVisibility == null)
                return;

            bool customSimulatorController = false;
            // Only power-on events with a simulator type start simulators, one background thread
            // per graphic, so Cancel can join it and abort only its own thread.
            if (powerOn && lightMetadata != null && lightMetadata.LightSimulator != null)
            {
                customSimulatorController = true;
                ushort pointCount;
                LightSimulatorThreadArgs threadArgs;
                foreach (GraphicsBase graphic in graphics)
                {
                    pointCount = 0;
                    // Only multi-point lines report a point count; other graphics give zero. The
                    // cast truncates above 65535 points.
                    if (graphic is GraphicsMultiPointLine)
                        pointCount = (ushort)(graphic as GraphicsMultiPointLine).GetPoints().Length;

                    threadArgs = new LightSimulatorThreadArgs(lightMetadata.LightSimulator, graphic, lightMetadata, pointCount, duration);
                    var thread = new Thread(LaunchSimulatorThread) { IsBackground = true };
                    lock (_lightSimulatorThreads)
                    {
                        _lightSimulatorThreads[thread] = DateTime.Now;
                        thread.Start(threadArgs);
                    }
                }
            }

            // CustomSimulatorController tells handlers that simulators are driving these graphics'
            // colours.
            ChangeChannelVisibility(this, new ChangeChannelVisibilityArgs(channelMetadata, graphics, powerOn, duration, lightMetadata, customSimulatorController));
        }

        private void LaunchSimulatorThread(object stateInfo)
        {
            LightSimulatorThreadArgs threadArgs = (LightSimulatorThreadArgs)stateInfo;
            lock (_lightSimulatorThreads)
            {
                // Registered before the simulator is built so Cancel can find and abort it even
                // during construction.
                _lightSimulatorThreads[Thread.CurrentThread] = DateTime.Now;
            }
            LightSimulatorBase lightSimulator = null;
            try
            {
                // The type is created through its public parameterless constructor; a type not
                // derived from LightSimulatorBase is skipped.
                lightSimulator = Activator.CreateInstance(threadArgs.LightSimulator) as LightSimulatorBase;
                if (lightSimulator == null)
                    return;

                // The simulator waits on the same exit event as the channel threads, so Cancel
                // stops both.
                lightSimulator.ExitEvent = new ExitWaitHandle(_exitEvent);
                lightSimulator.Duration = threadArgs.Duration;
                lightSimulator.LightMetadata = threadArgs.LightMetadata;
                lightSimulator.PointCount = threadArgs.PointCount;
                lightSimulator.Graphics = threadArgs.Graphics;
                lightSimulator.LightSimulatorColorChange += new EventHandler<LightSimulatorColorChangeEventArgs>(simulator_LightSimulatorColorChange);
                lightSimulator.Execute();
            }
            catch (ThreadAbortException) { }
            finally
            {
                if (lightSimulator != null)
                    lightSimulator.LightSimulatorColorChange -= new EventHandler<LightSimulatorColorChangeEventArgs>(simulator_LightSimulatorColorChange);

                bool lockTaken = false;
                try
                {
                    // The lock-taken form makes sure the lock is released only when it was really
                    // acquired, even if an abort hits mid-enter.
                    Monitor.Enter(_lightSimulatorThreads, ref lockTaken);
                    _lightSimulatorThreads.Remove(Thread.CurrentThread);
                }
                finally
                {
                    if (lockTaken) Monitor.Exit(_lightSimulatorThreads);
                }
            }
        }

        private void simulator_LightSimulatorColorChange(object sender, LightSimulatorColorChangeEventArgs e)
        {
            if (ChangeSimulatorChannelVisibility != null)
                ChangeSimulatorChannelVisibility(this, e);
        }
        #endregion
    }
}
