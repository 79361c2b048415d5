/*
 * Builds the editor window and routes events between its timeline, its drawing surface, its light
 * list and the ViewModel. Timeline events go straight to view-model calls. Drawing adds, moves and
 * tool-bar setting changes are each recorded as a DrawingEditItem in a linked undo list. Edited
 * runs after every record, undo and redo and keeps the light list in step with the graphics in the
 * drawing; removed lights wait in _removedItems, so undo or redo restores the same SimulatorItem.
 * Loading a show replaces the drawing and starts an empty history.
 */
using DrawToolsLib;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Xlights.Editing;
using Xlights.Interfaces;

namespace Xlights
{
    /// <summary>
    /// The editor's window. It holds the timeline and the simulator drawing, hands their events
    /// to the view model and keeps the drawing's undo list.
    /// </summary>
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Indexed by the numeric value of a move event's Kind, so its order must follow that
        /// enum's values.
        /// </summary>
        static readonly EditOperation[] MoveOperations = { EditOperation.GraphicsBounds, EditOperation.GraphicsStartPoint, EditOperation.GraphicsEndPoint, EditOperation.GraphicsPoints };

        readonly ViewModel _viewModel = new ViewModel();
        /// <summary>The last edit done; the first node holds no edit.</summary>
        EditNode _editCurrent = new EditNode(null);
        /// <summary>Lights whose graphics left the drawing, to come back on undo or redo.</summary>
        readonly Dictionary<GraphicsBase, SimulatorItem> _removedItems = new Dictionary<GraphicsBase, SimulatorItem>();
        /// <summary>
        /// Set while ShowSettings fills the tool bar, so the selection handlers this triggers
        /// record no edit.
        /// </summary>
        bool _showingSettings;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = _viewModel;

            // Colour names come from the Colors properties, the same names ColorConverter parses
            // back.
            foreach (var color in typeof(Colors).GetProperties())
                cboColor.Items.Add(color.Name);
            foreach (double width in new double[] { 1, 2, 3, 4, 6, 8, 12 })
                cboLineWidth.Items.Add(width);
            cboColor.SelectedItem = "Black";
            cboLineWidth.SelectedItem = drawing.LineWidth;

            // Timeline events map one to one onto view-model calls; CanMove forbids drags and new
            // blocks while playing.
            timeline.AddChannelItems += (s, e) => _viewModel.AddChannelItems(e);
            timeline.PositionChanged += (s, e) => _viewModel.ShowPosition(e.Bounds);
            timeline.CanMove += (s, e) => e.CanMove = !_viewModel.IsPlaying;
            timeline.SelectionChanged += (s, e) => _viewModel.SelectChannelItems(timeline.SelectedChannelItems);
            timeline.EditItems += (s, e) => _viewModel.EditChannelItems(timeline.SelectedChannelItems);

