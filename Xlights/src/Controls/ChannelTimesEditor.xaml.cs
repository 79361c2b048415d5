/*
 * Dialog that lists copies of a channel's items, sorted by start time and then end time, for
 * editing, and records which items the user removes. Each copy keeps its item's position in the
 * channel's Items list, so after a true DialogResult a caller can map Times and RemovedItems back
 * to the originals. Any change to a copy, any property grid edit and any removal sets CanSave.
 */
using Xlights.Commands;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Xlights.Controls
{
    partial class ChannelTimesEditor : Window, INotifyPropertyChanged
    {
        RelayCommand _okCommand;
        RelayCommand _cancelCommand;
        RelayCommand _removeTimeCommand;

        bool _canSave = false;
        ObservableCollection<ChannelTimes> _times = new ObservableCollection<ChannelTimes>();
        /// <summary>
        /// Holds positions in the channel's original Items list, not in Times; they match only
        /// while that list keeps its order.
        /// </summary>
        List<int> _removedItems = new List<int>();

        public ChannelTimesEditor(Channel channel)
        {
            InitializeComponent();
            _okCommand = new RelayCommand(a => { DialogResult = true; Close(); });
            _cancelCommand = new RelayCommand(a => { DialogResult = false; Close(); });
            _removeTimeCommand = new RelayCommand(a => RemoveItem());
            // The sort builds a separate list, so display order does not depend on storage order,
            // and IndexOf recovers each item's stored position.
            var list = channel.Items.OrderBy(a => a.StartTime).ThenBy(b => b.EndTime).ToList();
            foreach (var item in list)
            {
                // New DateTime values built from the ticks give the copy its own times, so editing
                // them leaves the channel item untouched until the caller applies the results.
                var ct = new ChannelTimes(new DateTime(item.StartTime.Ticks), new DateTime(item.EndTime.Ticks), item.Metadata);
                ct.ItemIndex = channel.Items.IndexOf(item);
                // Every edit to any copy enables saving; once set, CanSave is never reset by this
                // dialog.
                ct.PropertyChanged += (sender, e) => { CanSave = true; };
                _times.Add(ct);
            }
            
            this.DataContext = this;
        }

        public bool CanSave
        {
            get { return _canSave; }
            set
            {
                if (_canSave == value) return;
                _canSave = value;
                OnPropertyChanged("CanSave");
            }
        }

        public ObservableCollection<ChannelTimes> Times
        {
            get { return _times; }
        }
        
        public List<int> RemovedItems
        {
            get { return _removedItems; }
        }
        /// <summary>
        /// Does nothing when no row is selected or when the user answers No. Otherwise it records
        /// the original index and removes the row.
        /// </summary>
        void RemoveItem()
        {
            if (lvwTimes.SelectedIndex < 0) return;

            if (Xceed.Wpf.Toolkit.MessageBox.Show(this, Properties.Resources.ChannelTimesEditor_ConfirmRemove_Message,
                Properties.Resources.ChannelTimesEditor_ConfirmRemove_Title,
                 MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No) return;

            // The index is read before Remove, because removing the row changes which item is
            // selected.
            _removedItems.Add((lvwTimes.SelectedItem as ChannelTimes).ItemIndex);

            _times.Remove(lvwTimes.SelectedItem as ChannelTimes);
            CanSave = true;
        }

        public System.Windows.Input.ICommand OkCommand { get { return _okCommand; } }
        public System.Windows.Input.ICommand CancelCommand { get { return _cancelCommand; } }
        public System.Windows.Input.ICommand RemoveTimeCommand { get { return _removeTimeCommand; } }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Edits made in the property grid also enable saving.
        /// </summary>
        private void PropertyGrid_PropertyValueChanged(object sender, Xceed.Wpf.Toolkit.PropertyGrid.PropertyValueChangedEventArgs e)
        {
            CanSave = true;
        }
    }
}
