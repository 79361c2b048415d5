/*
 * Plays a playlist of saved show files one after another, keeping the audio engine and a light
 * simulator in step and passing the simulator's channel on/off events to a controller. Selecting
 * an index loads that show: its embedded sound is written to the temp folder and opened, a
 * controller factory named in the file builds the controller and channel metadata, and simulator
 * items are linked to channels by name. Play starts the simulator at the current audio position.
 * When the audio engine reports CanPlay with the position at the end of the track, the next entry
 * is selected and played. Pause and Stop cancel and drop the simulator; Stop also clears the
 * controller's outputs.
 */
using Xlights.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace Xlights
{
    class PlaylistPlayerViewModel : INotifyPropertyChanged, IDisposable
    {

        ObservableCollection<PlayListItem> _items = new ObservableCollection<PlayListItem>();
        ObservableCollection<Channel> _channels = new ObservableCollection<Channel>();
        List<SimulatorItem> _simulatorItems = new List<SimulatorItem>();
        RelayCommand _browseProjectCommand;
        RelayCommand _playCommand;
        RelayCommand _pauseCommand;
        RelayCommand _stopCommand;
        double _delay;
        string _soundFilePath;
        /// <summary>
        /// True only when the most recent OpenFile completed without an exception; Play skips
        /// entries while it is false.
        /// </summary>
        bool _validFile = false;
        IControllerFactory _controllerFactory;
        IControllerConnectionMetadata _connectionMetadata;
        IController _controller;
        bool _isConnected;

        Simulator _simulator;

        /// <summary>
        /// Starts at 0 while the list is empty; any other value outside 0..Count-1 means no show is
        /// selected.
        /// </summary>
        int _selectedItemIndex;

        public event PropertyChangedEventHandler PropertyChanged;
        public PlaylistPlayerViewModel()
        {
            _browseProjectCommand = new RelayCommand(a => LoadProject());
            _playCommand = new RelayCommand(a => Play());
            _pauseCommand = new RelayCommand(a => Pause());
            _stopCommand = new RelayCommand(a => Stop());
            NAudioEngine.Instance.PropertyChanged += new PropertyChangedEventHandler(Audio_PropertyChanged);
        }

        /// <summary>
        /// A CanPlay change with the position equal to the length and above zero means the track
        /// played to its end. Advancing the index opens the next show, and Play starts it. After
        /// the last entry the index becomes Count, nothing opens and Play returns.
        /// </summary>
        void Audio_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "CanPlay")
            {
                if (NAudioEngine.Instance.ChannelLength == NAudioEngine.Instance.ChannelPosition
                    && NAudioEngine.Instance.ChannelPosition > 0)
                {
                    SelectedIndex += 1;
                    Play();
                }
            }
        }

        /// <summary>
        /// Reads a serialized List&lt;PlayListItem&gt; through ShowFileBinder and replaces the
        /// current playlist; any read or cast failure only shows an error and leaves the old list
        /// in place.
        /// </summary>
        void LoadProject()
        {
            Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.AddExtension = true;
            dialog.CheckFileExists = true;
            dialog.Filter = Properties.Resources.Filter_Playlist;
            dialog.Multiselect = false;

            bool? result = dialog.ShowDialog();

            if (!result.HasValue || !result.Value) return;

            using (System.IO.FileStream stream = new System.IO.FileStream(dialog.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
            {
                try
                {
                    var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new Utilities.ShowFileBinder() };
                    var items = (List<PlayListItem>)formatter.Deserialize(stream);

                    // Setting -1 first makes the later assignment of 0 a real change, so the
                    // setter opens the first show even when 0 was already selected.
                    SelectedIndex = -1;
                    _items.Clear();
                    foreach (PlayListItem item in items)
                    {
                        // Missing files stay in the list, marked not Found, so the setter never
                        // opens them and Play skips them.
                        if (!System.IO.File.Exists(item.FilePath)) item.Found = false;
                        else item.Found = true;
                        _items.Add(item);
                    }
                    // With an empty list, 0 is out of range, so nothing is opened.
                    SelectedIndex = 0;
                }
                catch (Exception e)
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show(System.Windows.Application.Current.MainWindow, string.Format(Properties.Resources.PlayListEditor_Open_Error_Message, e.Message), Properties.Resources.PlayListEditor_Open_Error_Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }
            }

        }

        /// <summary>
        /// Skips forward past entries that are missing or whose file failed to load, because each
        /// increment of SelectedIndex opens the next found file and updates _validFile. Example:
        /// with entries [corrupt, missing, good] at index 0, _validFile is false, so index 1 is
        /// tried; it is not Found, so nothing loads and _validFile stays false; index 2 then loads,
        /// _validFile becomes true and the loop breaks.
        /// </summary>
        void Play()
        {
            if (!NAudioEngine.Instance.CanPlay) return;

            // Nothing plays while no show is selected (-1).
            while (_selectedItemIndex >= 0 && _selectedItemIndex < _items.Count)
            {
                if (_items[_selectedItemIndex].Found && _validFile)
                {
                    break;
                }
                SelectedIndex += 1;
            }
            // The loop ran past the end of the list, so there is nothing to play.
            if (_selectedItemIndex < 0 || _selectedItemIndex >= _items.Count) return;

            // The audio position is scaled by 1000 and truncated for the simulator's start time; a
            // position of 12.5 gives 12500.
            int time = (int)(NAudioEngine.Instance.ChannelPosition * 1000);

            // A new simulator is built on every Play and subscribed before Start, so no events are
            // missed; Pause and Stop release it.
            _simulator = new Simulator(_simulatorItems, _channels, time);
            _simulator.ChangeChannelVisibility += new EventHandler<ChangeChannelVisibilityArgs>(_simulator_ChangeChannelVisibility);
            NAudioEngine.Instance.Play();
            _simulator.Start();
        }

        /// <summary>
        /// Without a controller, events are dropped and the show runs only in the simulator.
        /// </summary>
        void _simulator_ChangeChannelVisibility(object sender, ChangeChannelVisibilityArgs e)
        {
            if (_controller != null) _controller.SetChannel(e.ChannelMetadata, e.PowerOn, e.Duration, e.LightMetadata);
        }

        /// <summary>
        /// Unsubscribing with a new delegate works because delegates with the same target and
        /// method compare equal. This path assumes Play created a simulator.
        /// </summary>
        void Pause()
        {
            if (!NAudioEngine.Instance.CanPause) return;

            NAudioEngine.Instance.Pause();
            _simulator.Cancel();
            _simulator.ChangeChannelVisibility -= new EventHandler<ChangeChannelVisibilityArgs>(_simulator_ChangeChannelVisibility);
            _simulator = null;
        }

        /// <summary>
        /// The null check is needed because OpenFile and Dispose call Stop when no simulator
        /// exists. ClearPorts then turns off the controller's outputs.
        /// </summary>
        void Stop()
        {
            if (!NAudioEngine.Instance.CanStop) return;

            NAudioEngine.Instance.Stop();
            if (_simulator != null)
            {
                _simulator.Cancel();
                _simulator.ChangeChannelVisibility -= new EventHandler<ChangeChannelVisibilityArgs>(_simulator_ChangeChannelVisibility);
                _simulator = null;
            }
            ClearPorts();
        }

        void ClearPorts()
        {
            if (_controller != null) _controller.Clear();
        }

        /// <summary>
        /// Stops playback and closes the current sound before reading the show, so a failed load
        /// leaves nothing playing. ObservableCollection&lt;ChannelItem&gt; is read through a
        /// surrogate under the name ChannelItems. Any exception shows an error and marks the file
        /// invalid; the stream is closed in finally either way.
        /// </summary>
        void OpenFile(string path)
        {
            System.IO.FileStream stream = null;
            try
            {
                Stop();
                NAudioEngine.Instance.CloseFile();
                stream = System.IO.File.OpenRead(path);
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter { Binder = new Utilities.ShowFileBinder() };
                var surrogateSelector  = new System.Runtime.Serialization.SurrogateSelector();
                surrogateSelector.AddSurrogate(
               typeof(ObservableCollection<ChannelItem>),
               new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.All),
                   new Utilities.ObservableCollectionSerializationSurrogate<ChannelItem>("ChannelItems"));
                formatter.SurrogateSelector = surrogateSelector;
                SimulationFile file = formatter.Deserialize(stream) as SimulationFile;

                _delay = file.Delay;
                // Only the file name is taken, so the sound is written inside the temp folder.
                _soundFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetFileName(file.SoundFileName));

                // Without embedded sound no file is opened, and the engine stays closed from the
                // CloseFile call above.
                if (file.SoundData != null)
                {
                    using (System.IO.FileStream fs = new System.IO.FileStream(_soundFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    {
                        fs.Write(file.SoundData, 0, file.SoundData.Length);
                    }
                    NAudioEngine.Instance.OpenFile(_soundFilePath);
                }

                Type factoryType;
                // The controller is rebuilt only when the file names a factory type found in the
                // loaded assemblies; otherwise the factory and controller from the previous show
                // remain in use.
                if (!String.IsNullOrEmpty(file.ConnectionFactoryInterface))
                {
                    factoryType = ViewModel.GetTypeFromLoadedAssemblies(file.ConnectionFactoryInterface);
                    if (factoryType != null)
                    {
                        _controllerFactory = Activator.CreateInstance(factoryType) as IControllerFactory;
                        // The factory creates empty metadata, the file's stored properties fill
                        // it, and only then is the controller created from it.
                        _connectionMetadata = _controllerFactory.CreateControllerMetadata();
                        ViewModel.PopulateObjectFromDictionary(file.ConnectionProperties, _connectionMetadata);
                        InitializeController();
                    }
                }

                _channels.Clear();
                foreach (Channel channel in file.Channels)
                {
                    _channels.Add(channel);
                    // Channel metadata comes from whichever factory is current, which may be one
                    // kept from an earlier show.
                    if (_controllerFactory != null)
                    {
                        channel.ChannelMetadata = _controllerFactory.CreateControllerChannelMetadata();
                        ViewModel.PopulateObjectFromDictionary(channel.ChannelProperties, channel.ChannelMetadata);
                    }
                }

                _simulatorItems.Clear();
                foreach (var fileItem in file.SimulatorItems)
                {
                    var item = new SimulatorItem(fileItem.Name);
                    item.Graphics = fileItem.Graphics.CreateGraphics();
                    _simulatorItems.Add(item);
                    // An item is linked to the first channel whose name compares equal,
                    // case-sensitively under the current culture. Each of that channel's items is
                    // given light metadata of the graphics' MetadataType when it has none, and
                    // that metadata is then filled from the stored properties.
                    if (!string.IsNullOrEmpty(fileItem.ChannelName))
                    {
                        foreach (var channel in _channels)
                        {
                            if (String.Compare(channel.Name, fileItem.ChannelName) == 0)
                            {
                                item.Channel = channel;
                                foreach (ChannelItem channelItem in channel.Items)
                                {
                                    if (channelItem.Metadata == null && item.Graphics.MetadataType != null)
                                        channelItem.Metadata = Activator.CreateInstance(item.Graphics.MetadataType) as IControllerLightMetadata;
                                    ViewModel.PopulateObjectFromDictionary(channelItem.ChannelItemProperties, channelItem.Metadata);
                                }
                                break;
                            }
                        }
                    }
                }
                _validFile = true;
            }
            catch (Exception e)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(System.Windows.Application.Current.MainWindow, string.Format(Properties.Resources.Main_Error_OpenFile_Message, e.Message), Properties.Resources.Main_Error_OpenFile_Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                _validFile = false;
            }
            finally
            {
                if (stream != null) stream.Close();
            }
        }

        /// <summary>
        /// Disposes any existing controller first, which for a ControllerBase stops its monitor
        /// thread. A new controller is created only when the factory accepts the connection
        /// metadata; otherwise none exists and IsConnected stays false.
        /// </summary>
        void InitializeController()
        {
            if (_controller != null) _controller.Dispose();
            _controller = null;
            IsConnected = false;

            if (_controllerFactory == null) return;

            if (_controllerFactory.IsValidConnection(_connectionMetadata))
            {
                _controller = _controllerFactory.CreateController(_connectionMetadata);
                _controller.PropertyChanged += new PropertyChangedEventHandler(_controller_PropertyChanged);
                IsConnected = _controller.IsAvailable;
            }
        }
        /// <summary>
        /// Reads _controller rather than sender, so it reports the controller currently held.
        /// </summary>
        void _controller_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            IsConnected = _controller.IsAvailable;
        }

        public int SelectedIndex
        {
            get { return _selectedItemIndex; }
            // Changing the index opens the show when the entry is in range and Found; any other
            // value only raises the notifications. CanBrowse is re-raised here because it is not
            // raised anywhere else.
            set
            {
                if (_selectedItemIndex == value) return;
                _selectedItemIndex = value;
                OnPropertyChanged("SelectedIndex");

                if (_selectedItemIndex >= 0 && _selectedItemIndex < _items.Count && _items[_selectedItemIndex].Found)
                    OpenFile(_items[_selectedItemIndex].FilePath);
                OnPropertyChanged("CanBrowse");
            }
        }

        public bool IsConnected
        {
            get { return _isConnected; }
            set
            {
                if (_isConnected == value) return;
                _isConnected = value;
                OnPropertyChanged("IsConnected");
            }
        }

        public bool CanBrowse
        {
            // True while the engine reports CanPlay or the playlist is empty.
            get { return NAudioEngine.Instance.CanPlay || _items.Count == 0; }
        }



        public ObservableCollection<PlayListItem> Items
        {
            get { return _items; }
        }

        public System.Windows.Input.ICommand BrowseProjectCommand { get { return _browseProjectCommand; } }
        public System.Windows.Input.ICommand PlayCommand { get { return _playCommand; } }
        public System.Windows.Input.ICommand PauseCommand { get { return _pauseCommand; } }
        public System.Windows.Input.ICommand StopCommand { get { return _stopCommand; } }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #region IDisposable Members

        /// <summary>
        /// Stop runs first so the outputs are cleared while the controller still exists. The
        /// handler is detached from the shared engine, and then the engine instance itself is
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            Stop();
            NAudioEngine.Instance.PropertyChanged -= new PropertyChangedEventHandler(Audio_PropertyChanged);
            if (_controller != null) _controller.Dispose();
            _controller = null;
            NAudioEngine.Instance.Dispose();
        }

        #endregion
    }
}
