/*
 * Holds one open light show and runs its menu commands: channels of timed items, lights drawn on
 * the simulator canvas, a sound file and an optional controller. Shows are written with a
 * BinaryFormatter. On save, controller-specific settings are flattened into string-keyed
 * dictionaries; on read, they are rebuilt through the controller factory. Play starts the audio
 * engine and a Simulator from the current audio position, and the simulator's events switch
 * controller channels and colour graphics, with drawing posted to the window's dispatcher. Change
 * handlers on the collections and their members keep IsDirty and the notification list current,
 * except while _loading is set during NewShow and OpenShow.
 */
using DrawToolsLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Xlights.Commands;
using Xlights.Controls;
using Xlights.Properties;
using Xlights.Utilities;

namespace Xlights
{
    /// <summary>
    /// The main window's view model: the open show (channels, drawn lights, sound, controller),
    /// its file, playback and the menu commands. The two canvases stay in MainWindow, whose
    /// code-behind hands their events to the methods here.
    /// </summary>
    class ViewModel : INotifyPropertyChanged, IDisposable
    {
        #region Members

        /// <summary>
        /// Upper bound on the recent-files list. AddRecentFile inserts the newest path at index 0
        /// and then removes whatever sits at this index until the count fits.
        /// </summary>
        const int RECENT_FILE_COUNT = 10;

        /// <summary>
        /// The show's data. The constructor attaches collection handlers to these, so every later
        /// add, remove or member property change reaches Changed and marks the show dirty.
        /// </summary>
        ObservableCollection<Channel> _channels = new ObservableCollection<Channel>();
        ObservableCollection<SimulatorItem> _simulatorItems = new ObservableCollection<SimulatorItem>();
        ObservableCollection<Notification> _notifications = new ObservableCollection<Notification>();
        /// <summary>
        /// Most recent first. It mirrors Settings.Default.RecentFiles, which AddRecentFile rewrites
        /// from it after every change.
        /// </summary>
        ObservableCollection<RecentFile> _recentFiles = new ObservableCollection<RecentFile>();
        /// <summary>
        /// Holds the timeline selection and the copy buffer that Copy, Paste and RemoveSelected
        /// work on.
        /// </summary>
        EditManager _editManager = new EditManager();
        /// <summary>
        /// This is the dispatcher of the thread that constructs the view model, so construction
        /// must happen on the window's thread. ShowLights and the simulator colour handler post
        /// drawing through it because they can be called from other threads.
        /// </summary>
        Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        /// <summary>
        /// The factory and connection are kept, and saved with the show, even when no controller
        /// could be made. _controller is non-null only when SetController found the connection
        /// valid, and _isConnected follows its IsAvailable.
        /// </summary>
        IControllerFactory _controllerFactory;
        IControllerConnectionMetadata _connectionMetadata;
        IController _controller;
        bool _isConnected;

        /// <summary>
        /// _simulator is non-null exactly while playback runs, which is what IsPlaying reports.
        /// _randomizer is non-null while the randomizer is on.
        /// </summary>
        Simulator _simulator;
        Randomizer _randomizer;

        /// <summary>
        /// _fileName is null for a show that was never saved. For an opened show, _soundFilePath
        /// points at the copy extracted to the temp folder.
        /// </summary>
        string _fileName;
        string _soundFilePath;
        bool _isDirty;
        /// <summary>
        /// While set, Changed returns at once, so rebuilding a show in NewShow or OpenShow does not
        /// mark it dirty.
        /// </summary>
        bool _loading;
        Channel _selectedChannel;
        SimulatorItem _selectedSimulatorItem;
        PropertiesGraphicsImage _backgroundImage;
        double _zoomAmount = 0.05;
        bool _editMode = true;
        string _statusStart;
        string _statusEnd;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// A show was opened or started anew: the drawing is to be rebuilt from SimulatorItems and
        /// BackgroundImage, and its undo list dropped.
        /// </summary>
        public event EventHandler ShowLoaded;

        #endregion

        #region Constructor

        /// <summary>
        /// Commands are created before anything can bind to them. The collection handlers are
        /// attached before any channel exists, so every channel added later is watched. The recent
        /// list starts from the user setting, which stays null until a first save or open writes
        /// it.
        /// </summary>
        public ViewModel()
        {
            // New and Open Recent ask about unsaved changes here, while Open asks inside Open
            // itself. Cancelling that question aborts the command.
            NewCommand = new RelayCommand(a => { if (ConfirmUnsaved()) NewShow(); });
            OpenCommand = new RelayCommand(a => Open());
            OpenRecentCommand = new RelayCommand(a => { if (ConfirmUnsaved()) OpenShow(((RecentFile)a).Path); });
            SaveCommand = new RelayCommand(a => Save(false));
            SaveAsCommand = new RelayCommand(a => Save(true));
            LoadAudioCommand = new RelayCommand(a => LoadSoundFile());
            ConnectionCommand = new RelayCommand(a => SelectController());
            PlayCommand = new RelayCommand(a => Play());
            PauseCommand = new RelayCommand(a => Pause());
            StopCommand = new RelayCommand(a => Stop());
            AddChannelCommand = new RelayCommand(a => CreateChannel());
            EditChannelPropertiesCommand = new RelayCommand(a => EditChannelProperties(SelectedChannel));
            EditChannelTimesCommand = new RelayCommand(a => EditChannelTimes(SelectedChannel));
            // Cut is Copy followed by an unconfirmed removal, unlike Delete, which asks first.
            CutCommand = new RelayCommand(a => { Copy(); RemoveSelected(); });
            CopyCommand = new RelayCommand(a => Copy());
            PasteCommand = new RelayCommand(a => Paste());
            DeleteCommand = new RelayCommand(a => ConfirmRemoveSelected());
            SweepCommand = new RelayCommand(a => Sweep());
            ChannelTesterCommand = new RelayCommand(a => TestChannels());
            PlaylistEditorCommand = new RelayCommand(a => new PlayListEditor { Owner = Application.Current.MainWindow }.ShowDialog());
            DeleteSimulatorCommand = new RelayCommand(a => DeleteSimulatorItem());
            NotificationCommand = new RelayCommand(a => RunNotification(a as Notification));

            _channels.CollectionChanged += Channels_CollectionChanged;
            _simulatorItems.CollectionChanged += SimulatorItems_CollectionChanged;
            // The engine is a process-wide instance. Its position and length changes are relayed
            // as TimelinePosition and SongLength, and its CanPlay change detects the end of the
            // song.
            NAudioEngine.Instance.PropertyChanged += Audio_PropertyChanged;
            if (Settings.Default.RecentFiles != null)
                foreach (string path in Settings.Default.RecentFiles)
                    _recentFiles.Add(new RecentFile(path));
            // Fills the notification list for the empty starting show.
            UpdateNotifications();
        }

        #endregion

        #region Properties

        public ObservableCollection<Channel> Channels { get { return _channels; } }
        public ObservableCollection<SimulatorItem> SimulatorItems { get { return _simulatorItems; } }
        public ObservableCollection<Notification> Notifications { get { return _notifications; } }
        public ObservableCollection<RecentFile> RecentFiles { get { return _recentFiles; } }
        public EditManager EditManager { get { return _editManager; } }
        public NAudioEngine Audio { get { return NAudioEngine.Instance; } }

