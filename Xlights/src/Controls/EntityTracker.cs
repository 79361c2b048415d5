/*
 * Holds the per-block drag state and translates pointer positions into a drag mode and a cursor.
 * Entity calls Cursor on hover and on press, and Cursor, through Hit, chooses the active handle
 * and the anchor point. Entity's move, vertical move and resize code then reads those values.
 * HitFromSelected does the same job for blocks that follow the primary selection. Entity flips
 * Track and clears the mode flags on press and release.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Ink;

namespace Xlights.Controls
{
    /// <summary>
    /// Per-entity drag state: which handle is active, the anchor point, and whether a drag is in
    /// progress (Track false).
    /// </summary>
    class EntityTracker
    {
        #region Enums
        /// <summary>
        /// None moves the whole block horizontally, East and West resize one edge, and NorthSouth
        /// moves the block between rows.
        /// </summary>
        public enum SizeDirection
        {
            None,
            East,
            West
            ,
            NorthSouth
        }
        #endregion

        #region Constants
        const int CURSOR_DIRECTION_LENGTH = 3;
        #endregion

        #region Members
        Entity              _parent;
        SizeDirection       _currenthandle;
        double              _moveOffset;
        /// <summary>
        /// True means idle; Entity sets it false on mouse down and back to true on mouse up.
        /// </summary>
        bool                _track = true;
        Point               _currentpoint = new Point();
        bool                _moveVertical = false;
        bool                _trackNonPrimary = false;
        #endregion

        #region Constructors
        public EntityTracker(Entity parent)
        {
            _parent = parent;
        }
        #endregion

        #region TrackModes
        internal bool Track
        {
            get { return _track; }
            set { _track = value; }
        }

        internal bool MoveVertical
        {
            get { return _moveVertical; }
            set { _moveVertical = value; }
        }

        internal bool TrackNonPrimary
        {
            get { return _trackNonPrimary; }
            set {
                _trackNonPrimary = value;
            }
        }

        /// <summary>
        /// Refreshed only by Hit when the pointer is not on a handle; it is the pointer's distance
        /// from the block's left edge.
        /// </summary>
        internal double MoveOffset
        {
            get { return _moveOffset; }
        }

        internal Point CurrentPoint
        {
            get { return _currentpoint; }
            set { _currentpoint = value; }
        }

        internal SizeDirection CurrentHandle
        {
            get { return _currenthandle; }
            set { _currenthandle = value; }
        }
        #endregion

        #region HitFromSelected

        /// <summary>
        /// Used for blocks that follow the primary selection. The anchor is the raw pointer, except
        /// in a vertical drag, where it stores Top minus pointer Y.
        /// </summary>
        public void HitFromSelected(Point p, SizeDirection sd)
        {
            // East and West keep the raw pointer as the anchor, because Entity.Resize moves the
            // edge by the pointer's change from it.
            _currentpoint = p;
            _trackNonPrimary = true;
            switch (sd)
            {
                case SizeDirection.NorthSouth:
                    _currenthandle = SizeDirection.NorthSouth;
                    _currentpoint = new Point(p.X, _parent.Top - p.Y);
                    break;
                case SizeDirection.East:
                    _currenthandle = SizeDirection.East;
                    break;
                case SizeDirection.West:
                    _currenthandle = SizeDirection.West;
                    break;
                default:
                    _currenthandle = SizeDirection.None;
                    break;
            }
        }
        #endregion

        #region Hit
        public bool Hit(Point p)
        {
            _currentpoint = p;
            // Vertical mode takes priority over position, so this returns true even when the
            // pointer lies outside the block.
            if (_moveVertical)
            {
                _currenthandle = SizeDirection.NorthSouth;
                return true;
            }
            // The edge handles are inside the block.
            else if (_parent.Hit(p) && p.X >= _parent.Bounds.Left && p.X <= _parent.Bounds.Left + CURSOR_DIRECTION_LENGTH / _parent.Owner.ZoomAmount)
            {
                _currenthandle = SizeDirection.West;
                // The anchor is the opposite edge, and Resize keeps it fixed.
                _currentpoint = new Point(_parent.Bounds.Right, _parent.Bounds.Bottom);
                return true;
            }
            else if (_parent.Hit(p) && p.X >= _parent.Bounds.Right - CURSOR_DIRECTION_LENGTH / _parent.Owner.ZoomAmount)
            {
                // The west band is tested first, so in a block narrower than two handle bands the
                // west edge takes precedence.
                _currenthandle = SizeDirection.East;
                _currentpoint = new Point(_parent.Bounds.Left, _parent.Bounds.Bottom);
                return true;
            }
            else
            {
                // The anchor stays at the raw pointer here; Entity.RaiseMouseDown then replaces it
                // with the offset from the top-left corner.
                _moveOffset = p.X - _parent.Left;
                _currenthandle = SizeDirection.None;
                return false;
            }
        }
        #endregion

        #region Cursor
        /// <summary>
        /// This is not a pure query: for a selected block it calls Hit, which rewrites the handle
        /// and anchor that the next drag uses. For an unselected block the previous handle is left
        /// unchanged.
        /// </summary>
        public Cursor Cursor(Point p, bool newEntity)
        {
            // A block that has just been created is always stretched from its left edge.
            if (newEntity)
            {
                _currenthandle = SizeDirection.East;
                _currentpoint = new Point(_parent.Bounds.Left, _parent.Bounds.Bottom);
                return Cursors.SizeWE;
            }
            
            if (_parent.Selected)
            {
                if (Hit(p))
                {
                    // A true Hit always sets one of these three handles, so each returns a cursor.
                    if (_currenthandle == SizeDirection.East || _currenthandle == SizeDirection.West)
                        return Cursors.SizeWE;
                    else if (_currenthandle == SizeDirection.NorthSouth)
                        return Cursors.SizeNS;
                }
            }

            // The resize cursor is also shown over the edges of unselected blocks.
            if (_parent.Hit(p) && (p.X >= _parent.Bounds.Left && p.X <= _parent.Bounds.Left + CURSOR_DIRECTION_LENGTH / _parent.Owner.ZoomAmount
                || (p.X >= _parent.Bounds.Right - CURSOR_DIRECTION_LENGTH / _parent.Owner.ZoomAmount)))
            {
                return Cursors.SizeWE;
            }
            else if (_parent.Hit(p))
            {
                // Inside the block, the open cursor shows while idle and the closed cursor while a
                // drag is in progress.
                if (_track)
                    return _parent.Owner.OpenCursor;
                else
                    return _parent.Owner.ClosedCursor;
            }

            // Points outside the block get the default arrow.
            return Cursors.Arrow;
        }
        #endregion
    }
}
