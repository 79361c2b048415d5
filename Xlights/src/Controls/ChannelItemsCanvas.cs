/*
 * Draws the channel timeline and turns mouse input into selecting, dragging and drawing blocks.
 * RebuildEntities makes one Entity per ChannelItem from Channels and fills the QTree used for hit
 * tests and rubber-band searches. It also subscribes to channel and item events, so later changes
 * rebuild or move blocks. A press starts one of three operations: a drag of the selection, a new
 * block in edit mode, or a rubber band. Moves feed that operation, and EndOperation closes it on
 * release or lost capture. Ending a drag writes times and rows back into the items, and
 * _writingBack keeps the resulting events from rebuilding the blocks mid-write.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Xlights.Controls
{
    /// <summary>
    /// The timeline: a row per channel, a block (Entity) per channel item. Blocks are kept unzoomed
    /// (X in milliseconds from the song start, rows of 21) and drawn scaled by ZoomAmount.
    /// </summary>
    internal class ChannelItemsCanvas : FrameworkElement
    {
        #region Constants
        /// <summary>
        /// A block sits BLOCK_OFFSET below its row's top and is BLOCK_HEIGHT tall. So row 2 (Y 42
        /// to 63) holds blocks from Y 44 to 61, leaving 2 pixels above and below.
        /// </summary>
        const double ROW_HEIGHT = 21;
        const double BLOCK_OFFSET = 2;
        const double BLOCK_HEIGHT = 17;
        #endregion

        #region Members
        /// <summary>
        /// Frozen pens are read-only and shared by every instance's OnRender.
        /// </summary>
        static readonly Pen RowLinePen = Frozen(new Pen(Brushes.LightGray, 1));
        static readonly Pen BlockPen = Frozen(new Pen(Brushes.Black, 1));
        static readonly Pen PositionPen = Frozen(new Pen(Brushes.DarkOrange, 1));

        /// <summary>
        /// Spatial index of the blocks for point and rectangle searches; each rebuild replaces it
        /// with one sized to the extent.
        /// </summary>
        QTree _tree = new QTree(new Rect(0, 0, 1, 1));
        /// <summary>
        /// Blocks of the channel items in row order; the block being drawn (_newEntity) is never in
        /// it.
        /// </summary>
        List<Entity> _entities = new List<Entity>();
        SelectedItems _selectedItems;
        /// <summary>
        /// Channels and items currently subscribed to, so Detach can remove every handler a build
        /// added.
        /// </summary>
        HashSet<Channel> _channels = new HashSet<Channel>();
        HashSet<ChannelItem> _items = new HashSet<ChannelItem>();
        /// <summary>
        /// Bounds each dragged block had at the press. The keys list the blocks a drag moves, and
        /// WriteBack compares against the values to tell whether one moved.
        /// </summary>
        Dictionary<Entity, Rect> _dragStart = new Dictionary<Entity, Rect>();
        Selector _selector;
        /// <summary>
        /// Block being drawn in edit mode; it has no ChannelItem until EndNewEntity hands it to the
        /// owner. _newEntityRow keeps the row it was pressed on.
        /// </summary>
        Entity _newEntity;
        int _newEntityRow;
        bool _dragging;
        // Set while dragged bounds are written back, so the item and collection events that causes
        // do not rebuild the blocks being written.
        bool _writingBack;
        /// <summary>
        /// Right edge, in ms, of the rightmost block; it lets Size grow past the song when items
        /// run beyond it.
        /// </summary>
        double _lastItemEnd;
        /// <summary>
        /// Last unzoomed pointer position, used to end an operation when no release position is
        /// available.
        /// </summary>
        Point _lastPoint;
        Cursor _openCursor;
        Cursor _closedCursor;
        #endregion

        #region Constructors
        public ChannelItemsCanvas()
        {
            // With no channels and SongLength 0, the control starts at 0 by 0.
            _selectedItems = new SelectedItems(this);
            UpdateExtent();
        }
        #endregion

        #region Dependency Properties
        public static readonly DependencyProperty ChannelsProperty = DependencyProperty.Register("Channels",
            typeof(ObservableCollection<Channel>), typeof(ChannelItemsCanvas), new PropertyMetadata(null, OnChannelsChanged));
        public static readonly DependencyProperty SongLengthProperty = DependencyProperty.Register("SongLength",
            typeof(double), typeof(ChannelItemsCanvas), new PropertyMetadata(0D, OnLayoutChanged));
        public static readonly DependencyProperty PositionProperty = DependencyProperty.Register("Position",
            typeof(double), typeof(ChannelItemsCanvas), new PropertyMetadata(0D, (d, e) => ((ChannelItemsCanvas)d).InvalidateVisual()));
        /// <summary>
        /// The validator refuses zero, negative and infinite zooms, since Unzoom divides by
        /// ZoomAmount; the default 0.05 draws 20 ms per pixel.
        /// </summary>
        public static readonly DependencyProperty ZoomAmountProperty = DependencyProperty.Register("ZoomAmount",
            typeof(double), typeof(ChannelItemsCanvas), new PropertyMetadata(0.05, OnLayoutChanged),
            value => (double)value > 0 && !double.IsInfinity((double)value));
        public static readonly DependencyProperty EditModeProperty = DependencyProperty.Register("EditMode",
            typeof(bool), typeof(ChannelItemsCanvas), new PropertyMetadata(false, OnLayoutChanged));

        /// <summary>
        /// Moves the collection subscription from the old channel list to the new one before
        /// rebuilding, so a replaced list no longer rebuilds this canvas.
        /// </summary>
        private static void OnChannelsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ChannelItemsCanvas canvas = (ChannelItemsCanvas)d;
            if (e.OldValue != null)
                ((ObservableCollection<Channel>)e.OldValue).CollectionChanged -= canvas.Channels_CollectionChanged;
            if (e.NewValue != null)
                ((ObservableCollection<Channel>)e.NewValue).CollectionChanged += canvas.Channels_CollectionChanged;
            canvas.RebuildEntities();
        }

        /// <summary>
        /// SongLength, ZoomAmount and EditMode all go through UpdateExtent, which resizes and
        /// repaints.
        /// </summary>
        private static void OnLayoutChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChannelItemsCanvas)d).UpdateExtent();
        }

        public ObservableCollection<Channel> Channels
        {
            get { return (ObservableCollection<Channel>)GetValue(ChannelsProperty); }
            set { SetValue(ChannelsProperty, value); }
        }

        /// <summary>Song length, milliseconds.</summary>
        public double SongLength
        {
            get { return (double)GetValue(SongLengthProperty); }
            set { SetValue(SongLengthProperty, value); }
        }

        /// <summary>Play position, milliseconds.</summary>
        public double Position
        {
            get { return (double)GetValue(PositionProperty); }
            set { SetValue(PositionProperty, value); }
        }

        /// <summary>Pixels per millisecond.</summary>
        public double ZoomAmount
        {
            get { return (double)GetValue(ZoomAmountProperty); }
            set { SetValue(ZoomAmountProperty, value); }
        }

        /// <summary>True: a press on an empty row spot draws a block; false: a rubber band.</summary>
        public bool EditMode
        {
            get { return (bool)GetValue(EditModeProperty); }
            set { SetValue(EditModeProperty, value); }
        }
        #endregion

        #region Properties
        /// <summary>Unzoomed extent: song or last item end, whichever is longer, by the rows.</summary>
        public Size Size
        {
            // Example: SongLength 60,000, blocks ending at 65,000 and 10 channels give 65,000 by
            // 210.
            get { return new Size(Math.Max(SongLength, _lastItemEnd), RowCount * ROW_HEIGHT); }
        }

        public Cursor OpenCursor
        {
            // Created on first use from the embedded cursor data, then reused.
            get { return _openCursor ?? (_openCursor = new Cursor(new MemoryStream(Properties.Resources.HandOpen))); }
        }

        public Cursor ClosedCursor
        {
            get { return _closedCursor ?? (_closedCursor = new Cursor(new MemoryStream(Properties.Resources.HandClose))); }
        }

        /// <summary>The single selected block, or null (SelectedItems keeps it).</summary>
        public Entity SelectedItem { get; set; }

        public List<ChannelItem> SelectedChannelItems
        {
            // Blocks without an item, such as one being drawn, are left out, and Distinct lists
            // each item once.
            get { return _selectedItems.Cast<Entity>().Select(en => en.ChannelItem).Where(i => i != null).Distinct().ToList(); }
        }

        private int RowCount
        {
            // Zero while Channels is null, which makes RowAt return -1 and OnRender draw no rows.
            get { return Channels == null ? 0 : Channels.Count; }
        }
        #endregion

        #region Events
        public event EventHandler<AddChannelItemsEventArgs> AddChannelItems;
        public event EventHandler<PositionEventArgs> PositionChanged;
        public event EventHandler<CanMoveEventArgs> CanMove;
        public event EventHandler SelectionChanged;
        public event EventHandler EditItems;

        /// <summary>
        /// Lets the owner veto starting a drag or a new block; with no handler, the answer is
        /// whatever CanMoveEventArgs starts with.
        /// </summary>
        private bool RaiseCanMove(double x)
        {
            CanMoveEventArgs args = new CanMoveEventArgs(x);
            if (CanMove != null)
                CanMove(this, args);
            return args.CanMove;
        }

        private void OnSelectionChanged()
        {
            // Raises the public event first, then reports the selection's extent, then repaints so
            // the selection marks match.
            if (SelectionChanged != null)
                SelectionChanged(this, EventArgs.Empty);
            RaiseSelectionPosition();
            InvalidateVisual();
        }

        /// <summary>The selected blocks' extent (X, Width in ms); nothing for an empty selection.</summary>
        private void RaiseSelectionPosition()
        {
            if (_selectedItems.Count == 0 || PositionChanged == null)
                return;
            // Example: blocks (1000, 2, 500, 17) and (3000, 44, 1000, 17) unite to X 1000, Y 2,
            // width 3000, height 59.
            Rect bounds = _selectedItems[0].Bounds;
            for (int i = 1; i < _selectedItems.Count; i++)
                bounds.Union(_selectedItems[i].Bounds);
            PositionChanged(this, new PositionEventArgs(new Rect(bounds.Left, bounds.Top, bounds.Right - bounds.Left, bounds.Height)));
        }
        #endregion

        #region Entities
        /// <summary>One entity per item, reused when made here, so blocks keep their selection.</summary>
        private void RebuildEntities()
        {
            // Collection events raised while WriteBack moves an item between channels arrive here;
            // skipping them keeps the blocks being written intact.
            if (_writingBack)
                return;

            // The selection and its primary are noted by entity before everything is cleared, so
            // they can be restored once the blocks are rebuilt.
            Entity[] previous = _selectedItems.ToArray() ?? new Entity[0];
            Entity primary = _selectedItems.Primary >= 0 && _selectedItems.Primary < previous.Length ? previous[_selectedItems.Primary] : null;
            Detach();
            _selectedItems.Clear();
            _entities.Clear();

            for (int row = 0; row < RowCount; row++)
            {
                Channel channel = Channels[row];
                // A null channel gets no blocks. A channel listed twice is built only at its first
                // row, since the set already holds it.
                if (channel == null || !_channels.Add(channel))
                    continue;
                // A handler already added is taken off first, so it is never added twice.
                channel.PropertyChanged -= Channel_PropertyChanged;
                channel.PropertyChanged += Channel_PropertyChanged;
                channel.Items.CollectionChanged += ChannelItems_CollectionChanged;

                foreach (ChannelItem item in channel.Items)
                {
                    // An entity made by this canvas is reused, keeping the object the old
                    // selection refers to; any other item gets a fresh one.
                    if (item.Entity == null || item.Entity.Owner != this)
                        item.Entity = new Entity(this);
                    item.Entity.ChannelItem = item;
                    item.Entity.Bounds = BoundsOf(item, row);
                    _entities.Add(item.Entity);
                    // The set gives each item its handler once, even if the item was already seen
                    // in this build.
                    if (_items.Add(item))
                    {
                        item.PropertyChanged -= ChannelItem_PropertyChanged;
                        item.PropertyChanged += ChannelItem_PropertyChanged;
                    }
                }
            }

            UpdateExtent();
            // The tree is rebuilt at the new extent, never smaller than 1 by 1, even with no rows
            // and no song.
            _tree = new QTree(new Rect(0, 0, Math.Max(Size.Width, 1), Math.Max(Size.Height, 1)));
            foreach (Entity entity in _entities)
                _tree.InsertNode(entity);

            // Only previously selected blocks that were built again stay selected, in their old
            // order; Remove also drops a block listed twice.
            HashSet<Entity> built = new HashSet<Entity>(_entities);
            List<Entity> kept = new List<Entity>();
            foreach (Entity entity in previous)
            {
                if (built.Remove(entity))
                    kept.Add(entity);
            }
            _selectedItems.AddRange(kept);
            if (primary != null && kept.Contains(primary))
                _selectedItems.PrimaryItem = primary;
            // A block being drawn is no item yet and stays selected.
            if (_newEntity != null)
                _selectedItems.Add(_newEntity, true);
            // Only a change in count raises the event, e.g. three selected before and two kept
            // after an item was deleted.
            if (_selectedItems.Count != previous.Length)
                OnSelectionChanged();
        }

        private void Detach()
        {
            // Undoes every subscription recorded in _channels and _items and empties both sets,
            // ready for the next build.
            foreach (Channel channel in _channels)
            {
                channel.PropertyChanged -= Channel_PropertyChanged;
                channel.Items.CollectionChanged -= ChannelItems_CollectionChanged;
            }
            foreach (ChannelItem item in _items)
                item.PropertyChanged -= ChannelItem_PropertyChanged;
            _channels.Clear();
            _items.Clear();
        }

        private void Channels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildEntities();
        }

        private void ChannelItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RebuildEntities();
        }

        private void Channel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // An empty property name means every property changed, so that also repaints.
            if (_channels.Contains(sender as Channel) && (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "Disabled"))
                InvalidateVisual();
        }

        /// <summary>Times changed elsewhere (item editors) move the item's block within its row.</summary>
        private void ChannelItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ChannelItem item = sender as ChannelItem;
            // Ignores write-back echoes, items not built here, and changes to anything but the
            // times.
            if (_writingBack || !_items.Contains(item)
                || !(string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == "StartTime" || e.PropertyName == "EndTime"))
                return;

            Entity entity = item.Entity;
            // A block that is missing or owned elsewhere needs a full rebuild; otherwise only this
            // block moves.
            if (entity == null || entity.Owner != this || entity.ChannelItem != item)
            {
                RebuildEntities();
                return;
            }
            // The block leaves the tree before its bounds change and returns after, so the tree
            // files it under its new place. Its row is taken from its current Top.
            _tree.DeleteObject(entity);
            entity.Bounds = BoundsOf(item, RowAt(entity.Top));
            _tree.InsertNode(entity);
            UpdateExtent();
            if (entity.Selected)
                RaiseSelectionPosition();
        }

        /// <summary>Times and row of a dragged block into its item; false when it did not move.</summary>
        private bool WriteBack(Entity entity, Rect startBounds)
        {
            // The row comes from the dragged Top, clamped to the channels, and the block snaps to
            // that row: a Top of 50 gives row 2 and a Top of 44.
            int row = RowAt(entity.Top);
            if (row < 0 || Channels[row] == null)
                return false;
            entity.Top = row * ROW_HEIGHT + BLOCK_OFFSET;
            // Compared after snapping, so a drag that ends where it began writes nothing.
            if (entity.Bounds == startBounds)
                return false;

            ChannelItem item = entity.ChannelItem;
            // The left and right edges become start and end times; ToDateTime clamps a block
            // dragged before zero to the song start.
            item.StartTime = ToDateTime(entity.Left);
            item.EndTime = ToDateTime(entity.Left + entity.Width);
            // On a row change, the item leaves the first channel holding it and joins the target.
            // The collection events this raises are ignored while _writingBack is set.
            if (!Channels[row].Items.Contains(item))
            {
                foreach (Channel channel in Channels)
                {
                    if (channel != null && channel.Items.Remove(item))
                        break;
                }
                Channels[row].Items.Add(item);
            }
            _tree.MoveResizeObject(entity);
            return true;
        }
        #endregion

        #region Layout and Rendering
        public Rect ZoomRect(Rect r)
        {
            // Only X and width are scaled, so rows keep their pixel height at every zoom. At 0.05,
            // a block at 12,000 ms that is 500 wide draws at X 600, width 25.
            return new Rect(r.X * ZoomAmount, r.Y, r.Width * ZoomAmount, r.Height);
        }

        // Sized to the zoomed extent so a hosting ScrollViewer scrolls; Entity reads Height.
        private void UpdateExtent()
        {
            // Example: SongLength 60,000, a last block ending at 65,000, zoom 0.05 and 10 channels
            // give a control 3250 wide and 210 high.
            _lastItemEnd = 0;
            foreach (Entity entity in _entities)
                _lastItemEnd = Math.Max(_lastItemEnd, entity.Bounds.Right);
            Width = Size.Width * ZoomAmount;
            Height = Size.Height;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            Size size = Size;
            double width = size.Width * ZoomAmount;
            for (int row = 0; row < RowCount; row++)
            {
                Rect rowRect = new Rect(0, row * ROW_HEIGHT, width, ROW_HEIGHT);
                // Rows alternate White and WhiteSmoke; a disabled channel's row is Gainsboro.
                dc.DrawRectangle(IsDisabled(row) ? Brushes.Gainsboro : (row % 2 == 0 ? Brushes.White : Brushes.WhiteSmoke), null, rowRect);
                // The line sits half a pixel up so the 1-pixel pen covers the row's last pixel row
                // instead of straddling two.
                dc.DrawLine(RowLinePen, new Point(0, rowRect.Bottom - 0.5), new Point(width, rowRect.Bottom - 0.5));
            }

            // Entity.Paint fills a block only while it is dragged, so every block is filled here.
            foreach (Entity entity in _entities)
                dc.DrawRectangle(IsDisabled(RowAt(entity.Top)) ? Brushes.Gray : Brushes.RoyalBlue, BlockPen, ZoomRect(entity.Bounds));
            // The block being drawn is not in _entities, so it is filled separately.
            if (_newEntity != null)
                dc.DrawRectangle(Brushes.RoyalBlue, BlockPen, ZoomRect(_newEntity.Bounds));

            _tree.DrawRegion(dc, new Rect(0, 0, size.Width, size.Height), false);
            _selectedItems.DrawSelected(dc);
            if (_selector != null)
                _selector.Paint(dc);
            // The play position line is drawn last so it lies above the blocks and selection
            // marks.
            dc.DrawLine(PositionPen, new Point(Position * ZoomAmount, 0), new Point(Position * ZoomAmount, size.Height));
        }

        private bool IsDisabled(int row)
        {
            // Range-checked, so row -1 or a row past the channels counts as enabled instead of
            // failing.
            return row >= 0 && row < RowCount && Channels[row] != null && Channels[row].Disabled;
        }
        #endregion

        #region Mouse
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            // An operation whose release never arrived ends before the new press starts.
            EndOperation(_lastPoint);

            // Everything below works in unzoomed milliseconds.
            Point pt = _lastPoint = Unzoom(e.GetPosition(this));
            Entity hit = EntityAt(pt);
            bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            e.Handled = true;

            // The cases run in this order. A double-click on a selected block asks for editing. A
            // Ctrl-click toggles a block without dragging. A plain press selects the block alone
            // unless it is already selected, then drags the whole selection. A press on an empty
            // spot draws a block in edit mode or else starts a rubber band.
            if (hit != null && hit.Selected && e.ClickCount > 1)
            {
                if (EditItems != null)
                    EditItems(this, EventArgs.Empty);
            }
            else if (hit != null && ctrl)
            {
                if (hit.Selected)
                {
                    _selectedItems.Remove(hit);
                    // After a removal, Primary is reset to the first remaining block.
                    _selectedItems.Primary = 0;
                }
                else
                    _selectedItems.Add(hit);
                OnSelectionChanged();
            }
            else if (hit != null)
            {
                // Pressing an already selected block keeps a multi-selection, so the whole group
                // drags.
                if (!hit.Selected)
                {
                    _selectedItems.Clear();
                    _selectedItems.Add(hit, true);
                    OnSelectionChanged();
                }
                BeginDrag(hit, pt, (Keyboard.Modifiers & ModifierKeys.Shift) != 0);
            }
            else if (EditMode)
                BeginNewEntity(pt);
            else
            {
                // Ctrl keeps the current selection, so the rubber band adds to it.
                if (!ctrl && _selectedItems.Count > 0)
                {
                    _selectedItems.Clear();
                    OnSelectionChanged();
                }
                _selector = new Selector(pt, this);
                // Capture keeps moves and the release coming even after the pointer leaves the
                // control.
                CaptureMouse();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point pt = _lastPoint = Unzoom(e.GetPosition(this));
            // Reports the pointer's time (never below 0) and its row.
            if (PositionChanged != null)
                PositionChanged(this, new PositionEventArgs(Math.Max(0, pt.X), RowAt(pt.Y)));

            // Moves go to the one active operation; with none, only the cursor changes and nothing
            // is repainted.
            if (_newEntity != null)
                _newEntity.RaiseMouseMove(pt);
            else if (_dragging)
            {
                foreach (Entity entity in _dragStart.Keys)
                    entity.RaiseMouseMove(pt);
            }
            else if (_selector != null)
                _selector.Update(pt);
            else
            {
                UpdateCursor(pt);
                return;
            }
            InvalidateVisual();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            Point pt = _lastPoint = Unzoom(e.GetPosition(this));
            // Marked handled only when an operation actually ended. EndOperation runs before
            // ReleaseMouseCapture, so the LostMouseCapture that follows finds nothing left to end.
            e.Handled = EndOperation(pt);
            if (IsMouseCaptured)
                ReleaseMouseCapture();
            UpdateCursor(pt);
        }

        /// <summary>A capture lost mid-drag (another window) ends the drag where it was last seen.</summary>
        protected override void OnLostMouseCapture(MouseEventArgs e)
        {
            base.OnLostMouseCapture(e);
            EndOperation(_lastPoint);
        }

        /// <summary>A selected block wins over an unselected one it overlaps, so a press drags the selection.</summary>
        private Entity EntityAt(Point pt)
        {
            // Selected blocks are tried in selection order before the tree is searched.
            for (int i = 0; i < _selectedItems.Count; i++)
            {
                if (_selectedItems[i].Hit(pt))
                    return _selectedItems[i];
            }
            return _tree.SearchTree(pt);
        }

        private void UpdateCursor(Point pt)
        {
            // A hovered block gets the move so it can react; elsewhere the cursor returns to its
            // inherited value.
            Entity hit = EntityAt(pt);
            if (hit != null)
                hit.RaiseMouseMove(pt);
            else
                ClearValue(CursorProperty);
        }

        /// <summary>Moves, resizes or (Shift) re-rows every selected block, the pressed one leading.</summary>
        private void BeginDrag(Entity primary, Point pt, bool vertical)
        {
            // A refused drag keeps the selection the press made but moves nothing.
            if (!RaiseCanMove(pt.X))
                return;

            _selectedItems.PrimaryItem = primary;
            Entity[] selected = _selectedItems.ToArray();
            _dragStart.Clear();
            foreach (Entity entity in selected)
            {
                // Start bounds are recorded before any block reacts to the press.
                _dragStart[entity] = entity.Bounds;
                if (vertical)
                    entity.GetCursor(pt, true);
            }
            // The pressed block reacts to the point, and the others get its CurrentHandle, so
            // every selected block acts as the pressed one does.
            primary.RaiseMouseDown(pt, false);
            foreach (Entity entity in selected)
            {
                if (entity != primary)
                    entity.RaiseMouseDownNonPrimarySelected(pt, primary.CurrentHandle);
            }
            _dragging = true;
            CaptureMouse();
        }

        private void EndDrag(Point pt)
        {
            // _dragging is cleared before anything is raised, per EndOperation's rule.
            _dragging = false;
            bool changed = false;
            // The finally clears _writingBack even if a write throws, so later item changes are
            // not ignored for good.
            _writingBack = true;
            try
            {
                foreach (KeyValuePair<Entity, Rect> drag in _dragStart)
                {
                    drag.Key.RaiseMouseUp(pt);
                    // Only blocks whose item is still on this canvas are written back.
                    if (drag.Key.ChannelItem != null && _items.Contains(drag.Key.ChannelItem) && WriteBack(drag.Key, drag.Value))
                        changed = true;
                }
            }
            finally
            {
                _writingBack = false;
                _dragStart.Clear();
            }
            if (changed)
            {
                UpdateExtent();
                RaiseSelectionPosition();
            }
        }

        /// <summary>Edit mode: a block starts on the empty row spot pressed and the drag stretches it.</summary>
        private void BeginNewEntity(Point pt)
        {
            // Example: a press at (12,000, 50) lands on row 2 and starts a zero-width block at
            // (12,000, 44).
            int row = RowAt(pt.Y);
            if (row < 0 || !RaiseCanMove(pt.X))
                return;

            _selectedItems.Clear();
            _newEntity = new Entity(this);
            _newEntity.Bounds = new Rect(pt.X, row * ROW_HEIGHT + BLOCK_OFFSET, 0, BLOCK_HEIGHT);
            _newEntityRow = row;
            _selectedItems.Add(_newEntity, true);
            _newEntity.RaiseMouseDown(pt, true);
            CaptureMouse();
        }

        /// <summary>The owner adds the item; its rebuild takes this entity back. Zero width is dropped.</summary>
        private void EndNewEntity(Point pt)
        {
            Entity entity = _newEntity;
            // _newEntity is cleared before anything is raised, per EndOperation's rule.
            _newEntity = null;
            entity.RaiseMouseUp(pt);
            _selectedItems.Remove(entity);

            DateTime start = ToDateTime(entity.Left);
            DateTime end = ToDateTime(entity.Left + entity.Width);
            // A block of zero or negative width adds nothing; the row check covers channels
            // removed during the drag.
            if (end > start && _newEntityRow < RowCount && AddChannelItems != null)
            {
                // Example: a Left of 12,000 ms became 120,000,000 ticks, 12 s into DateTime.
                entity.ChannelItem = new ChannelItem(entity, start);
                entity.ChannelItem.EndTime = end;
                List<AddChannelItemsEventArgs.AddChannelItem> items = new List<AddChannelItemsEventArgs.AddChannelItem>();
                items.Add(new AddChannelItemsEventArgs.AddChannelItem(entity.ChannelItem, _newEntityRow));
                AddChannelItems(this, new AddChannelItemsEventArgs(items));

                // The owner's add raises a collection change and RebuildEntities, which adopts
                // this entity if the item kept it; only then is the block selected alone.
                if (_entities.Contains(entity))
                {
                    _selectedItems.Clear();
                    _selectedItems.Add(entity, true);
                }
            }
            OnSelectionChanged();
        }

        /// <summary>The rubber band selects every block it touches; GetSelection may list one twice.</summary>
        private void EndSelector()
        {
            Rect rect = _selector.Rect;
            _selector = null;
            HashSet<Entity> seen = new HashSet<Entity>();
            List<Entity> touched = new List<Entity>();
            // Blocks already selected are skipped and seen drops repeats, so each block is added
            // once.
            foreach (Entity entity in _tree.GetSelection(rect))
            {
                if (!entity.Selected && seen.Add(entity))
                    touched.Add(entity);
            }
            // When no new block was touched, no event is raised.
            if (touched.Count > 0)
            {
                _selectedItems.AddRange(touched);
                OnSelectionChanged();
            }
        }

        // Each operation clears its state before raising anything, so a capture lost meanwhile
        // does not end it twice.
        private bool EndOperation(Point pt)
        {
            // At most one operation is active. The return value tells mouse-up whether to mark the
            // event handled.
            if (_newEntity != null)
                EndNewEntity(pt);
            else if (_dragging)
                EndDrag(pt);
            else if (_selector != null)
                EndSelector();
            else
                return false;
            InvalidateVisual();
            return true;
        }
        #endregion

        #region Helpers
        private Point Unzoom(Point p)
        {
            // Example: 600 pixels at zoom 0.05 is 12,000 ms.
            return new Point(p.X / ZoomAmount, p.Y);
        }

        /// <summary>The row at an unzoomed Y, clamped to the channels; -1 without channels.</summary>
        private int RowAt(double y)
        {
            if (RowCount == 0)
                return -1;
            // Example: Y 50 is row 2, Y -5 is row 0, and a Y below the last row gives the last
            // row.
            return Math.Max(0, Math.Min(RowCount - 1, (int)Math.Floor(y / ROW_HEIGHT)));
        }

        private static Rect BoundsOf(ChannelItem item, int row)
        {
            // Times are ticks counted from DateTime's zero, so 00:00:12 is X 12,000; an end before
            // the start gives width 0.
            double start = item.StartTime.Ticks / (double)TimeSpan.TicksPerMillisecond;
            double end = item.EndTime.Ticks / (double)TimeSpan.TicksPerMillisecond;
            return new Rect(start, row * ROW_HEIGHT + BLOCK_OFFSET, Math.Max(0, end - start), BLOCK_HEIGHT);
        }

        private static DateTime ToDateTime(double milliseconds)
        {
            // Negative times become 0, since DateTime takes no negative ticks; fractions of a tick
            // are truncated.
            return new DateTime((long)(Math.Max(0, milliseconds) * TimeSpan.TicksPerMillisecond));
        }

        private static T Frozen<T>(T freezable) where T : Freezable
        {
            // Returns its argument so static field initializers can freeze in one expression.
            freezable.Freeze();
            return freezable;
        }
        #endregion
    }
}