            drawing.GraphicsAdded += Drawing_GraphicsAdded;
            drawing.GraphicsMoved += (s, e) => Record(MoveOperations[(int)e.Kind], e.Graphics, e.Before, e.After);
            drawing.SelectionChanged += Drawing_SelectionChanged;
            _viewModel.ShowLoaded += ViewModel_ShowLoaded;
            _viewModel.SimulatorItems.CollectionChanged += SimulatorItems_CollectionChanged;
            // Shows the empty history: both menu items disabled.
            UpdateUndoMenu();
        }

        #region Window

        void Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        void Window_Closing(object sender, CancelEventArgs e)
        {
            // Closing goes ahead only when ConfirmUnsaved returns true.
            e.Cancel = !_viewModel.ConfirmUnsaved();
        }

        void Window_Closed(object sender, EventArgs e)
        {
            _viewModel.Dispose();
        }

        /// <summary>Rows mark their mouse-down handled, so input bindings on the list never see it.</summary>
        void Notifications_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            _viewModel.NotificationCommand.Execute(lvwNotifications.SelectedItem);
        }

        #endregion

        #region Drawing

        /// <summary>The drawing shows the lights of the show just opened, with no undo behind it.</summary>
        void ViewModel_ShowLoaded(object sender, EventArgs e)
        {
            // Nothing stays selected from the old show once its graphics are cleared.
            drawing.UnselectAll();
            drawing.GraphicsList.Clear();
            if (_viewModel.BackgroundImage != null)
                drawing.SetBackgroundImage(((GraphicsImage)_viewModel.BackgroundImage.CreateGraphics()).ImageSource);
            foreach (SimulatorItem item in _viewModel.SimulatorItems)
                drawing.GraphicsList.Add(item.Graphics);
            drawing.RefreshClip();
            // The history and the removed lights belong to the old show, so both are reset.
            _editCurrent = new EditNode(null);
            _removedItems.Clear();
            UpdateUndoMenu();
        }

        void Drawing_GraphicsAdded(object sender, GraphicsEventArgs e)
        {
            // The light enters the list before the edit is recorded, so the undo menu can already
            // name it.
            _viewModel.AddSimulatorItem(e.Graphics);
            Record(EditOperation.GraphicsAdd, e.Graphics, null, null);
        }

        /// <summary>A light deleted from the list leaves the drawing too.</summary>
        void SimulatorItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Only removals and replacements carry OldItems; adds need nothing here.
            if (e.OldItems == null) return;
            foreach (SimulatorItem item in e.OldItems)
            {
                // A light whose graphic is already out of the drawing is skipped, so no second
                // edit is recorded. This happens when Edited removes it after an undo.
                if (!drawing.GraphicsList.Contains(item.Graphics)) continue;
                // Kept before removal so an undo can bring the same item back and Describe can
                // still name it.
                _removedItems[item.Graphics] = item;
                drawing.GraphicsList.Remove(item.Graphics);
                Record(EditOperation.GraphicsRemove, item.Graphics, null, null);
            }
        }

        void Drawing_SelectionChanged(object sender, EventArgs e)
        {
            GraphicsBase graphics = drawing.SelectedGraphics;
            // An empty drawing selection leaves the list selection as it was.
            if (graphics == null) return;
            _viewModel.SelectedSimulatorItem = _viewModel.SimulatorItems.FirstOrDefault(i => i.Graphics == graphics);
            ShowSettings(graphics);
        }

        void Simulator_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = lvwSimulator.SelectedItem as SimulatorItem;
            // Together with Drawing_SelectionChanged, this keeps list and drawing on the same
            // light; nothing is reselected when they already agree.
            if (item != null && drawing.SelectedGraphics != item.Graphics)
                drawing.Select(item.Graphics);
        }

        /// <summary>The tool bar shows the colour, width and multi-colour of the selected graphic.</summary>
        void ShowSettings(GraphicsBase graphics)
        {
            _showingSettings = true;
            // A colour that is not a named Colors value selects nothing, which
            // Color_SelectionChanged ignores.
            var colorProperty = typeof(Colors).GetProperties().FirstOrDefault(p => (Color)p.GetValue(null, null) == graphics.ObjectColor);
            cboColor.SelectedItem = colorProperty == null ? null : colorProperty.Name;
            cboLineWidth.SelectedItem = graphics.LineWidth;
            chkMultiColor.IsChecked = graphics.UseMultiColor;
            _showingSettings = false;
        }

        void Tool_Checked(object sender, RoutedEventArgs e)
        {
            // drawing can still be null if a tool button is checked while InitializeComponent
            // builds the window. The button's Tag holds its ToolType.
            if (drawing != null)
                drawing.Tool = (ToolType)((FrameworkElement)sender).Tag;
        }

        void Color_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboColor.SelectedItem == null) return;
            // The colour becomes the drawing's colour for what is drawn next and, through Change,
            // the selected graphic's colour.
            drawing.ObjectColor = (Color)ColorConverter.ConvertFromString((string)cboColor.SelectedItem);
            Change(EditOperation.GraphicsColor, g => g.ObjectColor, (g, color) => g.ObjectColor = color, drawing.ObjectColor);
        }

        void LineWidth_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cboLineWidth.SelectedItem == null) return;
            drawing.LineWidth = (double)cboLineWidth.SelectedItem;
            Change(EditOperation.GraphicsLineWidth, g => g.LineWidth, (g, width) => g.LineWidth = width, drawing.LineWidth);
        }

        void MultiColor_Click(object sender, RoutedEventArgs e)
        {
            Change(EditOperation.GraphicsUseMultiColor, g => g.UseMultiColor, (g, multi) => g.UseMultiColor = multi, chkMultiColor.IsChecked == true);
        }

        /// <summary>
        /// The tool bar's setting applied to the selected graphic, unless it only shows the
        /// graphic's own value, and recorded for undo.
        /// </summary>
        void Change<T>(EditOperation operation, Func<GraphicsBase, T> get, Action<GraphicsBase, T> set, T value)
        {
            GraphicsBase graphics = drawing.SelectedGraphics;
            // Example: the selected graphic has width 2 and 4 is picked. 2 is kept as before, 4 is
            // set and redrawn, and 2 to 4 is recorded; picking 2 again afterwards records nothing.
            if (_showingSettings || graphics == null || Equals(get(graphics), value)) return;
            T before = get(graphics);
            set(graphics, value);
            graphics.RefreshDrawing();
            Record(operation, graphics, before, value);
        }

        void BackgroundImage_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { CheckFileExists = true, Filter = Properties.Resources.Filter_Image };
            if (dialog.ShowDialog() != true) return;
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(dialog.FileName);
            image.EndInit();
            // Recorded with the old background before the new one is set. Edited's KeepBackground
            // still sees the old image then, so KeepBackground runs again after the change.
            Record(EditOperation.GraphicsImage, null, drawing.BackgroundImage, image);
            drawing.SetBackgroundImage(image);
            KeepBackground();
        }

        void KeepBackground()
        {
            // The background is read as the drawing's first graphic when that is a GraphicsImage;
            // otherwise the view model keeps none.
            var image = drawing.GraphicsList.Count > 0 ? drawing.GraphicsList[0] as GraphicsImage : null;
            _viewModel.BackgroundImage = image == null ? null : new PropertiesGraphicsImage(image);
        }

        void LightType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Each row's combo box has the row's SimulatorItem as DataContext and lists
            // name-to-type pairs.
            var item = ((FrameworkElement)sender).DataContext as SimulatorItem;
            if (item == null || e.AddedItems.Count == 0) return;
            Type type = ((KeyValuePair<string, Type>)e.AddedItems[0]).Value;
            if (item.Graphics.MetadataType == type) return;
            item.Graphics.MetadataType = type;
            _viewModel.ApplyLightType(item);
        }

        void Rename_Click(object sender, RoutedEventArgs e)
        {
            // The name box lives in the selected row's container; null when nothing is selected or
            // the row has no container.
            TextBox name = FindChild<TextBox>(lvwSimulator.ItemContainerGenerator.ContainerFromItem(lvwSimulator.SelectedItem));
            if (name == null) return;
            name.Focus();
            name.SelectAll();
        }

        static T FindChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Depth-first: a child's subtree is searched before its later siblings and the first
            // match wins; a null parent yields null.
            for (int index = 0; parent != null && index < VisualTreeHelper.GetChildrenCount(parent); index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, index);
                T found = child as T ?? FindChild<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        #endregion

        #region Undo and redo

        void Record(EditOperation operation, GraphicsBase graphics, object before, object after)
        {
            // Linking the new node after the current one drops any redo steps beyond it, since
            // they are no longer reachable.
            var node = new EditNode(new DrawingEditItem(drawing, operation, graphics, before) { AfterEdit = after });
            node.Previous = _editCurrent;
            _editCurrent.Next = node;
            _editCurrent = node;
            Edited(node.Item as DrawingEditItem);
        }

        void Undo_Click(object sender, RoutedEventArgs e)
        {
            // The first node holds no edit, so undo stops there.
            if (_editCurrent.Item == null) return;
            EditNode node = _editCurrent;
            node.Item.Undo();
            _editCurrent = node.Previous;
            Edited(node.Item as DrawingEditItem);
        }

        void Redo_Click(object sender, RoutedEventArgs e)
        {
            // Redo replays the node after the current one, which exists only after an undo.
            if (_editCurrent.Next == null) return;
            _editCurrent = _editCurrent.Next;
            _editCurrent.Item.Redo();
            Edited(_editCurrent.Item as DrawingEditItem);
        }

        /// <summary>
        /// After an edit, its undo or its redo: the light list follows graphics that came or went,
        /// and the view model keeps the background.
        /// </summary>
        void Edited(DrawingEditItem edit)
        {
            // Example: undoing an add takes the graphic out of the drawing while its list item
            // remains, so the item moves to _removedItems and leaves the list. Redoing the add
            // draws the graphic again, and the same item returns from _removedItems.
            var graphics = edit.Item as GraphicsBase;
            if (edit.EditOperation == EditOperation.GraphicsImage)
                KeepBackground();
            else if (graphics != null)
            {
                bool drawn = drawing.GraphicsList.Contains(graphics);
                SimulatorItem item = _viewModel.SimulatorItems.FirstOrDefault(i => i.Graphics == graphics);
                if (drawn && item == null && _removedItems.TryGetValue(graphics, out item))
                    _viewModel.SimulatorItems.Add(item);
                else if (!drawn && item != null)
                {
                    _removedItems[graphics] = item;
                    _viewModel.SimulatorItems.Remove(item);
                }
                // The tool bar is refreshed when the edited graphic is the selected one, so an
                // undone colour or width shows.
                if (drawing.SelectedGraphics == graphics)
                    ShowSettings(graphics);
            }
            _viewModel.Changed();
            UpdateUndoMenu();
        }

        void UpdateUndoMenu()
        {
            // Undo names the current node's edit and redo the next node's; with none, the name is
            // empty and the item disabled.
            mnuUndo.Header = string.Format(Properties.Resources.EditOperation_Undo, Describe(_editCurrent.Item, false));
            mnuUndo.IsEnabled = _editCurrent.Item != null;
            mnuRedo.Header = string.Format(Properties.Resources.EditOperation_Redo, Describe(_editCurrent.Next == null ? null : _editCurrent.Next.Item, true));
            mnuRedo.IsEnabled = _editCurrent.Next != null;
        }

        /// <summary>
        /// What undoing or redoing an edit does, by the light's name. An add or a remove turns
        /// into the other once undone, so a redo names the other.
        /// </summary>
        string Describe(IComposite composite, bool redo)
        {
            var edit = composite as DrawingEditItem;
            if (edit == null) return string.Empty;
            EditOperation operation = edit.EditOperation;
            if (redo && operation == EditOperation.GraphicsAdd)
                operation = EditOperation.GraphicsRemove;
            else if (redo && operation == EditOperation.GraphicsRemove)
                operation = EditOperation.GraphicsAdd;

            var graphics = edit.Item as GraphicsBase;
            // The name comes from the light list, or from _removedItems once the light has left
            // it; it is empty when neither has it.
            SimulatorItem item = _viewModel.SimulatorItems.FirstOrDefault(i => i.Graphics == graphics);
            if (item == null && graphics != null)
                _removedItems.TryGetValue(graphics, out item);
            // The resource key is EditOperation_ followed by the operation's name.
            return string.Format(Properties.Resources.ResourceManager.GetString("EditOperation_" + operation), item == null ? string.Empty : item.Name);
        }

        #endregion
    }
}
