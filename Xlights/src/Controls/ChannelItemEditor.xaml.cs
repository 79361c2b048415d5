/*
 * Edits one or more channel items in a single dialog. The constructor checks that every non-null
 * metadata object has the same runtime type, creates a new instance of that type and copies in
 * each writable public property that all items share, recording the rest as mixed. The window is
 * its own DataContext, so its bindings can reach Properties, StartTime, EndTime, CanSave and the
 * two commands. Any grid or time edit sets CanSave. OK runs Save, which gives each item its own
 * clone of the shared object, with each still-mixed property reset to that item's own value.
 */
namespace Xlights.Controls {
    using Xlights.Commands;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using System.Windows;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for ChannelItemEditor.xaml
    /// </summary>
    internal partial class ChannelItemEditor : Window, INotifyPropertyChanged {
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        private bool _canSave = false;
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;

        private List<ChannelItem> _channelItems;
        private DateTime _startTime;
        private DateTime _endTime;
        private object _properties;
        /// <summary>
        /// Properties the items differ in and the user has not set: Save keeps each item's own value.
        /// </summary>
        private HashSet<string> _mixedProperties = new HashSet<string>();

        public ChannelItemEditor(IEnumerable<ChannelItem> channelItems) {
            InitializeComponent();

            // Copied into a list so the sequence is enumerated once and can be indexed and
            // counted.
            _channelItems = new List<ChannelItem>(channelItems);
            if (_channelItems.Count == 1) {
                // if just one item then use that start/end time
                _startTime = _channelItems[0].StartTime;
                _endTime = _channelItems[0].EndTime;
            } else {
                // otherwise leave start/end time unset
                _startTime = DateTime.MinValue;
                // Save writes times back only for a single item, so with several items whatever
                // the pickers show is discarded.
                _endTime = DateTime.MinValue;
            }

            // make sure all the metadata instances are the same type
            Type lastType = null;
            // Items with null metadata are skipped. If all are null or two types differ, lastType
            // ends null, no Properties object is built and Save leaves every item's metadata as it
            // was.
            foreach (var item in _channelItems) {
                var metadata = item.Metadata;
                if (metadata != null) {
                    if (lastType == null) {
                        lastType = metadata.GetType();
                    } else if (lastType != metadata.GetType()) {
                        lastType = null;
                        break;
                    }
                }
            }

            if (lastType != null && _channelItems.Count > 0) {
                var pList = new Dictionary<String, object>();
                // Needs a public parameterless constructor on the metadata type.
                _properties = Activator.CreateInstance(lastType);
                foreach (var p in lastType.GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                    if (p.CanWrite) {
                        // A null entry means no shared value, so a property whose shared value is
                        // itself null ends up treated as mixed.
                        pList.Add(p.Name, null);
                    }
                }
                bool copyFirst = false;
                foreach (var item in _channelItems) {
                    var metadata = item.Metadata;
                    if (metadata != null) {
                        if (!copyFirst) {
                            // copy first so we have default values
                            foreach (var p in lastType.GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                                if (p.CanWrite) {
                                    pList[p.Name] = p.GetValue(metadata, null);
                                }
                            }
                            copyFirst = true;
                        } else {
                            // check values and mark them as unassigned if there is a differece
                            foreach (var p in lastType.GetProperties(BindingFlags.Instance | BindingFlags.Public)) {
                                // A property already marked null stays mixed, so later items need
                                // not be compared.
                                if (pList[p.Name] == null || !p.CanWrite) {
                                    continue;
                                }
                                var value = p.GetValue(metadata, null);
                                if (value == null) {
                                    pList[p.Name] = null;
                                }
                                // Collections are compared as sets, ignoring order and duplicates:
                                // [1,2] against [2,1] gives an empty symmetric difference and
                                // stays shared, while [1,2] against [1,2,3] leaves {3} and becomes
                                // mixed.
                                if (!(value is String) && value is IEnumerable) {
                                    var valueList = new List<object>();
                                    foreach (object e in value as IEnumerable) {
                                        valueList.Add(e);
                                    }
                                    var sharedList = new List<object>();
                                    foreach (object e in pList[p.Name] as IEnumerable) {
                                        sharedList.Add( e );
                                    }
                                    var difference = new HashSet<object>(valueList);
                                    difference.SymmetricExceptWith( sharedList );
                                    if( difference.Count != 0 ) pList[p.Name] = null;
                                } else {
                                    // Object.Equals uses the type's Equals, so reference types
                                    // without an override match only when they are the same
                                    // instance.
                                    if (!Object.Equals(value, pList[p.Name])) {
                                        pList[p.Name] = null;
                                    }
                                }
                            }
                        }
                    }
                }
                // only copy non-null properties
                foreach (var p in pList.Keys) {
                    if (pList[p] != null) {
                        // Mixed properties are left at the default values the new instance was
                        // constructed with.
                        _properties.GetType().GetProperty(p).SetValue(_properties, pList[p], null);
                    } else {
                        _mixedProperties.Add(p);
                    }
                }
            }

            // OK saves before closing with a true DialogResult, and Cancel closes without touching
            // the items.
            this._okCommand = new RelayCommand((a) => {
                Save();
                this.DialogResult = true;
                Close();
            });
            this._cancelCommand = new RelayCommand((a) => {
                this.DialogResult = false;
                Close();
            });

            this.DataContext = this;
        }

