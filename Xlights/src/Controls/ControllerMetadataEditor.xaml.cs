/*
 * A WPF dialog that binds to itself and edits one metadata object, either a channel's controller
 * metadata or a controller connection's metadata. The channel constructor reuses the channel's
 * existing metadata, or has the factory create some and stores it back on the channel. The
 * controller constructor finds every concrete factory type in the loaded assemblies, wraps each in
 * a Controller, and preselects the one whose type matches the given factory. Choosing another
 * controller swaps in fresh metadata from that factory. Controller choice, grid selection changes
 * and channel-name updates all enable saving.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Xlights.Commands;

namespace Xlights.Controls
{
    /// <summary>
    /// Interaction logic for ControllerMetadataEditor.xaml
    /// </summary>
    internal partial class ControllerMetadataEditor : Window, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        Xlights.Commands.RelayCommand _okCommand;
        Xlights.Commands.RelayCommand _cancelCommand;

        /// <summary>
        /// Starts false and is only ever set to true, so once any edit or controller choice
        /// happens, saving stays enabled.
        /// </summary>
        bool _canSave = false;

        /// <summary>
        /// The object shown for editing; it stays null when there is no existing metadata or
        /// connection and the factory is null.
        /// </summary>
        object _item;
        bool _showController = false;

        List<Controller> _controllers = new List<Controller>();

        Controller _selectedController;
        Channel _channel;

        public ControllerMetadataEditor(Xlights.IControllerFactory factory, Channel channel)
        {
            InitializeComponent();

            this.Title = Xlights.Properties.Resources.MetadataEditor_Title_Channel;
            _okCommand = new Commands.RelayCommand(a =>
            {
                DialogResult = true;
                Close();
            });
            _cancelCommand = new Commands.RelayCommand(a =>
            {
                DialogResult = false;
                Close();
            });

            // The channel is read without a null check, so callers must pass one; with no metadata
            // and a null factory the channel is left unchanged.
            if (channel.ChannelMetadata != null)
                _item = channel.ChannelMetadata;
            else if (factory != null)
                _item = channel.ChannelMetadata = factory.CreateControllerChannelMetadata();

            _channel = channel;

            this.DataContext = this;
        }

        public ControllerMetadataEditor(Xlights.IControllerFactory factory, Xlights.IControllerConnectionMetadata connection)
        {
            InitializeComponent();

            this.Title = Xlights.Properties.Resources.MetadataEditor_Title_Controller;
            // Set through the property so bindings get the change notification.
            ShowController = true;

            _okCommand = new Commands.RelayCommand(a =>
            {
                DialogResult = true;
                Close();
            });
            _cancelCommand = new Commands.RelayCommand(a =>
            {
                DialogResult = false;
                Close();
            });

            if (connection != null)
                _item = connection;
            else if (factory != null)
                _item = factory.CreateControllerMetadata();

            // Scans every assembly loaded in the current domain, so a factory type is only offered
            // if its assembly is already loaded.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                foreach (Type type in assembly.GetTypes())
                {
                    if (type.IsInterface == true)
                        continue;

                    // Interfaces are matched by name: a type qualifies when one of its interfaces
                    // prints as "Xlights.IControllerFactory".
                    TypeFilter filter = new TypeFilter(InterfaceFilter);
                    if (type.FindInterfaces(filter, "Xlights.IControllerFactory").Length > 0)
                    {
                        // Abstract types are skipped because the Controller constructor
                        // instantiates each type through its parameterless constructor.
                        if (type.IsAbstract)
                            continue;

                        _controllers.Add(new Controller(type));
                    }
                }
            }

            if (factory != null)
            {
                foreach (Controller c in _controllers)
                {
                    // Matched by runtime type, because each Controller holds its own new factory
                    // instance, never the one passed in.
                    if (c.ControllerFactory.GetType() == factory.GetType())
                    {
                        // The field, not the setter, which would replace the connection set above
                        // with fresh metadata, so the grid shows the connection being edited.
                        _selectedController = c;
                        break;
                    }
                }
            }

            this.DataContext = this;
        }

        /// <summary>
        /// Compares the type's string form with the criteria's string form, so a
        /// namespace-qualified name is needed as the criteria.
        /// </summary>
        public static bool InterfaceFilter(Type typeObj, Object criteriaObj)
        {
            if (typeObj.ToString() == criteriaObj.ToString())
                return true;
            else
                return false;
        }

        public bool CanSave
        {
            get { return _canSave; }
            set
            {
                if (_canSave == value)
                    return;

                _canSave = value;
                OnPropertyChanged("CanSave");
            }
        }

        public System.Windows.Input.ICommand OkCommand
        {
            get { return _okCommand; }
        }

        public System.Windows.Input.ICommand CancelCommand
        {
            get { return _cancelCommand; }
        }

        public Channel Channel
        {
            get { return _channel; }
        }

        public bool ShowChannelNameEdit
        {
            // True only for the channel constructor, since the controller constructor never sets
            // the channel.
            get { return _channel != null; }
        }

        public object SelectedObject
        {
            get { return _item; }
            set
            {
                // Reference comparison, so assigning the same object again raises no notification.
                if (_item == value)
                    return;

                _item = value;
                OnPropertyChanged("SelectedObject");
            }
        }

        public bool ShowController
        {
            get { return _showController; }
            set
            {
                if (_showController == value)
                    return;

                _showController = value;
                OnPropertyChanged("ShowController");
            }
        }

        public List<Controller> Controllers
        {
            get { return _controllers; }
        }

        public Controller SelectedController
        {
            get { return _selectedController; }
            set
            {
                if (_selectedController == value)
                    return;

                _selectedController = value;
                OnPropertyChanged("SelectedController");

                // Saving is enabled even when the selection is cleared to null.
                CanSave = true;

                // A null selection keeps the previous object; otherwise the edited object is
                // replaced, discarding values entered for the previous controller.
                if(value != null)
                    SelectedObject = value.ControllerFactory.CreateControllerMetadata();
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Raised only when a handler is attached, such as the WPF binding engine once
            // DataContext is set.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private void PropertyGrid_SelectedPropertyItemChanged(object sender, RoutedPropertyChangedEventArgs<Xceed.Wpf.Toolkit.PropertyGrid.PropertyItem> e)
        {
            CanSave = true;
        }

        private void ChannelName_SourceUpdated(object sender, System.Windows.Data.DataTransferEventArgs e)
        {
            // A renamed channel is an edit too.
            CanSave = true;
        }

        internal class Controller
        {
            public Controller(Type type)
            {
                // A type that is not a factory leaves ControllerFactory null, and ToString then
                // returns null.
                ControllerFactory = Activator.CreateInstance(type) as Xlights.IControllerFactory;
            }

            public Xlights.IControllerFactory ControllerFactory
            {
                get;
                set;
            }

            /// <summary>
            /// Supplies the text shown for each entry in the controller list.
            /// </summary>
            public override string ToString()
            {
                if (ControllerFactory != null)
                    return ControllerFactory.DisplayName;
                else
                    return null;
            }
        }
    }
}
