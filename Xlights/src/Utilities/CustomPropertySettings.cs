using System;
using System.ComponentModel;
using System.Collections.ObjectModel;

namespace Xlights.Utilities
{
    /// <summary>
    /// Settings that drive the creation of custom properties on an xLights
    /// entity (sequence, song, etc)
    /// </summary>
    internal class CustomPropertySettings : ICloneable, INotifyPropertyChanged
    {
        /// <summary>
        /// Initializes a new instance of the CustomPropertySettings class.
        /// </summary>
        public CustomPropertySettings()
        {
            SelectableValues = new ObservableCollection<string>();
            // Any add, remove or replace in the list is reported as a change to SelectableValues
            // as a whole.
            SelectableValues.CollectionChanged +=
                (sender, e) =>
                {
                    OnPropertyChanged("SelectableValues");
                };            
        }

        /// <summary>
        /// Gets or sets the name for the custom property
        /// </summary>
        public string Name 
        {
            get { return _name; }

            set
            {
                if (String.Compare(_name, value) == 0) return;

                _name = value;
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// Gets or sets the description for the custom property
        /// </summary>
        public string Description
        {
            get { return _description; }

            set
            {
                if (String.Compare(_description, value) == 0) return;

                _description = value;
                OnPropertyChanged("Description");
            }
        }

        /// <summary>
        /// Gets or sets the data type for the custom property.  The default value
        /// is checked against this type.
        /// </summary>
        public Type Type
        {
            get { return _type; }

            set
            {
                if (_type == value) return;

                // An existing DefaultValue is not rechecked against the new type.
                _type = value;
                OnPropertyChanged("Type");
            }
        }

        /// <summary>
        /// Gets or sets the default value for the custom property.  A value that
        /// cannot be parsed as the property's type is ignored.
        /// </summary>
        public string DefaultValue
        {
            get { return _defaultValue; }

            set
            {
                // Equal values return before validation, so no event is raised. String.Compare
                // treats null as equal to null and is culture-sensitive.
                if (String.Compare(_defaultValue, value) == 0) return;

                // Null is always accepted, which clears the default whatever the type.
                if (value != null)
                {
                    // An unparsable value is dropped silently: the old value stays and no event
                    // fires. Types other than bool, int and double are stored unchecked. For
                    // example, bool takes "true" or "False" but not "1".
                    if (_type == typeof(bool))
                    {
                        bool result;
                        if (!bool.TryParse(value, out result)) return; 
                    }
                    else if (_type == typeof(int))
                    {
                        int result;
                        if (!int.TryParse(value, out result)) return;
                    }
                    else if (_type == typeof(double))
                    {
                        double result;
                        // This parse uses the current culture, so whether "1.5" passes depends on
                        // the decimal separator.
                        if (!double.TryParse(value, out result)) return;
                    }
                }

                _defaultValue = value;
                OnPropertyChanged("DefaultValue");
            }
        }

        public ObservableCollection<string> SelectableValues { get; set; }

        #region INotifyPropertyChanged members

        /// <summary>
        /// Event signaled when a property is changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region ICloneable Members

        /// <summary>
        /// Performs a copy of the current CustomPropertySettings
        /// </summary>
        /// <returns>A copy of the current CustomPropertySettings</returns>
        public object Clone()
        {
            // Strings and the Type are shared with the clone, while the list is replaced below so
            // that edits to one copy's list don't reach the other.
            CustomPropertySettings clone = MemberwiseClone() as CustomPropertySettings;
            // The clone starts without the original's listeners.
            clone.PropertyChanged = null;

            // Make a deep copy of this list, which reports its changes as the clone's
            clone.SelectableValues = new ObservableCollection<string>();
            clone.SelectableValues.CollectionChanged += (sender, e) => clone.OnPropertyChanged("SelectableValues");
            foreach (string value in this.SelectableValues)
                clone.SelectableValues.Add(value);

            return clone;
        }

        #endregion

        private string _name;
        private string _defaultValue;
        private string _description;
        private Type _type;
    }
}
