/*
 * Holds edit state for channel items: a selected list with its channel, and an edit buffer with
 * its channel, plus CanPaste and HasSelection flags that raise PropertyChanged only when their
 * value changes. Nothing here sets the flags from the collections, so callers must update them.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace Xlights {
    class EditManager  : INotifyPropertyChanged{

        #region private members

        private bool _hasSelection = false;
        private bool _canPaste = false;
        private List<ChannelItem> _selectedChannelItems;
        /// <summary>
        /// Starts empty, while the selected list stays null until assigned.
        /// </summary>
        private ObservableCollection<ChannelItem> _editChannelItems = new ObservableCollection<ChannelItem>();
        private Channel _selectedChannel;
        private Channel _editChannel;

        #endregion

        #region notification code

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        public bool CanPaste {
            get { return _canPaste; }
            set {
                // Returning early on an equal value means a repeated assignment raises no event.
                if (_canPaste == value) return;
                _canPaste = value;
                OnPropertyChanged("CanPaste");
            }
        }

        public bool HasSelection {
            get { return _hasSelection; }
            set {
                if (_hasSelection == value) return;
                _hasSelection = value;
                OnPropertyChanged("HasSelection");
            }
        }

        public List<ChannelItem> SelectedChannelItems {
            get { return _selectedChannelItems; }
            // Stores the given reference; replacing it raises no notification.
            set { _selectedChannelItems = value; }
        }

        public ObservableCollection<ChannelItem> EditChannelItems {
            get { return _editChannelItems; }
            set { _editChannelItems = value; }
        }
        public Channel SelectedChannel {
            get { return _selectedChannel; }
            set { _selectedChannel=value;}
        }

        public Channel EditChannel {
            get { return _editChannel; }
            set { _editChannel = value; }
        }
        private void OnPropertyChanged(string propertyName){
            // Null when nothing has subscribed, so the event fires only when a handler exists.
            if(PropertyChanged!=null)
                PropertyChanged(this,new PropertyChangedEventArgs(propertyName));
        }
    }
}
