/*
 * Holds one channel with a display name and tracks its power state and duration for binding. Only
 * PowerOn and Duration raise PropertyChanged, and only when their value actually changes. Name and
 * Channel change silently.
 */
using System;
using System.ComponentModel;

namespace Xlights.Controls
{
    class ChannelTest : INotifyPropertyChanged
    {
        #region Implimentation of INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion


        private bool _powerOn;
        /// <summary>
        /// Starts at DateTime.MinValue, so assigning any other value raises the first Duration
        /// notification.
        /// </summary>
        private DateTime _duration = DateTime.MinValue;
        private String _name;
        private Channel _channel;

        public ChannelTest(Channel channel, String name, bool powerOn)
        {
            Channel = channel;
            Name = name;
            // The setter compares against the default false, so passing true raises a notification
            // that no subscriber can receive yet.
            PowerOn = powerOn;
        }

        public String Name { get { return _name; } set { _name = value; } }
        public Channel Channel { get { return _channel; } private set { _channel = value; } }

        public bool PowerOn
        {
            get { return _powerOn; }
            set
            {
                // Returning early keeps an unchanged assignment from raising a notification.
                if (_powerOn == value) return;

                _powerOn = value;
                OnPropertyChanged("PowerOn");
            }
        }

        public DateTime Duration
        {
            get { return _duration; }
            set
            {
                if (_duration == value) return;

                _duration = value;
                OnPropertyChanged("Duration");
            }
        }

        #region Implimentation of INotifyPropertyChanged abstract

        private void OnPropertyChanged(String propertyName)
        {
            // The event is null until a handler is attached, so the check skips raising it.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
