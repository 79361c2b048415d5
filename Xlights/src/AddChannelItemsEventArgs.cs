using System;
using System.Collections.Generic;

namespace Xlights
{
    internal class AddChannelItemsEventArgs : EventArgs
    {
        #region Public Methods
        
        public AddChannelItemsEventArgs(List<AddChannelItem> items)
        {
            // Stores the caller's list as given, with no copy and no null check.
            Items = items;
        }

        #endregion
        
        #region Public Properties

        public List<AddChannelItem> Items { get; private set; }

        /// <summary>
        /// Used to allow users of the AddChannelItemsEventArgs class to add
        /// ChannelItems to specific channels.  It contains a ChannelItem 
        /// to be added, as well as the index of the Channel to add the 
        /// ChannelItem to.
        /// </summary>
        public class AddChannelItem
        {
            public AddChannelItem(ChannelItem channelItem, int channelIndex)
            {
                this.ChannelItem = channelItem;
                ChannelIndex = channelIndex;
            }

            public ChannelItem ChannelItem { get; private set; }

            public int ChannelIndex { get; private set; }
        }
        #endregion
    }
}