        public string Title
        {
            // Appends " *" while dirty. The IsDirty setter also raises Title, so the caption
            // follows the flag.
            get { return string.Format(Resources.Application_NameVersion, ShowName + (_isDirty ? " *" : "")); }
        }

        string ShowName
        {
            // Only the file name, without its folder, names a saved show.
            get { return _fileName == null ? Resources.Menu_File_New : Path.GetFileName(_fileName); }
        }

        public bool IsDirty
        {
            get { return _isDirty; }
            private set
            {
                // Returns early when the value is unchanged, so IsDirty and Title are raised only
                // on a real transition.
                if (_isDirty == value) return;
                _isDirty = value;
                OnPropertyChanged("IsDirty");
                OnPropertyChanged("Title");
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            private set
            {
                // Raised only on a real change. Controller_PropertyChanged re-reads IsAvailable on
                // every controller property change.
                if (_isConnected == value) return;
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public string ControllerName
        {
            // Null without a factory. UpdateNotifications formats this value into its controller
            // and channel messages.
            get { return _controllerFactory == null ? null : _controllerFactory.DisplayName; }
        }

        public bool IsPlaying
        {
            // True between Play and CancelSimulator, whether or not the engine is still producing
            // sound.
            get { return _simulator != null; }
        }

        /// <summary>The song's length and play position in milliseconds, as the timeline counts.</summary>
        public double SongLength { get { return NAudioEngine.Instance.ChannelLength * 1000; } }
        public double TimelinePosition
        {
            get { return NAudioEngine.Instance.ChannelPosition * 1000; }
            // A seek while playing restarts the lights at the new position, as Pause then Play does.
            set
            {
                // CanPause is read as "sound is playing" before Pause changes it, so the seek only
                // resumes playback when it had been playing.
                bool playing = NAudioEngine.Instance.CanPause;
                Pause();
                // The engine counts seconds and the timeline counts milliseconds, so a value of
                // 90500 seeks to 90.5 s.
                NAudioEngine.Instance.ChannelPosition = value / 1000;
                if (playing)
                    Play();
            }
        }

        public double ZoomAmount
        {
            get { return _zoomAmount; }
            // Raised on every set, even when the value is the same.
            set { _zoomAmount = value; OnPropertyChanged("ZoomAmount"); }
        }

        public bool EditMode
        {
            get { return _editMode; }
            set { _editMode = value; OnPropertyChanged("EditMode"); }
        }

        public string StatusStart
        {
            get { return _statusStart; }
            private set { _statusStart = value; OnPropertyChanged("StatusStart"); }
        }

        public string StatusEnd
        {
            get { return _statusEnd; }
            private set { _statusEnd = value; OnPropertyChanged("StatusEnd"); }
        }

        public Channel SelectedChannel
        {
            get { return _selectedChannel; }
            set
            {
                // Also handed to the EditManager, which Copy and Paste consult.
                // SelectedChannelEnabled is raised because it reads this channel.
                _selectedChannel = value;
                _editManager.SelectedChannel = value;
                OnPropertyChanged("SelectedChannel");
                OnPropertyChanged("SelectedChannelEnabled");
            }
        }

        /// <summary>The channel context menu's Enabled tick.</summary>
        public bool SelectedChannelEnabled
        {
            // False when no channel is selected. Play leaves disabled channels out of what it
            // gives the simulator.
            get { return _selectedChannel != null && !_selectedChannel.Disabled; }
            set
            {
                // With no selection, a set is ignored, so the menu tick cannot change anything.
                if (_selectedChannel == null) return;
                _selectedChannel.Disabled = !value;
                OnPropertyChanged("SelectedChannelEnabled");
            }
        }

        public SimulatorItem SelectedSimulatorItem
        {
            get { return _selectedSimulatorItem; }
            set
            {
                // No notification is raised for the same item, which avoids needless selection
                // updates in the view.
                if (_selectedSimulatorItem == value) return;
                _selectedSimulatorItem = value;
                OnPropertyChanged("SelectedSimulatorItem");
            }
        }

        /// <summary>The drawing's background as it is saved; kept current by the main window.</summary>
        public PropertiesGraphicsImage BackgroundImage
        {
            get { return _backgroundImage; }
            set
            {
                _backgroundImage = value;
                // The show is not marked dirty while _loading is set. Otherwise a new background
                // is an unsaved change.
                if (!_loading) Changed();
            }
        }

        /// <summary>
        /// The light types the current controller offers, by their display names, after the
        /// default (none).
        /// </summary>
        public List<KeyValuePair<string, Type>> LightTypes
        {
            get
            {
                // A new list is built on every read. The first entry pairs the default name with a
                // null type. Then comes one entry per light metadata type the factory offers,
                // named by its DisplayNameAttribute or else its type name. SetController raises
                // LightTypes so that bindings read it again.
                var types = new List<KeyValuePair<string, Type>>();
                types.Add(new KeyValuePair<string, Type>(Resources.SelectLightMetadata_Default_Type_Name, null));
                if (_controllerFactory != null)
                    foreach (Type type in _controllerFactory.GetControllerLightMetadataTypes())
                    {
                        var name = TypeDescriptor.GetAttributes(type)[typeof(DisplayNameAttribute)] as DisplayNameAttribute;
                        types.Add(new KeyValuePair<string, Type>(name == null ? type.Name : name.DisplayName, type));
                    }
                return types;
            }
        }

        public bool RandomizerOn
        {
            get { return _randomizer != null; }
            set
            {
                // Setting the current state again does nothing, so the off branch never runs
                // without a randomizer.
                if (value == RandomizerOn) return;
                if (value)
                {
                    _randomizer = new Randomizer();
                    _randomizer.SwitchChannel += Randomizer_SwitchChannel;
                    // The randomizer is given the current channel count. If Start returns false,
                    // the instance is dropped and RandomizerOn reads false again.
                    if (!_randomizer.Start(_channels.Count))
                        _randomizer = null;
                }
                else
                {
                    _randomizer.Stop();
                    _randomizer.SwitchChannel -= Randomizer_SwitchChannel;
                    _randomizer = null;
                    // After the randomizer is stopped, every light it may have left on is
                    // darkened, on the controller and in the drawing.
                    ClearLights();
                }
                OnPropertyChanged("RandomizerOn");
            }
        }

        /// <summary>
        /// Each command is created once in the constructor. The private setters keep bindings
        /// pointing at the same instances.
        /// </summary>
        public RelayCommand NewCommand { get; private set; }
        public RelayCommand OpenCommand { get; private set; }
        public RelayCommand OpenRecentCommand { get; private set; }
        public RelayCommand SaveCommand { get; private set; }
        public RelayCommand SaveAsCommand { get; private set; }
        public RelayCommand LoadAudioCommand { get; private set; }
        public RelayCommand ConnectionCommand { get; private set; }
        public RelayCommand PlayCommand { get; private set; }
        public RelayCommand PauseCommand { get; private set; }
        public RelayCommand StopCommand { get; private set; }
        public RelayCommand AddChannelCommand { get; private set; }
        public RelayCommand EditChannelPropertiesCommand { get; private set; }
        public RelayCommand EditChannelTimesCommand { get; private set; }
        public RelayCommand CutCommand { get; private set; }
        public RelayCommand CopyCommand { get; private set; }
        public RelayCommand PasteCommand { get; private set; }
        public RelayCommand DeleteCommand { get; private set; }
        public RelayCommand SweepCommand { get; private set; }
        public RelayCommand ChannelTesterCommand { get; private set; }
        public RelayCommand PlaylistEditorCommand { get; private set; }
        public RelayCommand DeleteSimulatorCommand { get; private set; }
        public RelayCommand NotificationCommand { get; private set; }

        #endregion

        #region Show file

        /// <summary>
        /// The first type of that full name among the loaded assemblies (plug-ins included), or
        /// null.
        /// </summary>
        public static Type GetTypeFromLoadedAssemblies(string fullName)
        {
            // Only assemblies already loaded into the domain are searched, in the order the
            // runtime lists them. A factory whose plug-in has not been loaded yields null rather
            // than an exception, because throwOnError is false.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null)
                    return type;
            }
            return null;
        }

        /// <summary>
        /// Sets each writable public property of obj that the dictionary holds a value for.
        /// </summary>
        public static void PopulateObjectFromDictionary(SerializableDictionary<string, object> dictionary, object obj)
        {
            // A null dictionary or object leaves everything unchanged. ReadSimulationFile relies
            // on this when an item has no metadata.
            if (dictionary == null || obj == null) return;
            // Only public instance properties are considered. Read-only ones, and names absent
            // from the dictionary, keep their current values. FromSaved turns stored text or lists
            // back into each property's type.
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                object value;
                if (property.CanWrite && dictionary.TryGetValue(property.Name, out value))
                    property.SetValue(obj, FromSaved(value, property.PropertyType), null);
            }
        }

        /// <summary>
        /// The reverse of PopulateObjectFromDictionary: the dictionary gets every public property
        /// of obj that can be read and written back, save those marked [NonSerializable].
        /// </summary>
        public static void PopulateDictionaryFromObject(object obj, SerializableDictionary<string, object> dictionary)
        {
            // The dictionary is cleared first, so it holds exactly the object's current values. A
            // null object leaves it empty, which ReadSimulationFile reads as "no channel settings
            // were saved".
            dictionary.Clear();
            if (obj == null) return;
            foreach (PropertyInfo property in obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                // The attribute is also looked up on inherited members, because of the true
                // argument.
                if (property.CanRead && property.CanWrite && !property.IsDefined(typeof(NonSerializableAttribute), true))
                    dictionary[property.Name] = ToSaved(property.GetValue(obj, null));
            }
        }

        /// <summary>
        /// Values the formatter cannot write (a WPF Color) are kept as their converter's invariant
        /// text, and lists element by element.
        /// </summary>
        static object ToSaved(object value)
        {
            // A string is returned before the IEnumerable test, since a string would otherwise be
            // split into its characters.
            if (value == null || value is string)
                return value;
            // Any other enumerable becomes a List<object> of converted elements and loses its own
            // type. FromSaved rebuilds the type from the target property.
            if (value is IEnumerable)
                return (value as IEnumerable).Cast<object>().Select(ToSaved).ToList();
            if (value.GetType().IsSerializable)
                return value;
            // Values that are neither serializable nor lists are stored as their TypeConverter's
            // culture-invariant text, so they read back the same under any locale.
            return TypeDescriptor.GetConverter(value).ConvertToInvariantString(value);
        }

        /// <summary>
        /// A null, or a value already of the wanted type, is returned unchanged. Text is parsed by
        /// the target type's converter. Anything else is taken as a list: an instance of the
        /// property type is created and filled with each element converted to its first generic
        /// argument, or to object. So a list property's type must be a constructible IList. For
        /// example, a saved List&lt;object&gt; of colour strings becomes a List&lt;Color&gt; of
        /// parsed colours.
        /// </summary>
        static object FromSaved(object value, Type type)
        {
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (value is string)
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString((string)value);
            IList list = Activator.CreateInstance(type) as IList;
            Type elementType = type.IsGenericType ? type.GetGenericArguments()[0] : typeof(object);
            foreach (object element in (IEnumerable)value)
                list.Add(FromSaved(element, elementType));
            return list;
        }

        /// <summary>
        /// A new formatter is made for every read and write. A surrogate writes
        /// ObservableCollection&lt;ChannelItem&gt; under the name ChannelItems. ShowFileBinder is
        /// the binder that resolves type names while reading.
        /// </summary>
        static BinaryFormatter CreateFormatter()
        {
            var surrogateSelector = new SurrogateSelector();
            surrogateSelector.AddSurrogate(typeof(ObservableCollection<ChannelItem>),
                new StreamingContext(StreamingContextStates.All),
                new ObservableCollectionSerializationSurrogate<ChannelItem>("ChannelItems"));
            return new BinaryFormatter { SurrogateSelector = surrogateSelector, Binder = new ShowFileBinder() };
        }

        /// <summary>
        /// A show file of these channels and that controller: the controller by its factory's
        /// full name, and connection, channel and item settings in the dictionaries.
        /// </summary>
        internal static SimulationFile CreateSimulationFile(IEnumerable<Channel> channels, IControllerFactory factory, IControllerConnectionMetadata connection)
        {
            // Flattening writes into the channel and item objects themselves, so saving refreshes
            // their property dictionaries in place. The file then holds those same channel
            // objects.
            var file = new SimulationFile();
            foreach (Channel channel in channels)
            {
                PopulateDictionaryFromObject(channel.ChannelMetadata, channel.ChannelProperties);
                foreach (ChannelItem item in channel.Items)
                    PopulateDictionaryFromObject(item.Metadata, item.ChannelItemProperties);
                file.Channels.Add(channel);
            }
            // Without a factory, the file records no controller and no connection properties.
            if (factory != null)
            {
                // The full type name is what ReadSimulationFile later looks up among the loaded
                // assemblies.
                file.ConnectionFactoryInterface = factory.GetType().FullName;
                PopulateDictionaryFromObject(connection, file.ConnectionProperties);
            }
            return file;
        }

        internal static void WriteSimulationFile(string path, SimulationFile file)
        {
            // FileMode.Create truncates an existing file. Nothing else can open it while the
            // formatter writes.
            using (Stream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
                CreateFormatter().Serialize(stream, file);
        }

        /// <summary>
        /// Reads a show and brings back its controller (null when it had none or its plug-in is
        /// not loaded) with the saved connection, and the channels' and items' settings.
        /// </summary>
        internal static SimulationFile ReadSimulationFile(string path, out IControllerFactory factory, out IControllerConnectionMetadata connection)
        {
            SimulationFile file;
            using (Stream stream = File.OpenRead(path))
                file = CreateFormatter().Deserialize(stream) as SimulationFile;

            factory = null;
            connection = null;
            // An empty name, or a plug-in that is not loaded, leaves both out values null.
            Type factoryType = string.IsNullOrEmpty(file.ConnectionFactoryInterface) ? null : GetTypeFromLoadedAssemblies(file.ConnectionFactoryInterface);
            if (factoryType != null)
            {
                // The factory type needs a public parameterless constructor. The connection is a
                // fresh metadata object that the saved properties are then applied to.
                factory = Activator.CreateInstance(factoryType) as IControllerFactory;
                connection = factory.CreateControllerMetadata();
                PopulateObjectFromDictionary(file.ConnectionProperties, connection);
            }

            foreach (Channel channel in file.Channels)
            {
                // Channel metadata is rebuilt only when there is a factory and settings were saved
                // for the channel. A channel saved without settings is left as it was read.
                if (factory != null && channel.ChannelProperties.Count > 0)
                {
                    channel.ChannelMetadata = factory.CreateControllerChannelMetadata();
                    PopulateObjectFromDictionary(channel.ChannelProperties, channel.ChannelMetadata);
                }
                // No item metadata is created here. The dictionary is applied only to a Metadata
                // object the item already has, and a null one is skipped.
                foreach (ChannelItem item in channel.Items)
                    PopulateObjectFromDictionary(item.ChannelItemProperties, item.Metadata);
            }
            return file;
        }

        #endregion

        #region File commands

        /// <summary>
        /// True means the caller may discard the current show: there was nothing unsaved, the user
        /// saved successfully, or the user chose not to save. Cancel, closing the box, or a
        /// cancelled or failed save return false.
        /// </summary>
        public bool ConfirmUnsaved()
        {
            if (!_isDirty) return true;
            switch (Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, Resources.Confirm_UnsavedChanged_Message, Resources.Confirm_UnsavedChanged_Title, MessageBoxButton.YesNoCancel, MessageBoxImage.Question))
            {
                case MessageBoxResult.Yes:
                    return Save(false);
                case MessageBoxResult.No:
                    return true;
                default:
                    return false;
            }
        }

        void NewShow()
        {
            // Playback is stopped and the lights are cleared before the collections empty. The
            // clears run under _loading so they do not mark the show dirty. The controller and
            // connection are kept across a new show.
            Stop();
            _loading = true;
            _channels.Clear();
            _simulatorItems.Clear();
            // The backing fields are set directly, so no Changed call and no property notification
            // happen here. Loaded raises what the window needs.
            _backgroundImage = null;
            _fileName = null;
            _soundFilePath = null;
            NAudioEngine.Instance.CloseFile();
            _loading = false;
            // Loaded resets the dirty flag, refreshes the notifications and tells the window to
            // rebuild its drawing.
            Loaded();
        }

        void Open()
        {
            // Unsaved changes are settled before the dialog opens, so cancelling the question
            // never shows a file picker.
            if (!ConfirmUnsaved()) return;
            var dialog = new Microsoft.Win32.OpenFileDialog { CheckFileExists = true, Filter = Resources.Filter_Xlight };
            if (dialog.ShowDialog() == true)
                OpenShow(dialog.FileName);
        }

        /// <summary>
        /// The file is read completely before anything is cleared, so a read failure leaves the
        /// current show untouched. After NewShow, the show is filled under _loading. A failure part
        /// way reports the error but keeps what was loaded so far, and Loaded still runs.
        /// </summary>
        void OpenShow(string path)
        {
            SimulationFile file;
            IControllerFactory factory;
            IControllerConnectionMetadata connection;
            try
            {
                file = ReadSimulationFile(path, out factory, out connection);
            }
            catch (Exception e)
            {
                ShowError(Resources.Main_Error_OpenFile_Message, Resources.Main_Error_OpenFile_Title, e);
                return;
            }

            NewShow();
            _loading = true;
            try
            {
                _fileName = path;
                // A show saved without a loadable factory leaves the previous controller in place,
                // because NewShow does not reset it.
                if (factory != null)
                    SetController(factory, connection);
                foreach (Channel channel in file.Channels)
                    _channels.Add(channel);
                foreach (SimulationFileSimItem fileItem in file.SimulatorItems)
                {
                    var item = new SimulatorItem(fileItem.Name);
                    item.Graphics = fileItem.Graphics.CreateGraphics();
                    // Lights are linked back to channels by name, using a culture-sensitive,
                    // case-sensitive comparison. The first channel with that name wins, and a name
                    // with no matching channel leaves the light unlinked.
                    item.Channel = _channels.FirstOrDefault(c => string.Compare(c.Name, fileItem.ChannelName) == 0);
                    _simulatorItems.Add(item);
                }
                _backgroundImage = file.BackgroundImage;
                if (file.SoundData != null)
                {
                    // Only the file name is taken, so the sound is written inside the temp folder.
                    string soundPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(file.SoundFileName));
                    // Any temp file with the same name is overwritten. That copy becomes
                    // _soundFilePath, so the next save embeds it again.
                    File.WriteAllBytes(soundPath, file.SoundData);
                    OpenSound(soundPath);
                }
                // The recent list is updated only once the file has been read. A later failure in
                // this block still leaves the path at the front.
                AddRecentFile(path);
            }
            catch (Exception e)
            {
                ShowError(Resources.Main_Error_OpenFile_Message, Resources.Main_Error_OpenFile_Title, e);
            }
            finally
            {
                // _loading is cleared even after an error. Otherwise every later edit would be
                // ignored by Changed.
                _loading = false;
            }
            Loaded();
        }

