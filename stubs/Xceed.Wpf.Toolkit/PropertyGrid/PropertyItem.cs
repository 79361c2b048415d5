// Stand-in for the Extended WPF Toolkit's PropertyItem and PropertyValueChanged event types,
// written for this project.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>
    /// One row of a PropertyGrid: a property of the selected object. Setting Value writes the
    /// property through its PropertyDescriptor and makes the grid raise PropertyValueChanged.
    /// </summary>
    public class PropertyItem : INotifyPropertyChanged
    {
        private readonly PropertyGrid _grid;

        internal PropertyItem(PropertyGrid grid, object instance, PropertyDescriptor descriptor)
        {
            _grid = grid;
            Instance = instance;
            PropertyDescriptor = descriptor;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public object Instance { get; private set; }
        public PropertyDescriptor PropertyDescriptor { get; private set; }
        public string DisplayName { get { return PropertyDescriptor.DisplayName; } }
        public string Description { get { return PropertyDescriptor.Description; } }
        public string Category { get { return PropertyDescriptor.Category; } }
        public Type PropertyType { get { return PropertyDescriptor.PropertyType; } }
        public bool IsReadOnly { get { return PropertyDescriptor.IsReadOnly; } }

        /// <summary>The property's current value; a set value is first converted to the property type.</summary>
        public object Value
        {
            get { return PropertyDescriptor.GetValue(Instance); }
            set
            {
                object converted;
                if (!TryConvert(value, PropertyType, out converted))
                    converted = value;
                object oldValue = Value;
                if (Equals(oldValue, converted))
                    return;
                PropertyDescriptor.SetValue(Instance, converted);
                object newValue = Value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Value"));
                if (!Equals(oldValue, newValue))
                    _grid.RaisePropertyValueChanged(this, oldValue, newValue);
            }
        }

        /// <summary>Converts value to type (e.g. an int item for a uint property); false when it cannot.</summary>
        internal static bool TryConvert(object value, Type type, out object result)
        {
            result = value;
            if (value == null || type.IsInstanceOfType(value))
                return true;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            try
            {
                result = target.IsEnum || !(value is IConvertible)
                    ? TypeDescriptor.GetConverter(target).ConvertFrom(null, CultureInfo.InvariantCulture, value)
                    : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception)
            {
                result = value;
                return false;
            }
        }
    }

    public delegate void PropertyValueChangedEventHandler(object sender, PropertyValueChangedEventArgs e);

    /// <summary>Raised by PropertyGrid after it wrote a property; OriginalSource is the PropertyItem.</summary>
    public class PropertyValueChangedEventArgs : RoutedEventArgs
    {
        public PropertyValueChangedEventArgs(RoutedEvent routedEvent, object source, object oldValue, object newValue)
            : base(routedEvent, source)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; private set; }
        public object NewValue { get; private set; }

        protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget)
        {
            ((PropertyValueChangedEventHandler)genericHandler)(genericTarget, this);
        }
    }
}
