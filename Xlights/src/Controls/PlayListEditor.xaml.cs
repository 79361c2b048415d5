/*
 * Window for building a playlist of show files. Browse reads each chosen file's description with a
 * BinaryFormatter and appends a PlayListItem to the observable Items collection shown in the bound
 * list. Open replaces that collection from a saved list and marks each entry Found by whether its
 * path exists. Save writes the collection as a List<PlayListItem> and closes with DialogResult
 * true. The window binds to itself through the command properties and CanSave, and selection
 * changes and every reordering (buttons or drag and drop) go through SetEnabled so the move,
 * remove and reset buttons match the selected row.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Collections.ObjectModel;
using Xlights.Commands;

namespace Xlights.Controls
{
    /// <summary>
    /// Interaction logic for PlayListEditor.xaml
    /// </summary>
    partial class PlayListEditor : Window, System.ComponentModel.INotifyPropertyChanged
    {
        #region INotifyPropertyChanged Members

        /// <summary>
        /// Raised only for CanSave, through OnPropertyChanged; Items needs no notice because the
        /// collection object stays the same and reports its own edits.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        #endregion

        #region Fields

        RelayCommand _saveCommand;
        RelayCommand _cancelCommand;
        RelayCommand _browseCommand;
        RelayCommand _openCommand;
        RelayCommand _resetPathCommand;
        RelayCommand _moveUpCommand;
        RelayCommand _moveDownCommand;
        RelayCommand _removeCommand;
        /// <summary>
        /// The one collection behind Items; every method here edits it in place and none reassigns
        /// it, so the list binding keeps seeing the changes.
        /// </summary>
        ObservableCollection<PlayListItem> _items = new ObservableCollection<PlayListItem>();
        /// <summary>
        /// Starts false, so saving is not offered until a row is added, moved, removed or repathed;
        /// loading a list with Open leaves it as it is.
        /// </summary>
        Boolean _canSave = false;
        /// <summary>
        /// Position of the last left press in the list, compared on mouse move to tell a drag from
        /// a click.
        /// </summary>
        Point _startDrag;

        #endregion

        #region Constructors

        public PlayListEditor()
        {
            InitializeComponent();
            _saveCommand = new RelayCommand((a)=> Save());
            _cancelCommand = new RelayCommand((a) => { this.DialogResult = false; this.Close(); });
            _browseCommand = new RelayCommand((a) => Browse());
            _openCommand = new RelayCommand((a) => Open());
            _resetPathCommand = new RelayCommand((a) => ResetPath());
            _moveDownCommand = new RelayCommand((a) => MoveDown());
            _moveUpCommand = new RelayCommand((a) => MoveUp());
            _removeCommand = new RelayCommand((a) => RemoveItem());
            // Must follow InitializeComponent because it reads the named buttons and list; with no
            // selection yet it disables all four row buttons.
            SetEnabled();
            // The window is its own binding source, so the XAML reaches the command properties,
            // Items and CanSave directly.
            this.DataContext = this;

        }

        #endregion

        #region Methods

        private void Save()
        {
            Microsoft.Win32.SaveFileDialog dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.AddExtension = true;
            dlg.CheckPathExists = true;
            dlg.Filter = Properties.Resources.Filter_Playlist;
            dlg.OverwritePrompt = true;

            bool? result = dlg.ShowDialog();
            // A null or false result means the dialog was cancelled, so nothing is written and the
            // editor stays open.
            if (!result.HasValue || !result.Value)
                return;

            try
            {
                // FileMode.Create truncates an existing file, which the overwrite prompt has
                // already let the user accept; FileShare.None keeps other readers out while
                // writing.
                using (Stream stream = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // Copied into a plain List so the file holds the same type that Open casts
                    // back to.
                    List<PlayListItem> items = new List<PlayListItem>(_items);
                    formatter.Serialize(stream, items);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(this, string.Format(Properties.Resources.PlayListEditor_Save_Error_Message, ex.Message),
                    Properties.Resources.PlayListEditor_Save_Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Stop);
                // On failure the editor stays open with its rows intact, so another path can be
                // tried.
                return;
            }

            // Reached only after a successful write; setting DialogResult hands true back to the
            // caller of ShowDialog.
            this.DialogResult = true;
            this.Close();

        }

        private void Open()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.AddExtension = true;
            dlg.CheckFileExists = true;
            dlg.Filter = Properties.Resources.Filter_Playlist;
            dlg.Multiselect = false;

            bool? result = dlg.ShowDialog();
            if (!result.HasValue || !result.Value)
                return;

            try
            {
                using (Stream stream = new FileStream(dlg.FileName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    BinaryFormatter formatter = new BinaryFormatter { Binder = new Utilities.ShowFileBinder() };
                    // The cast throws if the file holds another type; the catch below reports it,
                    // and the current rows survive because Clear runs only after the read and cast
                    // succeed.
                    List<PlayListItem> items =    (List<PlayListItem>)formatter.Deserialize(stream);
                    _items.Clear();
                    foreach (PlayListItem item in items)
                    {
                        // Found is recomputed on every load, so a row whose file has moved since
                        // the list was saved is flagged as missing.
                        if (!File.Exists(item.FilePath))
                            item.Found = false;
                        else
                            item.Found = true;
                        _items.Add(item);
                    }
                    // Refreshes the row buttons for the reloaded list.
                    SetEnabled();

                }
            }
            catch (Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(this, string.Format(Properties.Resources.PlayListEditor_Open_Error_Message, ex.Message),
                    Properties.Resources.PlayListEditor_Open_Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Stop);

            }
        }

        private void Browse()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.AddExtension = true;
            dlg.CheckFileExists = true;
            dlg.Filter = Properties.Resources.Filter_Xlight;
            dlg.Multiselect = false;
            bool? result = dlg.ShowDialog();
            if (!result.HasValue || !result.Value)
                return;
            // Stays null only if reading fails, and then the method returns before it is used.
            String description = null;
            try
            {
                using (Stream file = File.OpenRead(dlg.FileName))
                {
                    BinaryFormatter formatter = new BinaryFormatter { Binder = new Utilities.ShowFileBinder() };
                    // The whole file is deserialized just to take its Description for the new row.
                    SimulationFile simulationFile = formatter.Deserialize(file) as SimulationFile;
                    description = simulationFile.Description;
                }
            }
            catch(Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(this, string.Format(Properties.Resources.PlayListEditor_Open_File_Error_Message, ex.Message),
                    Properties.Resources.PlayListEditor_Open_File_Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }

            // Appended at the end; choosing a file already in the list adds it again as a separate
            // row.
            _items.Add( new PlayListItem(dlg.FileName, description) );
            CanSave = true;
        }

        private void ResetPath()
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();
            dlg.AddExtension = true;
            dlg.CheckFileExists = true;
            dlg.Filter = Properties.Resources.Filter_Xlight;
            dlg.Multiselect = false;
            // Starts the dialog on the selected row's File value; the reset button is enabled only
            // while a row is selected.
            dlg.FileName = (lvwItems.SelectedItem as PlayListItem).File;
            bool? result = dlg.ShowDialog();
            if (!result.HasValue || !result.Value)
                return;

            try
            {
                using (Stream file = File.OpenRead(dlg.FileName))
                {
                    BinaryFormatter formatter = new BinaryFormatter { Binder = new Utilities.ShowFileBinder() };
                    // The result is discarded: this read only checks that the chosen file can be
                    // deserialized before the row is pointed at it.
                    formatter.Deserialize(file);
                }
            }
            catch (Exception ex)
            {
                Xceed.Wpf.Toolkit.MessageBox.Show(this, string.Format(Properties.Resources.PlayListEditor_ResetPath_File_Error_Message, ex.Message),
                    Properties.Resources.PlayListEditor_ResetPath_File_Error_Title,
                    MessageBoxButton.OK, MessageBoxImage.Stop);
                return;
            }

            (lvwItems.SelectedItem as PlayListItem).FilePath = dlg.FileName;
            CanSave = true;
        }


        /// <summary>
        /// Runs only while the up button is enabled, so SelectedIndex is at least 1; for index 2
        /// the row is removed, reinserted at 1 and selected there again, since removing it clears
        /// the selection.
        /// </summary>
        private void MoveUp()
        {
            PlayListItem item = _items[lvwItems.SelectedIndex];
            int index = lvwItems.SelectedIndex - 1;
            _items.RemoveAt(lvwItems.SelectedIndex);
            _items.Insert(index, item);
            lvwItems.SelectedIndex = index;
            SetEnabled();
            CanSave = true;
        }

        /// <summary>
        /// Mirror of MoveUp; the down button is enabled only above the last row, so with 3 rows,
        /// row 1 is removed and reinserted at 2, which is then the end of the list.
        /// </summary>
        private void MoveDown()
        {
            PlayListItem item = _items[lvwItems.SelectedIndex];
            int index = lvwItems.SelectedIndex + 1;
            _items.RemoveAt(lvwItems.SelectedIndex);
            _items.Insert(index, item);
            lvwItems.SelectedIndex = index;
            SetEnabled();
            CanSave = true;
        }

        /// <summary>
        /// Uses the selected row's index; the remove button is enabled only while one is selected.
        /// </summary>
        private void RemoveItem()
        {
            _items.RemoveAt(lvwItems.SelectedIndex);
            CanSave = true;
        }

        private void SetEnabled()
        { 
            // Up needs a row above, so index 0 and -1 (no selection) disable it; down needs a row
            // below, so with 4 rows it is enabled for indexes 0 to 2.
            btnMoveUp.IsEnabled = lvwItems.SelectedIndex > 0;
            btnMoveDown.IsEnabled = lvwItems.SelectedIndex >= 0 && lvwItems.SelectedIndex < lvwItems.Items.Count - 1;
            // Both work on the selected row.
            btnResetPath.IsEnabled = btnRemove.IsEnabled = lvwItems.SelectedIndex >= 0;
        }

        #endregion

        #region Properties

        public Boolean CanSave 
        {
            get
            {
                return _canSave;
            }
            set
            {
                // Every edit sets true again, so equal values are skipped to avoid repeated
                // PropertyChanged events.
                if (_canSave == value)
                    return;
                _canSave = value;
                OnPropertyChanged("CanSave");
            }
        }

        public ObservableCollection<PlayListItem> Items
        {
            get
            {
                return _items;
            }
        }


        public ICommand SaveCommand
        {

            get
            {
                return _saveCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                return _cancelCommand;
            }
        }

        public ICommand OpenCommand
        {
            get
            {
                return _openCommand;
            }
        }

        public ICommand BrowseCommand
        {
            get
            {
                return _browseCommand;
            }
        }

        public ICommand ResetPathCommand
        {
            get
            {
                return _resetPathCommand;
            }
        }

        public ICommand MoveUpCommand
        {
            get
            {
                return _moveUpCommand;
            }
        }

        public ICommand MoveDownCommand
        {
            get
            {
                return _moveDownCommand;
            }
        }

        public ICommand RemoveCommand
        {
            get
            {
                return _removeCommand;
            }
        }

        #endregion

        #region Methods

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        private void lvwItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetEnabled();
        }

        private void lvwItems_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Taken relative to the window root, the same frame the move handler measures against.
            _startDrag = e.GetPosition(null);
        }

        private void lvwItems_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(null);
            Vector diff = _startDrag - mousePos;

            // A drag begins only while the left button is held and the pointer has passed the
            // system drag distance on either axis, so plain clicks still select rows.
            if (e.LeftButton == MouseButtonState.Pressed &&
                (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance ||
                Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance))
            {
                // Measured relative to the list here, unlike the start point, because the helper
                // finds the row under that point.
                Object item = UIHelper.GetObjectDataFromPoint(lvwItems, e.GetPosition(lvwItems));
                if (item == null || !(item is PlayListItem))
                    return;
                // The format name "PlayListItem" must match the one lvwItems_Drop reads back.
                DataObject dragData = new DataObject("PlayListItem", item as PlayListItem);
                // DoDragDrop blocks until the drop ends, so a drop on the list runs lvwItems_Drop
                // inside this call.
                DragDrop.DoDragDrop(lvwItems, dragData, DragDropEffects.Move);
            }
        }

        private void lvwItems_Drop(object sender, DragEventArgs e)
        {
            Object item =  UIHelper.GetObjectDataFromPoint(lvwItems, e.GetPosition(lvwItems));
            // Drops that land on no row, such as the empty space below the last one, are ignored.
            if (item == null || !(item is PlayListItem))
                return;

            PlayListItem source = e.Data.GetData("PlayListItem") as PlayListItem;
            int sourceIndex = _items.IndexOf(source);
            int targetIndex = _items.IndexOf(item as PlayListItem);
            // Data that is no row of this list, such as a file, is not dropped.
            if (sourceIndex < 0)
                return;
            // Move shifts the rows between the two indexes; dragging row 0 onto row 2 of A, B, C
            // gives B, C, A.
            _items.Move(sourceIndex, targetIndex);
            SetEnabled();
            CanSave = true;
        }

        #endregion
    }
}