        static void ShowError(string message, string title, Exception e)
        {
            // The message resource is a format string whose first placeholder receives the
            // exception's message.
            Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, string.Format(message, e.Message), title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Saves to the show's file, or asks for one first; false when nothing was saved.
        /// </summary>
        bool Save(bool saveAs)
        {
            // Saving to the known path needs no dialog. Save As, or a show never saved, asks for a
            // path, and cancelling returns false before anything is written.
            string path = _fileName;
            if (saveAs || path == null)
            {
                var dialog = new Microsoft.Win32.SaveFileDialog { AddExtension = true, OverwritePrompt = true, Filter = Resources.Filter_Xlight };
                if (dialog.ShowDialog() != true) return false;
                path = dialog.FileName;
            }

            try
            {
                // The file is built from the live channels, and CreateSimulationFile refreshes
                // their settings dictionaries as it goes.
                SimulationFile file = CreateSimulationFile(_channels, _controllerFactory, _connectionMetadata);
                foreach (SimulatorItem item in _simulatorItems)
                    file.SimulatorItems.Add(new SimulationFileSimItem(item.Name, item.Channel == null ? null : item.Channel.Name, item.Graphics.CreateSerializedObject()));
                file.BackgroundImage = _backgroundImage;
                if (_soundFilePath != null)
                {
                    // The sound's bytes are embedded, so the show file carries its own sound. Only
                    // the file name is kept with them. A sound file that can no longer be read
                    // fails the whole save.
                    file.SoundData = File.ReadAllBytes(_soundFilePath);
                    file.SoundFileName = Path.GetFileName(_soundFilePath);
                }
                WriteSimulationFile(path, file);
            }
            catch (Exception e)
            {
                ShowError(Resources.Main_Error_SaveFile_Message, Resources.Main_Error_SaveFile_Title, e);
                return false;
            }

            // The show takes the new path and becomes clean only after a successful write.
            _fileName = path;
            IsDirty = false;
            // Title is raised here because a Save As of an already clean show changes the name
            // without changing IsDirty.
            OnPropertyChanged("Title");
            AddRecentFile(path);
            return true;
        }

        /// <summary>
        /// The path moves to, or is inserted at, the front, and an existing entry matches
        /// case-insensitively. For example, with ten entries and a new path, the new one takes
        /// index 0, and the old tenth, now at index 10, is removed. The user settings are saved at
        /// once.
        /// </summary>
        void AddRecentFile(string path)
        {
            RecentFile existing = _recentFiles.FirstOrDefault(r => string.Compare(r.Path, path, StringComparison.OrdinalIgnoreCase) == 0);
            if (existing != null)
                _recentFiles.Remove(existing);
            _recentFiles.Insert(0, new RecentFile(path));
            while (_recentFiles.Count > RECENT_FILE_COUNT)
                _recentFiles.RemoveAt(RECENT_FILE_COUNT);

            // The collection is replaced as a whole and refilled in the list's order, most recent
            // first.
            Settings.Default.RecentFiles = new StringCollection();
            Settings.Default.RecentFiles.AddRange(_recentFiles.Select(r => r.Path).ToArray());
            Settings.Default.Save();
        }

        void Loaded()
        {
            // Every new or opened show starts clean. Title is raised again because the file name
            // may have changed while IsDirty stayed false.
            IsDirty = false;
            OnPropertyChanged("Title");
            UpdateNotifications();
            // Raised last, after _loading is already false, so the window rebuilds from complete
            // SimulatorItems and BackgroundImage.
            if (ShowLoaded != null)
                ShowLoaded(this, EventArgs.Empty);
        }

        void LoadSoundFile()
        {
            // Replacing an existing sound asks first. Refusing, or cancelling the dialog, changes
            // nothing.
            if (_soundFilePath != null && Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, Resources.Main_Confirm_ChangeSound_Message, Resources.Main_Confirm_ChangeSound_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            var dialog = new Microsoft.Win32.OpenFileDialog { CheckFileExists = true, Filter = Resources.Filter_Audio };
            if (dialog.ShowDialog() != true) return;
            // Playback stops before the engine opens another file, so no simulator runs against
            // the old sound.
            Stop();
            try
            {
                OpenSound(dialog.FileName);
            }
            catch (Exception e)
            {
                // A failed open clears the path, so the show has no sound and the sound
                // notification comes back.
                _soundFilePath = null;
                ShowError(Resources.Main_Error_OpenFile_Message, Resources.Main_Error_OpenFile_Title, e);
            }
            // The show is marked changed even after a failure, which also refreshes the
            // notifications.
            Changed();
        }

        void OpenSound(string path)
        {
            NAudioEngine.Instance.OpenFile(path);
            // The path is set only after the engine opened the file without throwing.
            _soundFilePath = path;
        }

        #endregion

        #region Controller

        void SelectController()
        {
            // The editor starts from the current factory and connection. Cancelling, or choosing
            // nothing, changes nothing.
            var editor = new ControllerMetadataEditor(_controllerFactory, _connectionMetadata) { Owner = Application.Current.MainWindow };
            if (editor.ShowDialog() != true || editor.SelectedController == null) return;

            IControllerFactory factory = editor.SelectedController.ControllerFactory;
            // Switching to a factory of another type drops every channel's settings, every item's
            // light settings and every light's type, because those are the old controller's
            // metadata types. Choosing the same type, or choosing when there was no controller,
            // keeps them.
            if (_controllerFactory != null && factory.GetType() != _controllerFactory.GetType())
            {
                // Channel and light settings belong to the controller they were made for.
                foreach (Channel channel in _channels)
                {
                    channel.ChannelMetadata = null;
                    channel.ChannelProperties.Clear();
                    foreach (ChannelItem item in channel.Items)
                        item.Metadata = null;
                }
                foreach (SimulatorItem item in _simulatorItems)
                    item.Graphics.MetadataType = null;
            }
            // The new connection is stored and a controller is made if the connection is valid.
            // Then the show is marked changed, which refreshes the channel notices.
            SetController(factory, editor.SelectedObject as IControllerConnectionMetadata);
            Changed();
        }

        /// <summary>
        /// Keeps the factory and connection and makes the controller when the connection is valid.
        /// </summary>
        void SetController(IControllerFactory factory, IControllerConnectionMetadata connection)
        {
            // The previous controller's handler is detached before it is disposed, so it can no
            // longer change IsConnected. The factory must not be null. Callers pass one taken from
            // the editor or from a file that was read.
            if (_controller != null)
            {
                _controller.PropertyChanged -= Controller_PropertyChanged;
                _controller.Dispose();
            }
            _controller = null;
            IsConnected = false;
            // The factory and connection are stored even when the connection is invalid.
            // _controller then stays null, and the show is still saved with those settings.
            _controllerFactory = factory;
            _connectionMetadata = connection;

            if (factory.IsValidConnection(connection))
            {
                _controller = factory.CreateController(connection);
                _controller.PropertyChanged += Controller_PropertyChanged;
                // The state starts from IsAvailable. Controller_PropertyChanged keeps it current
                // afterwards.
                IsConnected = _controller.IsAvailable;
            }
            OnPropertyChanged("ControllerName");
            OnPropertyChanged("LightTypes");
        }

        void Controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Every controller property change re-reads availability. A null controller counts as
            // not connected.
            IsConnected = _controller != null && _controller.IsAvailable;
        }

        /// <summary>
        /// Switches one channel on the controller and its drawn lights, from any thread.
        /// </summary>
        void SwitchChannel(Channel channel, bool powerOn, TimeSpan duration, IControllerLightMetadata lightMetadata)
        {
            // The controller is called on the calling thread, and only the drawing goes through
            // the dispatcher. The lights switched are those whose Channel is this very channel
            // object.
            SetControllerChannel(channel.ChannelMetadata, powerOn, duration, lightMetadata);
            ShowLights(_simulatorItems.Where(s => s.Channel == channel).Select(s => s.Graphics), powerOn);
        }

        void SetControllerChannel(IControllerChannelMetadata channelMetadata, bool powerOn, TimeSpan duration, IControllerLightMetadata lightMetadata)
        {
            // Without an available controller, or without controller settings on the channel,
            // nothing is sent. Playback and tests still light the drawing without hardware.
            if (_controller != null && _controller.IsAvailable && channelMetadata != null)
                _controller.SetChannel(channelMetadata, powerOn, duration, lightMetadata);
        }

        /// <summary>
        /// Lights or darkens graphics on the window's thread, where the query is also read.
        /// </summary>
        void ShowLights(IEnumerable<GraphicsBase> graphics, bool powerOn)
        {
            // Lights added or removed between this call and the action running are taken as they
            // are when it runs on the window thread.
            _dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (GraphicsBase light in graphics)
                {
                    // When on, a light takes its own ObjectColor as its light colour. When off,
                    // the light colour becomes null.
                    light.LightColor = powerOn ? light.ObjectColor : (Color?)null;
                    var line = light as GraphicsMultiPointLine;
                    // When switched off, multi-point lines also clear each point's colour, because
                    // the simulator's colour handler may have coloured points one by one.
                    if (line != null && !powerOn)
                        for (int index = 0; index < line.GetPoints().Length; index++)
                            line.SetPointColor(index, null);
                }
            }));
        }

        /// <summary>Switches every light off, on the controller and in the drawing.</summary>
        void ClearLights()
        {
            // The controller is told to clear only when it is available. The drawing is always
            // darkened.
            if (_controller != null && _controller.IsAvailable)
                _controller.Clear();
            ShowLights(_simulatorItems.Select(s => s.Graphics), false);
        }

        #endregion

        #region Playback

        void Play()
        {
            // Without a playable sound, Play does nothing. The randomizer is turned off first so
            // it does not switch channels during the show.
            if (!NAudioEngine.Instance.CanPlay) return;
            RandomizerOn = false;
            // The engine starts a finished song from 0, so the lights start where the sound does.
            NAudioEngine.Instance.Play();
            // The simulator gets every light but only the enabled channels. Its start offset is
            // the engine's position in whole milliseconds: 12.3456 s gives 12345.
            _simulator = new Simulator(_simulatorItems, _channels.Where(c => !c.Disabled).ToList(), (int)(NAudioEngine.Instance.ChannelPosition * 1000));
            _simulator.ChangeChannelVisibility += Simulator_ChangeChannelVisibility;
            _simulator.ChangeSimulatorChannelVisibility += Simulator_ChangeSimulatorChannelVisibility;
            _simulator.Start();
            OnPropertyChanged("IsPlaying");
        }

        void Pause()
        {
            // Without playing sound, Pause does nothing. The simulator is cancelled rather than
            // paused, and the lights keep their state. Play later builds a new simulator from the
            // position.
            if (!NAudioEngine.Instance.CanPause) return;
            NAudioEngine.Instance.Pause();
            CancelSimulator();
        }

        void Stop()
        {
            // Also called before a new show or a new sound, when nothing may be playing. Each step
            // checks for itself whether there is anything to stop.
            if (NAudioEngine.Instance.CanStop)
                NAudioEngine.Instance.Stop();
            CancelSimulator();
            ClearLights();
        }

        bool CancelSimulator()
        {
            // Returns whether a simulator was running. The end-of-song handler clears the lights
            // only in that case.
            if (_simulator == null) return false;
            _simulator.Cancel();
            _simulator.ChangeChannelVisibility -= Simulator_ChangeChannelVisibility;
            _simulator.ChangeSimulatorChannelVisibility -= Simulator_ChangeSimulatorChannelVisibility;
            _simulator = null;
            OnPropertyChanged("IsPlaying");
            return true;
        }

        void Simulator_ChangeChannelVisibility(object sender, ChangeChannelVisibilityArgs e)
        {
            // The controller channel is switched first, using the simulator's metadata.
            SetControllerChannel(e.ChannelMetadata, e.PowerOn, e.Duration, e.LightMetadata);
            // Light simulators colour their graphics themselves while they run.
            if (!e.CustomSimulatorController)
                ShowLights(e.Graphics, e.PowerOn);
        }

        void Simulator_ChangeSimulatorChannelVisibility(object sender, LightSimulatorColorChangeEventArgs e)
        {
            _dispatcher.BeginInvoke(new Action(() =>
            {
                // Brightness scales only the alpha. For example, A 255 with Brightness 128 gives
                // an alpha of 128, and the red, green and blue values stay.
                Color color = Color.FromArgb((byte)(e.Color.A * e.Brightness / 255), e.Color.R, e.Color.G, e.Color.B);
                var line = e.Graphics as GraphicsMultiPointLine;
                // Plain graphics, and lines without multi-colour, take the colour as a whole.
                if (line == null || !line.UseMultiColor)
                {
                    e.Graphics.LightColor = color;
                    return;
                }
                for (int index = 0; index < line.GetPoints().Length; index++)
                {
                    // A null PointIndexes colours every point. Otherwise the listed points get the
                    // colour, and the rest are cleared only when TurnNonIndexedOff is set, or else
                    // keep their colour.
                    if (e.PointIndexes == null || e.PointIndexes.Contains(index))
                        line.SetPointColor(index, color);
                    else if (e.TurnNonIndexedOff)
                        line.SetPointColor(index, null);
                }
            }));
        }

        void Audio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Engine changes are relayed as the view model's millisecond properties. When CanPlay
            // turns true with the position at or past the length, the song has ended. The
            // simulator is then cancelled, and the lights are cleared only if one was running,
            // thanks to short-circuit evaluation.
            if (e.PropertyName == "ChannelPosition")
                OnPropertyChanged("TimelinePosition");
            else if (e.PropertyName == "ChannelLength")
                OnPropertyChanged("SongLength");
            else if (e.PropertyName == "CanPlay" && NAudioEngine.Instance.CanPlay && NAudioEngine.Instance.ChannelPosition >= NAudioEngine.Instance.ChannelLength && CancelSimulator())
                ClearLights();
        }

        void Randomizer_SwitchChannel(object sender, SwitchChannelEventArgs e)
        {
            // Indexes at or beyond the current channel count are ignored, because the randomizer
            // was started with the channel count at that time. Its switches carry zero duration
            // and no light settings.
            if (e.Channel < _channels.Count)
                SwitchChannel(_channels[e.Channel], e.PowerOn, TimeSpan.Zero, null);
        }

        void TestChannels()
        {
            // Every channel gets a test row, including disabled ones, and all rows start off.
            var tests = _channels.Select(c => new ChannelTest(c, c.Name, false)).ToList();
            foreach (ChannelTest test in tests)
                test.PropertyChanged += (s, e) => SwitchChannel(test.Channel, test.PowerOn, TimeSpan.Zero, null);
            new ChannelTester(tests) { Owner = Application.Current.MainWindow }.ShowDialog();
            // After the modal dialog closes, every row's PowerOn is set to false, which goes
            // through the same handlers.
            foreach (ChannelTest test in tests)
                test.PowerOn = false;
        }

        #endregion

        #region Channels and items

        void CreateChannel()
        {
            // The new channel is numbered one past the current count, so with three channels the
            // new one gets 4.
            _channels.Add(new Channel(string.Format("{0} {1}", Resources.Main_NewChannel, _channels.Count + 1)));
        }

        void EditChannelProperties(Channel channel)
        {
            if (channel == null) return;
            // The editor works on the channel itself. The show is marked changed whether the
            // dialog was accepted or not.
            new ControllerMetadataEditor(_controllerFactory, channel) { Owner = Application.Current.MainWindow }.ShowDialog();
            Changed();
        }

        void EditChannelTimes(Channel channel)
        {
            if (channel == null) return;
            // Cancelling the editor leaves the channel's items unchanged.
            var editor = new ChannelTimesEditor(channel) { Owner = Application.Current.MainWindow };
            if (editor.ShowDialog() != true) return;

            // Edited times and settings are applied by the items' original indexes, so they must
            // come before any removal.
            foreach (ChannelTimes times in editor.Times)
            {
                ChannelItem item = channel.Items[times.ItemIndex];
                item.StartTime = times.StartTime;
                item.EndTime = times.EndTime;
                item.Metadata = times.Metadata;
            }
            // Items are removed from the highest index down, so earlier removals do not shift
            // later ones. Removing 1 and 3 removes 3 first. The Items change handlers mark the
            // show dirty.
            foreach (int index in editor.RemovedItems.OrderByDescending(i => i))
                channel.Items.RemoveAt(index);
        }

        /// <summary>Blocks drawn on the timeline.</summary>
        public void AddChannelItems(AddChannelItemsEventArgs e)
        {
            // ChannelIndex indexes the Channels collection in its current order.
            foreach (AddChannelItemsEventArgs.AddChannelItem add in e.Items)
                AddItem(_channels[add.ChannelIndex], add.ChannelItem);
        }

        /// <summary>
        /// A new item gets light settings of the light type of the drawn light linked to its
        /// channel.
        /// </summary>
        void AddItem(Channel channel, ChannelItem item)
        {
            // The light type comes from the first light linked to the channel that has one. An
            // item that already has metadata, or that finds no such light or no controller, is
            // added as it is.
            Type type = _simulatorItems.Where(s => s.Channel == channel && s.Graphics.MetadataType != null).Select(s => s.Graphics.MetadataType).FirstOrDefault();
            if (item.Metadata == null && type != null && _controllerFactory != null)
                item.Metadata = _controllerFactory.CreateControllerLightMetadata(type);
            channel.Items.Add(item);
        }

        /// <summary>The drawn light's type (or channel) changed: its channel's items follow.</summary>
        public void ApplyLightType(SimulatorItem simulatorItem)
        {
            // Every item of the light's channel whose metadata is missing or of another type gets
            // fresh metadata of the new type. Items already of that type keep their settings.
            Type type = simulatorItem.Graphics.MetadataType;
            if (simulatorItem.Channel != null && type != null && _controllerFactory != null)
                foreach (ChannelItem item in simulatorItem.Channel.Items)
                    if (item.Metadata == null || item.Metadata.GetType() != type)
                        item.Metadata = _controllerFactory.CreateControllerLightMetadata(type);
            // The show is marked changed even when there was no channel, type or factory to apply.
            Changed();
        }

        public void EditChannelItems(List<ChannelItem> items)
        {
            // An empty list opens nothing. Only an accepted edit marks the show dirty.
            if (items.Count > 0 && new ChannelItemEditor(items) { Owner = Application.Current.MainWindow }.ShowDialog() == true)
                Changed();
        }

        public void SelectChannelItems(List<ChannelItem> items)
        {
            // HasSelection follows the list, so an empty list disables copy, cut and delete.
            _editManager.SelectedChannelItems = items;
            _editManager.HasSelection = items.Count > 0;
        }

        /// <summary>
        /// The pointer's time (a zero width) or the selection's span, in milliseconds.
        /// </summary>
        public void ShowPosition(Rect bounds)
        {
            // The time is shown as hours, minutes, seconds and milliseconds: a Left of 83250 shows
            // 00:01:23.250.
            StatusStart = string.Format("{0}: {1:hh\\:mm\\:ss\\.fff}", Resources.Status_Start, TimeSpan.FromMilliseconds(bounds.Left));
            // A zero-width rectangle is just the pointer. It updates only the start text and
            // leaves the end text and the engine's selection as they were.
            if (bounds.Width == 0)
                return;
            StatusEnd = string.Format("{0}: {1:hh\\:mm\\:ss\\.fff}", Resources.Status_End, TimeSpan.FromMilliseconds(bounds.Right));
            NAudioEngine.Instance.SelectionBegin = TimeSpan.FromMilliseconds(bounds.Left);
            NAudioEngine.Instance.SelectionEnd = TimeSpan.FromMilliseconds(bounds.Right);
        }

        void Copy()
        {
            // Clones are stored, so later edits to the originals do not reach the copy buffer. The
            // selected channel is recorded along with them.
            if (!_editManager.HasSelection) return;
            _editManager.EditChannel = _selectedChannel;
            _editManager.EditChannelItems = new ObservableCollection<ChannelItem>(_editManager.SelectedChannelItems.Select(i => i.Clone() as ChannelItem));
            _editManager.CanPaste = true;
        }

        /// <summary>
        /// Clones of the copied items into the selected channel, the earliest at the play position
        /// and the others keeping their distance from it.
        /// </summary>
        void Paste()
        {
            // Without a copy, a target channel or copied items, Paste does nothing.
            if (!_editManager.CanPaste || _selectedChannel == null || _editManager.EditChannelItems.Count == 0) return;
            long first = _editManager.EditChannelItems.Min(i => i.StartTime.Ticks);
            // The play position is converted to ticks so it can be compared with the items'
            // DateTime ticks.
            long position = (long)(NAudioEngine.Instance.ChannelPosition * TimeSpan.TicksPerSecond);
            foreach (ChannelItem copied in _editManager.EditChannelItems)
            {
                var item = copied.Clone() as ChannelItem;
                // The item's start is shifted by the play position minus the earliest start.
                // Copied items at 10 s and 12 s, pasted at 30 s, start at 30 s and 32 s. Every
                // paste clones again, so pasting twice gives independent items.
                item.StartTime = new DateTime(position + copied.StartTime.Ticks - first);
                item.EndTime = new DateTime(position + copied.EndTime.Ticks - first);
                // AddItem gives pasted items without metadata the channel's light type.
                AddItem(_selectedChannel, item);
            }
        }

        void ConfirmRemoveSelected()
        {
            // Without a selection, nothing is asked. Only a Yes removes the items.
            if (_editManager.HasSelection && Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, Resources.Main_Confirm_RemoveSelected_Message, Resources.Main_Confirm_RemoveSelected_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                RemoveSelected();
        }

        void RemoveSelected()
        {
            if (!_editManager.HasSelection) return;
            // The selection is copied first because the removals below change the channels. Each
            // item is removed from whichever channel holds it, and the other channels ignore it.
            foreach (ChannelItem item in _editManager.SelectedChannelItems.ToList())
                foreach (Channel channel in _channels)
                    channel.Items.Remove(item);
            // An empty selection is set afterwards, which also clears HasSelection.
            SelectChannelItems(new List<ChannelItem>());
        }

        /// <summary>
        /// One item in each chosen channel, in the list's order (or reversed), the span split
        /// evenly between them.
        /// </summary>
        void Sweep()
        {
            // Cancelling the tool adds nothing.
            var tool = new ToolSweepLights(_channels) { Owner = Application.Current.MainWindow };
            if (tool.ShowDialog() != true) return;

            List<Channel> included = tool.Channels.Where(c => c.Include).Select(c => c.Channel).ToList();
            if (tool.Reverse)
                included.Reverse();
            // The span is split into equal whole-tick steps. From 0 s to 4 s over four channels,
            // the items run 0–1, 1–2, 2–3 and 3–4 s, and any remainder of the division is left out
            // at the end.
            long step = (tool.EndTime.Ticks - tool.StartTime.Ticks) / included.Count;
            for (int index = 0; index < included.Count; index++)
            {
                // The items are created without metadata, so AddItem gives each one its channel's
                // light type.
                var item = new ChannelItem(null, new DateTime(tool.StartTime.Ticks + index * step));
                item.EndTime = new DateTime(tool.StartTime.Ticks + (index + 1) * step);
                AddItem(included[index], item);
            }
        }

        #endregion

        #region Simulator items

        /// <summary>A graphic drawn on the simulator canvas becomes a light.</summary>
        public void AddSimulatorItem(GraphicsBase graphics)
        {
            // The new light is numbered one past the current count and starts unlinked. It becomes
            // the selected light.
            var item = new SimulatorItem(string.Format("{0} {1}", Resources.Main_NewSimulator, _simulatorItems.Count + 1)) { Graphics = graphics };
            _simulatorItems.Add(item);
            SelectedSimulatorItem = item;
        }

        void DeleteSimulatorItem()
        {
            // Only a selected light, and only after a Yes, is removed. The collection handler then
            // marks the show changed.
            if (_selectedSimulatorItem != null && Xceed.Wpf.Toolkit.MessageBox.Show(Application.Current.MainWindow, Resources.Main_Confirm_DeleteSimulator_Message, Resources.Main_Confirm_DeleteSimulator_Title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                _simulatorItems.Remove(_selectedSimulatorItem);
        }

        #endregion

        #region Changes and notifications

        void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Each added channel, its Items collection and every item already in it are watched.
            // All three are released for removed channels, so a change anywhere in the show
            // reaches Changed.
            Watch(e, Channel_PropertyChanged, (Channel channel, bool add) =>
            {
                if (add)
                    channel.Items.CollectionChanged += Items_CollectionChanged;
                else
                    channel.Items.CollectionChanged -= Items_CollectionChanged;
                foreach (ChannelItem item in channel.Items)
                    if (add)
                        item.PropertyChanged += Item_PropertyChanged;
                    else
                        item.PropertyChanged -= Item_PropertyChanged;
            });
            Changed();
        }

        void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The sender is one channel's Items. Items added to it are watched and removed ones
            // are released.
            Watch<ChannelItem>(e, Item_PropertyChanged, null);
            Changed();
        }

        void SimulatorItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            Watch<SimulatorItem>(e, SimulatorItem_PropertyChanged, null);
            Changed();
        }

        /// <summary>
        /// Follows the property changes of what a collection change adds and drops those of what
        /// it removes.
        /// </summary>
        static void Watch<T>(NotifyCollectionChangedEventArgs e, PropertyChangedEventHandler handler, Action<T, bool> more) where T : INotifyPropertyChanged
        {
            // Old items are handled before new ones, so a Replace that puts back the same object
            // ends with its handler attached once.
            if (e.OldItems != null)
                foreach (T item in e.OldItems)
                {
                    item.PropertyChanged -= handler;
                    if (more != null) more(item, false);
                }
            if (e.NewItems != null)
                foreach (T item in e.NewItems)
                {
                    item.PropertyChanged += handler;
                    if (more != null) more(item, true);
                }
        }

        void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The menu tick is refreshed for the selected channel, since its Disabled state may
            // have changed.
            if (sender == _selectedChannel)
                OnPropertyChanged("SelectedChannelEnabled");
            Changed();
        }

        void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Changed();
        }

        void SimulatorItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Relinking a light to another channel applies the light's type to the items of its
            // new channel.
            if (e.PropertyName == "Channel")
                ApplyLightType(sender as SimulatorItem);
            Changed();
        }

        /// <summary>The show changed: it needs saving and its notifications are renewed.</summary>
        public void Changed()
        {
            // Ignored while loading. Otherwise the show becomes dirty and the whole notification
            // list is rebuilt.
            if (_loading) return;
            IsDirty = true;
            UpdateNotifications();
        }

        /// <summary>What the show still lacks, each with what a double-click does about it.</summary>
        void UpdateNotifications()
        {
            // The list is rebuilt from scratch in a fixed order: sound, channels, controller, then
            // each channel's notices, then unlinked lights.
            _notifications.Clear();
            if (_soundFilePath == null)
                _notifications.Add(new Notification(Resources.Notification_SoundFile_Category, string.Format(Resources.Notification_SoundFile_Description, ShowName, string.Empty), Notification.NotificationActions.LoadSoundFile));
            if (_channels.Count == 0)
                _notifications.Add(new Notification(Resources.Notification_Channel_Category, string.Format(Resources.Notification_MissingChannel_Description, Resources.Main_NewChannel, ShowName), Notification.NotificationActions.CreateChannel));
            // The check uses _controller, so a stored but invalid connection still produces the
            // controller notice.
            if (_controller == null)
                _notifications.Add(new Notification(Resources.Notification_Controller_Category, string.Format(Resources.Notification_Controller_Description, ControllerName, Resources.Menu_File_Connection), Notification.NotificationActions.SelectController));
            foreach (Channel channel in _channels)
            {
                if (channel.ChannelMetadata == null)
                    _notifications.Add(new Notification(channel.Name, string.Format(Resources.Notification_Channel_MissingMetadata_Description, channel.Name, ControllerName), Notification.NotificationActions.ChannelController));
                if (channel.Items.Count == 0)
                    _notifications.Add(new Notification(channel.Name, string.Format(Resources.Notification_ChannelMissingItems_Description, channel.Name), Notification.NotificationActions.None));
                // A channel with no light linked to it cannot show anything on the canvas.
                if (!_simulatorItems.Any(s => s.Channel == channel))
                    _notifications.Add(new Notification(channel.Name, string.Format(Resources.Notification_ChannelMissingLinks_Description, channel.Name), Notification.NotificationActions.None));
            }
            foreach (SimulatorItem item in _simulatorItems.Where(s => s.Channel == null))
                _notifications.Add(new Notification(item.Name, string.Format(Resources.Notification_SimulatorMissingLinks_Description, item.Name, Resources.TabSimulator_Column_Channel), Notification.NotificationActions.None));
        }

        void RunNotification(Notification notification)
        {
            // A null, or anything that is not a Notification, does nothing. Actions not listed
            // here, such as None, do nothing either.
            if (notification == null) return;
            switch (notification.Action)
            {
                case Notification.NotificationActions.LoadSoundFile:
                    LoadSoundFile();
                    break;
                case Notification.NotificationActions.CreateChannel:
                    CreateChannel();
                    break;
                case Notification.NotificationActions.SelectController:
                    SelectController();
                    break;
                case Notification.NotificationActions.ChannelController:
                    // The channel is found by matching the notification's Item against channel
                    // names. With duplicate names the first channel opens, and with no match
                    // EditChannelProperties returns at once.
                    EditChannelProperties(_channels.FirstOrDefault(c => c.Name == notification.Item));
                    break;
            }
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // The randomizer and simulator are stopped before the lights are cleared, so nothing
            // switches them back on. Then the controller and the shared audio engine are disposed.
            RandomizerOn = false;
            CancelSimulator();
            ClearLights();
            if (_controller != null)
                _controller.Dispose();
            _controller = null;
            NAudioEngine.Instance.Dispose();
        }

        #endregion

        private void OnPropertyChanged(string propertyName)
        {
            // Handlers are copied by nothing here. The event is checked and raised on the current
            // thread.
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
