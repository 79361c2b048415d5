using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;

namespace Xlights
{
    /// <summary>
    /// Plays the show's sound file; lengths and positions in seconds. Used from the UI thread, where
    /// the position timer and the PlaybackStopped handler run.
    /// </summary>
    internal sealed class NAudioEngine : INotifyPropertyChanged, IDisposable
    {
        #region Members
        const int POSITION_INTERVAL = 50;

        private static NAudioEngine _instance;

        private readonly DispatcherTimer _positionTimer;
        private AudioFileReader _reader;
        private WaveOutEvent _output;
        private bool _stopRequested;
        private double _channelLength;
        private double _channelPosition;
        private bool _canPlay;
        private bool _canPause;
        private bool _canStop;
        private TimeSpan _selectionBegin;
        private TimeSpan _selectionEnd;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        private NAudioEngine()
        {
            _positionTimer = new DispatcherTimer();
            _positionTimer.Interval = TimeSpan.FromMilliseconds(POSITION_INTERVAL);
            _positionTimer.Tick += (s, e) => UpdatePosition();
        }

        #region Properties
        public static NAudioEngine Instance
        {
            get { return _instance ?? (_instance = new NAudioEngine()); }
        }

        public bool CanPlay
        {
            get { return _canPlay; }
            private set { SetField(ref _canPlay, value, "CanPlay"); }
        }

        public bool CanPause
        {
            get { return _canPause; }
            private set { SetField(ref _canPause, value, "CanPause"); }
        }

        public bool CanStop
        {
            get { return _canStop; }
            private set { SetField(ref _canStop, value, "CanStop"); }
        }

        public double ChannelLength
        {
            get { return _channelLength; }
            private set { SetField(ref _channelLength, value, "ChannelLength"); }
        }

        /// <summary>
        /// Setting it seeks (clamped to the length); while playing, the timer moves it along.
        /// </summary>
        public double ChannelPosition
        {
            get { return _channelPosition; }
            set
            {
                double position = Math.Max(0, Math.Min(value, _channelLength));
                if (_reader != null)
                    _reader.CurrentTime = TimeSpan.FromSeconds(position);
                SetPosition(position);
            }
        }

        public TimeSpan SelectionBegin
        {
            get { return _selectionBegin; }
            set { SetField(ref _selectionBegin, value, "SelectionBegin"); }
        }

        public TimeSpan SelectionEnd
        {
            get { return _selectionEnd; }
            set { SetField(ref _selectionEnd, value, "SelectionEnd"); }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Opens an mp3, wav or wma file. A file that cannot be opened or played throws, and the
        /// engine stays closed.
        /// </summary>
        public void OpenFile(string path)
        {
            CloseFile();

            AudioFileReader reader = new AudioFileReader(path);
            WaveOutEvent output = new WaveOutEvent();
            try
            {
                output.Init(reader);
            }
            catch
            {
                output.Dispose();
                reader.Dispose();
                throw;
            }

            output.PlaybackStopped += Output_PlaybackStopped;
            _reader = reader;
            _output = output;
            _stopRequested = false;

            ChannelLength = reader.TotalTime.TotalSeconds;
            SetPosition(0);
            SetState(true, false, false);
        }

        /// <summary>
        /// Position and length are back to 0 before the Can* flags drop, so a CanPlay listener
        /// never takes a closed file for a finished one.
        /// </summary>
        public void CloseFile()
        {
            _positionTimer.Stop();
            if (_output != null)
            {
                _output.PlaybackStopped -= Output_PlaybackStopped;
                _stopRequested = true;
                _output.Stop();
                _output.Dispose();
                _output = null;
            }
            if (_reader != null)
            {
                _reader.Dispose();
                _reader = null;
            }

            SetPosition(0);
            ChannelLength = 0;
            SetState(false, false, false);
        }

        public void Play()
        {
            if (_output == null || _output.PlaybackState == PlaybackState.Playing)
                return;

            // A finished track starts again from the beginning.
            if (_reader.Position >= _reader.Length || (_channelLength > 0 && _channelPosition >= _channelLength))
            {
                _reader.Position = 0;
                SetPosition(0);
            }

            _stopRequested = false;
            _output.Play();
            _positionTimer.Start();
            SetState(false, true, true);
        }

        public void Pause()
        {
            if (_output == null || _output.PlaybackState != PlaybackState.Playing)
                return;

            _output.Pause();
            _positionTimer.Stop();
            UpdatePosition();
            SetState(true, false, true);
        }

        public void Stop()
        {
            if (_output == null)
                return;

            _stopRequested = true;
            _output.Stop();
            _positionTimer.Stop();
            _reader.Position = 0;
            SetPosition(0);
            SetState(true, false, false);
        }

        public void Dispose()
        {
            CloseFile();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// CanPlay is set last: the player reacts to it and may open the next file right away.
        /// </summary>
        private void SetState(bool canPlay, bool canPause, bool canStop)
        {
            CanPause = canPause;
            CanStop = canStop;
            CanPlay = canPlay;
        }

        private void UpdatePosition()
        {
            if (_reader != null)
                SetPosition(Math.Min(_reader.CurrentTime.TotalSeconds, _channelLength));
        }

        private void SetPosition(double seconds)
        {
            SetField(ref _channelPosition, seconds, "ChannelPosition");
        }

        /// <summary>
        /// WaveOutEvent reports the stops asked for too (Stop); one nobody asked for and without an
        /// exception means the reader ran to its end.
        /// </summary>
        private void Output_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            if (!_positionTimer.Dispatcher.CheckAccess())
            {
                _positionTimer.Dispatcher.BeginInvoke(new EventHandler<StoppedEventArgs>(Output_PlaybackStopped), sender, e);
                return;
            }

            // A stop of a closed output, or one overtaken by a new Play, is stale.
            if (sender != _output || _output.PlaybackState != PlaybackState.Stopped)
                return;

            _positionTimer.Stop();
            if (e.Exception != null)
            {
                Trace.WriteLine("NAudioEngine: playback stopped: " + e.Exception.Message);
                UpdatePosition();
            }
            else if (_stopRequested)
                return;
            else
            {
                // At the end the position equals the length before CanPlay changes: the player's
                // auto-advance tests exactly that.
                SetPosition(_channelLength);
            }
            SetState(true, false, true);
        }

        private void SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
                return;
            field = value;
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
