/*
 * A dialog that lists channels, each wrapped in a ChannelInclude, and lets the user reorder them
 * with move-up and move-down commands or by drag and drop, tick which to include, and set a start
 * time, an end time and a reverse flag. The times start from the audio engine's current selection.
 * Every edit to a time, a row or the order reruns CheckCanSave, whose CanSave result is published
 * as a property change. OK and Cancel set DialogResult and close; the window is its own
 * DataContext, so its public properties and commands are what bindings see.
 */
using System;
using System.Collections.Generic;
using Xlights.Commands;

using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace Xlights.Controls
{
    internal partial class ToolSweepLights : Window, INotifyPropertyChanged
    {
        #region Implementation of INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        /// <summary>
        /// MoveUp and MoveDown index this collection with lvwItems.SelectedIndex, so its order must
        /// match the list view's rows.
        /// </summary>
        ObservableCollection<ChannelInclude> _items = new ObservableCollection<ChannelInclude>();
        private RelayCommand _okCommand;
        private RelayCommand _cancelCommand;
        private RelayCommand _moveUpCommand;
        private RelayCommand _moveDownCommand;

        private DateTime _startTime;
        private DateTime _endTime;
        private bool _reverse;
        private bool _canSave;

        public ToolSweepLights(IEnumerable<Channel> channels)
        {
            // Must run before SetEnabled, which reads btnMoveUp, btnMoveDown and lvwItems.
            InitializeComponent();

            _okCommand = new RelayCommand(a =>
            {
                DialogResult = true;
                Close();
            });


            _cancelCommand = new RelayCommand(a =>
            {
                DialogResult = false;
                Close();
            });

            _moveDownCommand = new RelayCommand(a => MoveDown());
            _moveUpCommand = new RelayCommand(a => MoveUp());

            foreach (var channel in channels)
            {
                var item = new ChannelInclude(channel);
                // Any property change on a row, such as its Include flag, reruns CheckCanSave.
                item.PropertyChanged += (s, e) =>
                {
                    CheckCanSave();
                };

                _items.Add(item);
            }

            // Builds a DateTime in year one whose ticks equal the selection offset: 1500 ms gives
            // 15,000,000 ticks, shown as time of day 00:00:01.5.
            _startTime = new DateTime((long)(TimeSpan.TicksPerMillisecond * NAudioEngine.Instance.SelectionBegin.TotalMilliseconds));

            _endTime = new DateTime((long)(TimeSpan.TicksPerMillisecond * NAudioEngine.Instance.SelectionEnd.TotalMilliseconds));

            // A span under 30 ms is too short, so the end moves 5 s later: 2.000 to 2.010 becomes
            // 2.000 to 7.010.
            if (_endTime.Subtract(_startTime).TotalMilliseconds < 30)
                _endTime = _endTime.AddSeconds(5);

            SetEnabled();
            CheckCanSave();

            DataContext = this;
        }
        /// <summary>
        /// CanSave is true only when the end is after the start and at least one row is included;
        /// an empty list gives false.
        /// </summary>
        void CheckCanSave()
        {
            if (EndTime <= StartTime)
            {
                CanSave = false;
                return;
            }

            foreach (ChannelInclude channel in _items)
            {
                if (channel.Include)
                {
                    CanSave = true;
                    return;
                }
            }

            CanSave = false;
        }
        /// <summary>
        /// Up is enabled from row 1 on and down up to the next-to-last row; with no selection (-1)
        /// both are off, which keeps the index MoveUp and MoveDown read valid.
        /// </summary>
        void SetEnabled()
        {
            btnMoveUp.IsEnabled = lvwItems.SelectedIndex > 0;
            btnMoveDown.IsEnabled = lvwItems.SelectedIndex >= 0 && lvwItems.SelectedIndex < lvwItems.Items.Count - 1;
        }
        private void lvwItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetEnabled();
        }

        /// <summary>
        /// Selected row 3 is removed and reinserted at 2, and the selection follows it to 2.
        /// </summary>
        void MoveUp()
        {
            ChannelInclude c = _items[lvwItems.SelectedIndex];
            var ind = lvwItems.SelectedIndex - 1;
            _items.RemoveAt(lvwItems.SelectedIndex);

            _items.Insert(ind, c);


            lvwItems.SelectedIndex = ind;
            SetEnabled();

            // OK follows the time and include tests of CheckCanSave, as for any other edit.
            CheckCanSave();
        }
        void MoveDown()
        {
            ChannelInclude c = _items[lvwItems.SelectedIndex];
            var ind = lvwItems.SelectedIndex + 1;
            _items.RemoveAt(lvwItems.SelectedIndex);
            _items.Insert(ind, c);

            lvwItems.SelectedIndex = ind;
            SetEnabled();

            CheckCanSave();
        }

        public bool CanSave
        {
            get { return _canSave; }
            set
            {
                // No event is raised when the value is unchanged; Reverse, StartTime and EndTime
                // do the same.
                if (_canSave == value)
                    return;

                _canSave = value;
                OnPropertyChanged("CanSave");
            }
        }
        public bool Reverse
        {
            get { return _reverse; }
            set
            {
                if (_reverse == value)
                    return;

                _reverse = value;
                OnPropertyChanged("Reverse");
            }
        }
        public DateTime StartTime
        {
            get { return _startTime; }
            set
            {
                // A typed time parses as today's date plus that time: only the time of day counts.
                value = new DateTime(value.TimeOfDay.Ticks);
                if (_startTime == value)
                    return;

                _startTime = value;
                OnPropertyChanged("StartTime");
                CheckCanSave();
            }
        }
        public DateTime EndTime
        {
            get { return _endTime; }
            set
            {
                value = new DateTime(value.TimeOfDay.Ticks);
                if (_endTime == value)
                    return;

                _endTime = value;
                OnPropertyChanged("EndTime");
                CheckCanSave();
            }
        }

        public ObservableCollection<ChannelInclude> Channels
        {
            get { return _items; }
        }

        public ICommand OkCommand
        {
            get { return _okCommand; }
        }

        public ICommand CancelCommand
        {
            get { return _cancelCommand; }            
        }

        public ICommand MoveUpCommand
        {
            get { return _moveUpCommand; }
        }

        public ICommand MoveDownCommand
        {
            get { return _moveDownCommand; }
        }

        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        Point _startDrag = new Point();
        private void lvwItems_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Both this point and the one in PreviewMouseMove are taken relative to the same root,
            // so their difference is the pointer's movement.
            _startDrag = e.GetPosition(null);
        }

        private void lvwItems_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            Point mousePos = e.GetPosition(null);
            Vector diff = _startDrag - mousePos;

            // A move past the system drag threshold on either axis starts a drag, so a row dragged
            // straight up or down is moved.
            if (e.LeftButton == MouseButtonState.Pressed
                && ((Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance)
                || (Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance)))
            {
                // Takes the row under the current pointer; over no row, or over an object that is
                // no ChannelInclude, no drag starts.
                object item = UIHelper.GetObjectDataFromPoint(lvwItems, e.GetPosition(lvwItems));

                if (item == null || !(item is ChannelInclude))
                {
                    return;
                }

                // The format name must match the one lvwItems_Drop reads back; DoDragDrop returns
                // only when the drag ends.
                DataObject data = new DataObject("ChannelInclude", item as ChannelInclude);
                DragDrop.DoDragDrop(lvwItems, data, DragDropEffects.Move);
            }
        }

        private void lvwItems_Drop(object sender, DragEventArgs e)
        {
            object item = UIHelper.GetObjectDataFromPoint(lvwItems, e.GetPosition(lvwItems));

            if (item == null || !(item is ChannelInclude))
                return;

            ChannelInclude source = e.Data.GetData("ChannelInclude") as ChannelInclude;
            int sourceIndex = _items.IndexOf(source);
            int targetIndex = _items.IndexOf(item as ChannelInclude);

            // Items between the two indices shift by one. Data that is no row of this list gives
            // index -1 and is not dropped.
            if (sourceIndex < 0)
                return;
            // Move(1, 4) on A B C D E gives A C D E B.
            _items.Move(sourceIndex, targetIndex);
            // A drop changes the order like the move commands, so CanSave is checked again.
            CheckCanSave();
        }
    }
}
