/*
 * Defines the show model, both in memory and as saved: channels that hold timed items, simulator
 * items that link a graphic to a channel, a file object that bundles these for saving, and entries
 * for the playlist, notifications and recent files. Most setters do nothing when the new value
 * equals the old one; otherwise they raise a change event. Several also raise a changing event
 * before the field is written, so listeners can still read the old value. Channel and ChannelItem
 * are serializable, but their events and live metadata are excluded. ChannelItem keeps its
 * metadata's type name as a string, so the Metadata getter can rebuild an instance after loading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using Xlights.Controls;
using Xlights.Utilities;

namespace Xlights {
    /// <summary>
    /// A named channel that can be disabled, holding ChannelItems, a free-form property bag and
    /// optional controller metadata. Saving keeps the name, the disabled flag, the properties and
    /// the items but not the metadata, so a deserialized channel has a null ChannelMetadata.
    /// </summary>
    [Serializable()]
    class Channel : INotifyPropertyChanged, INotifyPropertyChanging, ICloneable {
        #region Property Changed Members
        /// <summary>
        /// The field: target puts NonSerialized on the event's delegate field, so subscribers are
        /// not written into the serialized data.
        /// </summary>
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged;
        [field: NonSerializedAttribute()]
        public event PropertyChangingEventHandler PropertyChanging;
        #endregion

        private bool _disabled;
        private String _name;
        [NonSerialized()]
        private IControllerChannelMetadata _channelMetadata;
        /// <summary>
        /// Keys are strings and values are untyped, so anything stored here must itself be
        /// serializable for the channel to be saved.
        /// </summary>
        private SerializableDictionary<string, object> _channelProperties;
        private ObservableCollection<ChannelItem> _items;

        /// <summary>
        /// The constructor gives Items and ChannelProperties non-null instances. Their setters are
        /// private, so only this class, in Clone, can swap them.
        /// </summary>
        public Channel(string name) {
            _name = name;
            Items = new ObservableCollection<ChannelItem>();
            ChannelProperties = new SerializableDictionary<string, object>();
        }

        public SerializableDictionary<string, object> ChannelProperties {
            get { return _channelProperties; }
            private set { _channelProperties = value; }
        }

        public IControllerChannelMetadata ChannelMetadata {
            get { return _channelMetadata; }
            set {
                // This is a reference comparison, so assigning the same instance raises nothing.
                // This setter raises only PropertyChanged and no changing event.
                if (_channelMetadata == value)
                    return;

                _channelMetadata = value;
                OnPropertyChanged("ChannelMetadata");
            }
        }
        public String Name {
            get { return _name; }
            set {
                // string.Compare accepts nulls, so setting null on a null name does nothing. It is
                // case-sensitive, so changing "show" to "Show" counts as a change and raises both
                // events.
                if (string.Compare(_name, value) == 0)
                    return;

                OnPropertyChanging("Name");
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public ObservableCollection<ChannelItem> Items {
            get { return _items; }
            private set { _items = value; }
        }

        public Boolean Disabled {
            get { return _disabled; }
            set {
                if (_disabled == value) {
                    return;
                }

                OnPropertyChanging("Disabled");
                _disabled = value;
                OnPropertyChanged("Disabled");
            }
        }

        public override string ToString() {
            return _name;
        }

        #region ICloneable Members
        public object Clone() {
            // MemberwiseClone copies the name and disabled flag by value, and every other field by
            // reference, until the lines below replace them.
            Channel channel = this.MemberwiseClone() as Channel;
            // MemberwiseClone copies references, so the item list and property dictionary are
            // replaced with fresh ones. Otherwise both channels would share one list. The clone
            // starts without the original's listeners.
            channel.PropertyChanged = null;
            channel.PropertyChanging = null;
            channel.Items = new ObservableCollection<ChannelItem>();
            channel.ChannelProperties = new SerializableDictionary<string, object>();
            // Metadata is cloned only when present; otherwise the copied reference is already
            // null. Setting it through the property raises PropertyChanged on the clone, which has
            // no listeners at this point because its events were cleared above.
            if(_channelMetadata != null)
                channel.ChannelMetadata = _channelMetadata.Clone() as IControllerChannelMetadata;

            // Each item is cloned in order through ChannelItem.Clone, so the two channels end up
            // with separate item objects.
            foreach(var item in Items)
                channel.Items.Add(item.Clone() as ChannelItem);

            return channel;
        }
        #endregion
        #region Event Members
        /// <summary>
        /// Each helper checks for subscribers first, because invoking an event that has none would
        /// throw a NullReferenceException.
        /// </summary>
        private void OnPropertyChanging(String propertyName) {
            if (PropertyChanging != null) {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }

        private void OnPropertyChanged(string propertyName) {
            if(PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }

    /// <summary>
    /// A time span on a channel, tied to a drawing Entity and to optional light metadata. Only the
    /// times, the property bag and the metadata type name are saved; the Entity and the metadata
    /// object are not.
    /// </summary>
    [Serializable()]
    class ChannelItem : INotifyPropertyChanged, INotifyPropertyChanging, ICloneable {
        #region Property Changed Members
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged;
        [field: NonSerializedAttribute()]
        public event PropertyChangingEventHandler PropertyChanging;
        #endregion

        private DateTime _startTime;
        private DateTime _endTime;
        [NonSerialized()]
        private IControllerLightMetadata _metadata = null;
        /// <summary>
        /// Holds the assembly-qualified type name of the non-serialized metadata, so the metadata's
        /// type survives a save and load.
        /// </summary>
        private String _metadataTypeInterface = null;
        [NonSerialized()]
        private Entity _entity;
        private SerializableDictionary<string, object> _channelItemProperties;

        public ChannelItem(Entity entity, DateTime start) {
            _entity = entity;
            // The assignment runs right to left: EndTime is set first, then StartTime takes the
            // same value. A new item therefore starts with zero length.
            StartTime = EndTime = start;
            ChannelItemProperties = new SerializableDictionary<string, object>();
        }

        /// <summary>
        /// StartTime and EndTime are set independently, and neither setter compares one with the
        /// other. Only PropertyChanged is raised, with no changing event.
        /// </summary>
        public DateTime StartTime {
            get { return _startTime; }
            set {
                if (_startTime == value) {
                    return;
                }

                _startTime = value;
                OnPropertyChanged("StartTime");
            }
        }

        public DateTime EndTime {
            get { return _endTime; }
            set {
                if (_endTime == value) {
                    return;
                }

                _endTime = value;
                OnPropertyChanged("EndTime");
            }
        }

        public SerializableDictionary<string, object> ChannelItemProperties {
            get { return _channelItemProperties; }
            private set { _channelItemProperties = value; }
        }

        /// <summary>
        /// When no instance is held, the getter tries to rebuild one from the stored type name and
        /// caches it, so later calls return that same object.
        /// </summary>
        public IControllerLightMetadata Metadata {
            get {
                if(_metadata != null)
                    return _metadata;
                else {
                    if (!string.IsNullOrEmpty(_metadataTypeInterface)) {
                        // Type.GetType returns null when the name cannot be resolved, and the
                        // getter then returns null. Activator builds the type through its public
                        // parameterless constructor, so a rebuilt object has default state rather
                        // than the values it had before saving. The "as" cast gives null if the
                        // type does not implement the interface.
                        Type type = Type.GetType(_metadataTypeInterface);
                        if(type != null)
                            _metadata = Activator.CreateInstance(type) as IControllerLightMetadata;
                    }

                    return _metadata;
                }
            }
            set {
                if (_metadata == value)
                    return;

                OnPropertyChanging("Metadata");
                _metadata = value;

                // The type name follows the field. Clearing the metadata also clears the name, so
                // the getter will not recreate an object.
                if (_metadata == null)
                    _metadataTypeInterface = null;
                else
                    _metadataTypeInterface = _metadata.GetType().AssemblyQualifiedName;
                OnPropertyChanged("Metadata");
            }
        }

        /// <summary>
        /// Unlike the other setters, this one has no equality check and raises no events.
        /// </summary>
        public Entity Entity {
            get { return _entity; }
            set {
                _entity = value;
            }
        }

        #region ICloneable Members
        public object Clone() {
            ChannelItem item = this.MemberwiseClone() as ChannelItem;
            // The clone starts without the original's listeners.
            item.PropertyChanged = null;
            item.PropertyChanging = null;
            // The clone gets its own Entity with the same left, top, width and height. Moving one
            // item's drawing therefore leaves the other where it is.
            item.Entity = new Entity(null);

            item.Entity.Bounds = new System.Windows.Rect(Entity.Bounds.Left,
                                                         Entity.Bounds.Top,
                                                         Entity.Bounds.Width,
                                                         Entity.Bounds.Height);
            // The clone starts with an empty property bag, so entries from the original are not
            // carried over.
            item.ChannelItemProperties = new SerializableDictionary<string, object>();
            // Setting Metadata through the property also writes the type name. When there is no
            // metadata, MemberwiseClone has already copied the original's type name.
            if(_metadata != null)
                item.Metadata = _metadata.Clone() as IControllerLightMetadata;
            return item;
        }
        #endregion
        #region Event Members
        private void OnPropertyChanging(String propertyName) {
            if(PropertyChanging != null) {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }

        private void OnPropertyChanged(string propertyName) {
            if(PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }

    /// <summary>
    /// Links a named graphic in the simulation window to a Channel. It is not serializable;
    /// SimulationFileSimItem holds its saved form.
    /// </summary>
    class SimulatorItem : INotifyPropertyChanged, INotifyPropertyChanging {
        #region Property Changed Members
        public event PropertyChangedEventHandler PropertyChanged;
        public event PropertyChangingEventHandler PropertyChanging;
        #endregion

        private String _name;
        private Channel _channel;

        public SimulatorItem(String name) {
            // The constructor goes through the Name setter. _name starts null, so any non-null
            // name is assigned, and the events raised have no subscribers yet.
            Name = name;
        }

        /// <summary>
        /// Graphics used in the simulation window
        /// </summary>
        public DrawToolsLib.GraphicsBase Graphics { get; set; }

        public String Name {
            get { return _name; }
            set {
                if (string.Compare(_name, value) == 0) {
                    return;
                }

                OnPropertyChanging("Name");
                _name = value;
                OnPropertyChanged("Name");
            }
        }

        public Channel Channel {
            get { return _channel; }
            set {
                // This is a reference comparison: two different Channel objects with equal names
                // still count as a change.
                if (_channel == value) {
                    return;
                }

                OnPropertyChanging("Channel");
                _channel = value;
                OnPropertyChanged("Channel");
            }
        }

        #region Event Members
        private void OnPropertyChanging(String propertyName) {
            if(PropertyChanging != null) {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }

        private void OnPropertyChanged(string propertyName) {
            if(PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }

    /// <summary>
    /// The object saved and loaded as one show. The sound is kept as raw bytes next to its file
    /// name, and the connection is kept as a type name string plus a property bag.
    /// </summary>
    [Serializable()]
    class SimulationFile {
        public SimulationFile() {
            SimulatorItems = new List<SimulationFileSimItem>();
            Channels = new List<Channel>();
            ConnectionProperties = new SerializableDictionary<string, object>();
        }

        public List<SimulationFileSimItem> SimulatorItems { get; set; }
        public List<Channel> Channels { get; set; }
        public byte[] SoundData { get; set; }
        public string SoundFileName { get; set; }
        public DrawToolsLib.PropertiesGraphicsImage BackgroundImage { get; set; }
        public Double Delay { get; set; }
        public String Description { get; set; }

        public String ConnectionFactoryInterface { get; set; }
        public SerializableDictionary<string, object> ConnectionProperties { get; private set; }
    }

    /// <summary>
    /// The saved form of a simulator item. It holds the channel's name in place of the Channel
    /// object, and a graphics properties object in place of the live graphic.
    /// </summary>
    [Serializable()]
    class SimulationFileSimItem {
        public SimulationFileSimItem(String name, String channelName, DrawToolsLib.PropertiesGraphicsBase gb) {
            Name = name;
            ChannelName = channelName;
            Graphics = gb;
        }

        public String Name { get; set; }
        public String ChannelName { get; set; }
        public DrawToolsLib.PropertiesGraphicsBase Graphics { get; set; }
    }

    /// <summary>
    /// A message that names an item, describes it and suggests a follow-up action. Its properties
    /// have private setters, so it cannot change after construction.
    /// </summary>
    class Notification {
        public enum NotificationActions {
            None, LoadSoundFile, CreateChannel, SelectController, ChannelController
        }

        public Notification(String item, String description, NotificationActions action)
        {
            Item = item;
            Description = description;
            Action = action;
        }

        public String Item { get; private set; }
        public String Description { get; private set; }
        public NotificationActions Action { get; private set; }

    }

    /// <summary>
    /// Item for display in the playlist window
    /// </summary>
    [Serializable()]
    class PlayListItem : INotifyPropertyChanged {
        #region Property Changed Members
        [field: NonSerializedAttribute()]
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        private String _filePath;
        /// <summary>
        /// Serialization does not run field initializers, so a deserialized item has Found false
        /// until it is set again.
        /// </summary>
        [NonSerialized()]
        private bool _found = true;

        /// <summary>
        /// File holds only the name part, so "C:\shows\xmas.sim" gives "xmas.sim".
        /// </summary>
        public PlayListItem(String file, String description) {
            _filePath = file;
            File = Path.GetFileName(file);
            Description = description;
        }

        public String File { get; set; }

        /// <summary>
        /// Setting FilePath also updates File and raises PropertyChanged for "File". File and
        /// Description are auto-properties and raise nothing when set directly.
        /// </summary>
        public String FilePath {
            get {
                return _filePath;
            }
            set {
                // Null to null is treated as no change. A change of letter case alone is applied.
                if(string.Compare(_filePath, value) == 0)
                    return;

                _filePath = value;
                File = Path.GetFileName(value);
                OnPropertyChanged("File");
            }
        }

        public String Description { get; set; }

        public bool Found {
            get { return _found; }
            set {
                if (_found == value)
                    return;

                _found = value;
                OnPropertyChanged("Found");
            }
        }

#region Event Members
        private void OnPropertyChanged(string propertyName) {
            if(PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }

    /// <summary>
    /// Wraps a path and shortens it for display once it is longer than 60 characters.
    /// </summary>
    class RecentFile {
        const int RECENT_FILE_LENGTH = 60;

        public RecentFile(String path) {
            Path = path;
        }

        public String Path { get; private set; }

        public override string ToString() {
            if(Path.Length <= RECENT_FILE_LENGTH)
                return Path;

            // The root, "...\" and the file name, e.g. "C:\...\show.seq".
            StringBuilder returnPath = new StringBuilder();
            String tmpPath = Path;
            returnPath.Append(System.IO.Path.GetFileName(tmpPath));

            // For a relative path GetPathRoot returns an empty string, so the result starts with
            // "...\". A long file name can still leave the result over 60 characters.
            returnPath.Insert(0, System.IO.Path.GetPathRoot(tmpPath) + @"...\");
            return returnPath.ToString();
        }
    }
}
