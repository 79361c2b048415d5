/*
 * Cycles through channels on a background thread, raising SwitchChannel to light one channel at a
 * time, either in order or at random. Start reads the mode and interval from the settings and
 * starts the thread. Stop sets the shared exit event, waits briefly and then tears the thread
 * down. Dispose just calls Stop.
 */
using System;
using System.Linq;
using System.Timers;
using System.Threading;

namespace Xlights
{
    internal class Randomizer : IDisposable
    {

        #region Members

        bool _randomize;
        /// <summary>
        /// Seconds between switches. The thread multiplies this by 1000, so 1.5 gives a 1500 ms
        /// wait.
        /// </summary>
        double _changeInterval;
        Thread _switcherThread;
        private ManualResetEvent _exitEvent;
        int _channelCount;

        #endregion

        #region Events

        public event EventHandler<SwitchChannelEventArgs> SwitchChannel;

        #endregion

        #region Methods

        public bool Start(int channelCount)
        {
            _randomize = Xlights.Properties.Settings.Default.RandomizerIsRandom;
            _changeInterval = Xlights.Properties.Settings.Default.RandomizerInterval;
            _channelCount = channelCount;
            // With no channels, no thread starts and the caller gets false.
            if (_channelCount == 0)
                return false;

            _exitEvent = new ManualResetEvent(false);

            _switcherThread = new Thread(SwitcherThread);
            _switcherThread.Start();
            
            return true;
        }



        public void Stop()
        {
            if (_exitEvent != null)
            {
                _exitEvent.Set();
                if (_switcherThread != null)
                {
                    // Waits up to 500 ms for the thread to see the event; after that the thread is
                    // aborted.
                    if (!_switcherThread.Join(500))
                        _switcherThread.Abort();
                }
                _switcherThread = null;
                _exitEvent.Close();
                _exitEvent = null;
            }
        }

        private void SwitcherThread()
        {
            Random random = new Random(DateTime.Now.Millisecond);
            // -1 means no channel is lit yet. nextChannel also starts at -1, so the first ordered
            // pick is 0; with three channels the order is 0, 1, 2, then back to 0.
            int prevChannel = -1;
            int nextChannel = -1;
            while(true)
            {
                if (_randomize)
                    nextChannel = random.Next(0, _channelCount);
                else
                {
                    if (++nextChannel >= _channelCount)
                        nextChannel = 0;
                }

                // The new channel is switched on before the previous one is switched off, so there
                // is no gap with all lights dark. In random mode the same channel can be picked
                // twice, and then it stays on.
                OnSwitchChannel(nextChannel, true);

                if (prevChannel >= 0 && prevChannel != nextChannel)
                    OnSwitchChannel(prevChannel, false);

                prevChannel = nextChannel;

                // On exit the loop returns without an off switch, so as far as this class goes,
                // the last channel lit stays on.
                if (_exitEvent.WaitOne((int)(_changeInterval * 1000)))
                    return;
            }
        }

        /// <summary>
        /// Handlers run on the switcher thread, not on the thread that called Start.
        /// </summary>
        private void OnSwitchChannel(int channel, bool powerOn)
        {
            if (SwitchChannel != null)
                SwitchChannel(this, new SwitchChannelEventArgs(channel, powerOn));
        }

        public void Dispose()
        {
            Stop();
        }

        #endregion

    }

    /// <summary>
    /// Immutable pair: a channel index from 0 to channelCount - 1, and whether that channel turns
    /// on or off.
    /// </summary>
    internal class SwitchChannelEventArgs : EventArgs
    {
        #region Members

        private int _channel;
        private bool _powerOn;

        #endregion

        #region Constructors

        public SwitchChannelEventArgs(int channel, bool powerOn)
        {
            this.Channel = channel;
            this.PowerOn = powerOn;
        }
        #endregion

        #region Properties

        public int Channel
        {
            get { return _channel; }
            private set { _channel = value; }
        }

        public bool PowerOn
        {
            get { return _powerOn; }
            private set { _powerOn = value; }
        }

        #endregion
    }
}
