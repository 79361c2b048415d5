/*
 * A rectangle on the channel items canvas that the user can select, hover, drag sideways, snap to
 * rows, or resize from its east or west edge. The canvas passes mouse input through
 * RaiseMouseDown, RaiseMouseMove and RaiseMouseUp, which route to Move, MoveVertical or Resize
 * based on the tracker's current handle. Moves reposition the entity only after RaiseMouseDown has
 * cleared the tracker's Track flag, and RaiseMouseUp sets it again. Bounds stay in unzoomed canvas
 * units and go through the owner's ZoomRect only when painting.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Input;

namespace Xlights.Controls
{
    class Entity : ICloneable
    {
        #region Members
        ChannelItem     _channelItem;
        Rect            _bounds;

        protected   bool    _selected;
        protected   bool    _hover;

        /// <summary>
        /// Holds the drag state for this entity alone; Clone gives each copy its own tracker.
        /// </summary>
        EntityTracker   _tracker;
        Pen _selectionPen = new Pen(Brushes.Red, 1D);
        Pen _borderPen = new Pen(Brushes.Black, 1D);
        ChannelItemsCanvas _owner;
        /// <summary>
        /// Top at the moment vertical mode was entered through GetCursor, exposed as
        /// StartVerticalY.
        /// </summary>
        double _startVerticalY;
        #endregion
     
        #region Constructors
        public Entity(ChannelItemsCanvas owner)
        {
            _owner = owner;
            _tracker = new EntityTracker(this);
        }
        #endregion

        #region Properties
        public ChannelItem ChannelItem
        {
            get { return _channelItem; }
            set { _channelItem = value; }
        }

        public Rect Bounds
        {
            get { return _bounds; }
            set { _bounds = value; }
        }
        
        public double Left
        {
            get { return _bounds.Left; }
            set { _bounds.X = value; }
        }

        public double Top
        {
            get { return _bounds.Top; }
            set { _bounds.Y = value; }
        }

        public double Width
        {
            get { return _bounds.Width; }
            set { _bounds.Width = value; }
        }

        public double Height
        {
            get { return _bounds.Height; }
            set { _bounds.Height = value; }
        }

        public bool Selected
        {
            get { return _selected; }
            set { _selected = value; Invalidate(); }
        }

        public bool Hover
        {
            get { return _hover; }
            set { _hover = value; Invalidate(); }
        }

        internal virtual bool Closed
        {
            get { return true; }
        }
        
        public EntityTracker.SizeDirection CurrentHandle
        {
            get	{ return _tracker.CurrentHandle; }
        }
        
        public double MoveOffset
        {
            get	{ return _tracker.MoveOffset; }
        }

        public double StartVerticalY
        {
            get { return _startVerticalY; }
        }
        #endregion

        #region Invalidate
        internal void Invalidate()
        {
        }
        #endregion

        #region Paint

        /// <summary>
        /// While the Track flag is set, which is the state RaiseMouseUp restores, the entity is
        /// filled blue with a black border. During a drag only the red frame is drawn, and only if
        /// the entity is selected or hovered.
        /// </summary>
        protected internal void Paint(DrawingContext dc)
        {
            if (!_tracker.Track)
                DrawFrame(dc);
            else
            {
                dc.DrawRectangle(Brushes.Blue, _borderPen,
                    _owner.ZoomRect(Bounds));
            }
        }
        #endregion

        #region GetCursor

        internal Cursor GetCursor(Point p)
        {
            return GetCursor(p, false);
        }

        /// <summary>
        /// Vertical mode flags the tracker for row moves and records the current Top. The tracker
        /// is always asked for the cursor with newEntity false.
        /// </summary>
        internal Cursor GetCursor(Point p, bool verticalMode)
        {
            if (verticalMode)
            {
                _tracker.MoveVertical = true;
                _startVerticalY = Top;
            }
            return _tracker.Cursor(p, false);
        }
        #endregion

        #region Hit
        /// <summary>
        /// Tested against unzoomed Bounds, so pt must be in canvas units rather than zoomed ones.
        /// </summary>
        internal bool Hit(Point pt)
        {
            return Bounds.Contains(pt);
        }
        #endregion
       
        internal ChannelItemsCanvas Owner
        {
            get { return _owner; }
        }

        #region Resize

        /// <summary>
        /// Moves only the edge under the current handle. GetRect rebuilds the rectangle so it stays
        /// normalized if that edge crosses the opposite one.
        /// </summary>
        internal void Resize(Point pt)
        {
            if (_tracker.CurrentHandle != EntityTracker.SizeDirection.None)
            {
                double current;
                
                switch (_tracker.CurrentHandle)
                {
                    case EntityTracker.SizeDirection.East:
                        if (_tracker.TrackNonPrimary)
                        {
                            // For a secondary selection the right edge moves by the pointer delta
                            // since CurrentPoint. Right 100, CurrentPoint.X 90 and pt.X 95 give a
                            // right edge of 105, which is kept only if it lies between 2 and the
                            // owner width.
                            current = _bounds.X + _bounds.Width +
                                (pt.X - _tracker.CurrentPoint.X);
                            if (current >= 2 && current <= _owner.Size.Width)
                                _bounds = GetRect(_bounds.X, _bounds.Top, current, _bounds.Bottom);
                            // Advancing CurrentPoint makes the next move add only the new delta.
                            _tracker.CurrentPoint = pt;
                        }
                        else
                        {
                            // For the primary selection CurrentPoint.X is the fixed anchor and the
                            // pointer becomes the other edge.
                            if (_tracker.CurrentPoint.X >= 0 && pt.X <= _owner.Size.Width)
                                _bounds = GetRect(_tracker.CurrentPoint.X, _bounds.Top, pt.X, _bounds.Bottom);
                        }
                        break;
                    case EntityTracker.SizeDirection.West:
                        if (_tracker.TrackNonPrimary)
                        {
                            // The left edge shifts by the pointer delta, and the change is kept
                            // only when the new left is at least 2.
                            current = _bounds.X - (_tracker.CurrentPoint.X - pt.X);
                            if (current >= 2 && current >= 0)
                                _bounds = GetRect(current, _bounds.Top, _bounds.Right, _bounds.Bottom);
                            _tracker.CurrentPoint = pt;
                        }
                        else
                        {
                            // The pointer gives the new left edge, anchored on the right at
                            // CurrentPoint.X.
                            if (pt.X >= 0 && _tracker.CurrentPoint.X <= _owner.Size.Width)
                                _bounds = GetRect(pt.X, _bounds.Top, _tracker.CurrentPoint.X, _bounds.Bottom);
                        }
                        break;
                }
            }
        }
        #endregion

        #region Move
        /// <summary>
        /// begin is the grab offset stored on mouse-down, so current.X minus it is the new left; an
        /// offset of 5 and a pointer at 105 give Left 100. A negative result pins Left at 0. A move
        /// that would push the right edge past the owner width is ignored and Left stays put.
        /// </summary>
        internal void Move(Point begin, Point current)
        {
            if ((current.X - begin.X) < 0)
                _bounds.X = 0;
            else
            {
                if ((current.X - begin.X) + Width > _owner.Size.Width)
                    return;
                _bounds.X = current.X - begin.X;
            }
        }
        #endregion

        #region MoveVertical

        /// <summary>
        /// Snaps Top to rows 21 units tall with a 2-unit inset; a pointer at Y 50 gives row 2 and
        /// Top 44.
        /// </summary>
        internal void MoveVertical(Point begin, Point current)
        {
            int verticalPosition;
            if (!_tracker.TrackNonPrimary)
            {
                // A pointer below the owner uses the row computed from the owner height instead.
                if (current.Y <= _owner.Height)
                    verticalPosition = (int)(current.Y) / 21;
                else
                    verticalPosition = (int)(_owner.Height) / 21;

                _bounds.Y = verticalPosition * 21 + 2;
            }
            else
            {
                // For a secondary selection begin.Y is added to the pointer Y, and the sum is
                // clamped to 0..Height-1 before snapping.
                var actual = current.Y + begin.Y;
                if (actual < 0)
                    actual = 0;
                else if (actual >= _owner.Height)
                    actual = _owner.Height - 1;

                verticalPosition = ((int)actual) / 21;

                _bounds.Y = verticalPosition * 21 + 2;
            }
        }
        #endregion

        #region DrawFrame
        internal void DrawFrame(DrawingContext dc)
        {
            if (_selected || _hover)
                dc.DrawRectangle(null, _selectionPen, _owner.ZoomRect(Bounds));
        }

        /// <summary>
        /// Draws the red frame whatever the Selected and Hover flags are.
        /// </summary>
        internal void DrawSelected(DrawingContext dc)
        {
            dc.DrawRectangle(null, _selectionPen, _owner.ZoomRect(Bounds));
        }

        internal void DrawSelected(DrawingContext dc, bool secondary)
        {
            dc.DrawRectangle(null, _selectionPen, _owner.ZoomRect(Bounds));
        }
        #endregion

        #region Resize
        /// <summary>
        /// Scales position and size by per-axis factors, so (2, 1) doubles X and Width and leaves Y
        /// and Height unchanged.
        /// </summary>
        internal void Resize(Size amount)
        {
            _bounds.X *= amount.Width;
            _bounds.Y *= amount.Height;
            _bounds.Width *= amount.Width;
            _bounds.Height *= amount.Height;
            Invalidate();
        }
        #endregion

        #region Events

        /// <summary>
        /// Ignored unless the entity is selected. Clearing Track starts a drag. With no handle
        /// under the pointer, CurrentPoint becomes the pointer's offset from the top-left corner,
        /// which Move later subtracts.
        /// </summary>
        internal void RaiseMouseDown(Point pt, bool newEntity)
        {
            if (!_selected)
                return;
            _tracker.Track = false;
            _owner.Cursor = _tracker.Cursor(pt, newEntity);
            if (_tracker.CurrentHandle == EntityTracker.SizeDirection.None)
                _tracker.CurrentPoint = new Point(pt.X - Bounds.Left,
                    pt.Y - Bounds.Top);
        }

        /// <summary>
        /// Works like RaiseMouseDown, but the tracker takes the primary selection's direction sd
        /// through HitFromSelected, and the owner's cursor is left alone.
        /// </summary>
        internal void RaiseMouseDownNonPrimarySelected(Point pt, EntityTracker.SizeDirection sd)
        {
            if (!_selected)
                return;

            _tracker.Track = false;
            _tracker.HitFromSelected(pt, sd);
            if (_tracker.CurrentHandle == EntityTracker.SizeDirection.None)
                _tracker.CurrentPoint = new Point(pt.X - Bounds.Left,
                    pt.Y - Bounds.Top);
        }
        
        /// <summary>
        /// Ends any drag and clears the vertical and secondary modes, so the next press starts
        /// fresh.
        /// </summary>
        internal void RaiseMouseUp(Point pt)
        {
            if (!_tracker.Track)
            {
                _tracker.Track = true;
            }
            _tracker.MoveVertical = false;
            _tracker.TrackNonPrimary = false;
        }

        /// <summary>
        /// During a drag, negative pointer coordinates are ignored. Otherwise, no handle moves the
        /// entity sideways, NorthSouth snaps it to a row, and any other handle resizes it. Outside
        /// a drag the pointer only updates the owner's cursor.
        /// </summary>
        internal void RaiseMouseMove(Point pt)
        {
            if (!_tracker.Track)
            {
                if (pt.X < 0 || pt.Y < 0)
                    return;
                if (_tracker.CurrentHandle == EntityTracker.SizeDirection.None)
                    Move(_tracker.CurrentPoint, pt);
                else if (_tracker.CurrentHandle == EntityTracker.SizeDirection.NorthSouth)
                    MoveVertical(_tracker.CurrentPoint, pt);
                else
                    Resize(pt);
                Invalidate();
            }
            else
                _owner.Cursor = _tracker.Cursor(pt, false);
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Builds a normalized rectangle from two edges given in either order. When they are
        /// swapped, right is reflected so the width comes out as left minus right: left 10 and
        /// right 4 give X 4, right 16 and width 6. The vertical edges are handled the same way.
        /// </summary>
        private Rect GetRect(double left, double top, double right, double bottom)
        {
            Rect rect = new Rect();
            if (left <= right)
            {
                rect.X = left;
            }
            else
            {
                rect.X = right;
                right = left + (left - right);
            }

            if (top <= bottom)
            {
                rect.Y = top;
            }
            else
            {
                rect.Y = bottom;
                bottom = top + (top - bottom);
            }

            rect.Width = Math.Abs(right - left);
            rect.Height = Math.Abs(bottom - top);

            return rect;
        }
        #endregion

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone shares the owner and pens by reference. The clone gets its own tracker,
        /// starts unselected and unhovered, and has no ChannelItem.
        /// </summary>
        public object Clone()
        {
            Entity clone = MemberwiseClone() as Entity;
            clone._tracker = new EntityTracker(clone);
            clone.Selected = clone.Hover = false;
            clone.ChannelItem = null;
            
            return clone;
        }
        #endregion
    }
}
