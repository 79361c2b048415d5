using System.ComponentModel;

namespace Xlights
{
    /// <summary>
    /// This is a helper class to allow us to add a checkbox to channels on the Controller pane of the Lights tab to control which
    /// ones we want to to be included when saving out the lights file
    /// </summary>
    internal class ChannelInclude : INotifyPropertyChanged
    {
        private bool _include;
        private Channel _channel;

        public event PropertyChangedEventHandler PropertyChanged;

        public ChannelInclude (Channel channel)
        {
            _channel = channel;
            // Every channel starts ticked, so a new list saves all channels until the user unticks
            // some.
            _include = true;
        }

        /// <summary>
        /// Read through to the wrapped channel on each get, so this throws if the wrapper was built
        /// with a null channel.
        /// </summary>
        public string Name
        {
            get { return _channel.Name;}
        }

        public bool Include
        {
            get { return _include; }
            set
            {
                // Returns early on an unchanged tick so bound checkboxes do not send needless
                // change notices.
                if (_include == value) return;
                _include = value;
                OnPropertyChanged("Include");
            }
        }

        public Channel Channel
        {
            get { return _channel; }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
