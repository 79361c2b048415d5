using System;
using System.ComponentModel;

namespace Xlights
{
    /// <summary>
    /// This is a helper class to allow us to show start/end times for channels on the Controller pane of the Lights tab.
    /// </summary>
    internal class ChannelTimes : INotifyPropertyChanged
    {
        private DateTime _start;
        private DateTime _end;
        private IControllerLightMetadata _metadata;
        private int _itemIndex;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Nothing checks that end is after start here; the 10 ms rule only applies to later
        /// EndTime changes.
        /// </summary>
        public ChannelTimes(DateTime start, DateTime end, IControllerLightMetadata metadata)
        {
            _start = start;
            _end = end;
            _metadata = metadata;
        }
        
        public DateTime StartTime
        {
            get { return _start; }
            set
            {
                // Skipping unchanged values keeps the display from redrawing when the same time is
                // set again.
                if (_start == value) return;
                _start = value;
                OnPropertyChanged("StartTime");
            }
        }

        public DateTime EndTime
        {
            get { return _end; }
            set
            {
                // Rejects any end time less than 10 ms after the current start, so an entry always
                // spans at least 10 ms. Only this setter checks it; StartTime can still move past
                // EndTime.
                if (_end == value || (value.Subtract(_start).TotalMilliseconds < 10)) return;
                _end = value;
                OnPropertyChanged("EndTime");
            }
        }

        public IControllerLightMetadata Metadata
        {
            get { return _metadata; }
            set
            {
                if (_metadata == value) return;

                _metadata = value;
                OnPropertyChanged("Metadata");
            }
        }

        /// <summary>
        /// Since we'll be displaying a list of these guys, we'll this the list item # that this refers to
        /// so we can easily get to it when editing it to make the proper adjustments
        /// </summary>
        public int ItemIndex
        {
            get { return _itemIndex; }
            set { _itemIndex = value; }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Null when nothing is subscribed; raising without the check would throw.
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