        public object Properties {
            get {
                return _properties;
            }
        }

        public DateTime StartTime {
            get { return _startTime; }
            set {
                // Skipping equal values avoids raising PropertyChanged when nothing changed.
                if (_startTime == value) {
                    return;
                }
                _startTime = value;
                this.OnPropertyChanged("StartTime");
            }
        }

        public DateTime EndTime {
            get { return _endTime; }
            set {
                if (_endTime == value) {
                    return;
                }
                _endTime = value;
                this.OnPropertyChanged("EndTime");
            }
        }

        /// <summary>
        /// Starts false and is set only to true, by the grid and time picker handlers.
        /// </summary>
        public bool CanSave {
            get { return _canSave; }
            set {
                if (_canSave == value) {
                    return;
                }
                _canSave = value;
                this.OnPropertyChanged("CanSave");
            }
        }

        private void Save() {
            if (_channelItems.Count == 1) {
                _channelItems[0].StartTime = _startTime;
                _channelItems[0].EndTime = _endTime;
            }
            // copy to items
            if (_properties != null) {
                foreach (var item in _channelItems) {
                    // Each item gets its own clone so items never share one metadata instance and
                    // later edits to one cannot reach another.
                    var metadata = (_properties as IControllerLightMetadata).Clone() as IControllerLightMetadata;
                    if (item.Metadata != null) {
                        // An item without metadata gets the clone as is, with mixed properties at
                        // their defaults.
                        foreach (var name in _mixedProperties) {
                            var p = _properties.GetType().GetProperty(name);
                            // Restores this item's own value for every property the user did not
                            // set, using the same reflected property on both objects.
                            p.SetValue(metadata, p.GetValue(item.Metadata, null), null);
                        }
                    }
                    item.Metadata = metadata;
                }
            }
        }

        public ICommand OkCommand {
            get {
                return _okCommand;
            }
        }

        public ICommand CancelCommand {
            get {
                return _cancelCommand;
            }
        }

        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void PropertyGrid_PropertyValueChanged(object sender, Xceed.Wpf.Toolkit.PropertyGrid.PropertyValueChangedEventArgs e) {
            // A value the user sets goes to every item.
            _mixedProperties.Remove((e.OriginalSource as Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem).PropertyDescriptor.Name);
            // Enables Save after any grid edit.
            CanSave = true;
        }

        private void TimePicker_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e) {
            // Enables Save after any time change, even when the new times are later ignored for
            // several items.
            CanSave = true;
        }

    }
}
