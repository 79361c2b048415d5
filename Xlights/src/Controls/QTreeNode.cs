/*
 * A quadtree node that holds entities while it is a leaf and hands them to four child quadrants
 * once it holds more than ten. A node counts as a leaf while NorthEast is null, and an interior
 * node keeps its own list empty. Children keep a Parent link so QTree can collapse empty quadrants
 * back into their parent after a removal.
 */
using System;
using System.Windows;
using System.Windows.Ink;

namespace Xlights.Controls
{
    class QTreeNode : System.Collections.CollectionBase
    {
        #region Constants
        const int MAX_COUNT = 10;
        const int MIN_DIAMETER = 5;
        #endregion

        #region Members
        public QTreeNode NorthWest;
        public QTreeNode NorthEast;
        public QTreeNode SouthEast;
        public QTreeNode SouthWest;
        public QTreeNode Parent;
        private System.Windows.Rect m_Bounds;
        #endregion

        #region Properties
        public Rect Bounds
        {
            get { return m_Bounds; }
            set { m_Bounds = value; }
        }
        #endregion

        #region Constructors
        public QTreeNode(QTreeNode parent, Rect bounds)
        {
            Bounds = bounds;
            Parent = parent;
        }
        #endregion

        #region Manipulation
        #region Indexer
        public Entity this[int index]
        {
            get { return (Entity)this.List[index]; }
            set { this.List[index] = value; }
        }
        #endregion

        /// <summary>
        /// Dividing can recurse, because the children receive entities through Add as well.
        /// </summary>
        public void Add(Entity shape)
        {
            List.Add(shape);
            if (List.Count > MAX_COUNT)
                DivideNode();
        }

        public int IndexOf(Entity shape)
        {
            return List.IndexOf(shape);
        }

        public void Insert(int index, Entity shape)
        {
            List.Insert(index, shape);
            if (List.Count > MAX_COUNT)
                DivideNode();
        }

        public void Remove(Entity shape)
        {
            List.Remove(shape);
        }

        public bool Contains(Entity shape)
        {
            return List.Contains(shape);
        }
        #endregion

        #region DivideNode
        /// <summary>
        /// Division stops once the width is 5 or less; the height is not checked.
        /// </summary>
        public void DivideNode()
        {
            if (Bounds.Width <= MIN_DIAMETER)
                return;

            // The halves are rounded through float, and each east and south child starts at the
            // half. For example, width 100 gives west 0..50 and east starting at 50 with width 50.
            double newWidth = (float)(Bounds.Width / 2);
            double newHeight = (float)(Bounds.Height / 2);
            // East and south children get one extra unit only when doubling the rounded half does
            // not give back the exact size.
            double extraWidth = (newWidth * 2 == Bounds.Width) ? 0 : 1;
            double extraHeight = (newHeight * 2 == Bounds.Height) ? 0 : 1;

            NorthWest = new QTreeNode(this,
                new Rect(Bounds.X, Bounds.Y, newWidth, newHeight));
            NorthEast = new QTreeNode(this,
                new Rect(Bounds.X + newWidth, Bounds.Y,
                newWidth + extraWidth, newHeight));
            SouthWest = new QTreeNode(this, new Rect(Bounds.X,
                Bounds.Y + newHeight, newWidth, newHeight + extraHeight));
            SouthEast = new QTreeNode(this,
                new Rect(Bounds.X + newWidth,
                Bounds.Y + newHeight,
                newWidth + extraWidth,
                newHeight + extraHeight));

            // Each entity is copied into every child it intersects.
            for (int i = 0; i < List.Count; i++)
            {
                if (this[i].Bounds.IntersectsWith(NorthWest.Bounds))
                    NorthWest.Add(this[i]);
                if (this[i].Bounds.IntersectsWith(NorthEast.Bounds))
                    NorthEast.Add(this[i]);
                if (this[i].Bounds.IntersectsWith(SouthWest.Bounds))
                    SouthWest.Add(this[i]);
                if (this[i].Bounds.IntersectsWith(SouthEast.Bounds))
                    SouthEast.Add(this[i]);
            }

            // When every child received every entity, splitting gains nothing, so the children are
            // dropped and this node stays a leaf; the next Add over ten tries again. Otherwise the
            // entities now live only in the children.
            if (NorthWest.Count == Count && NorthEast.Count == Count
                && SouthWest.Count == Count && SouthEast.Count == Count)
            {
                NorthWest = null;
                NorthEast = null;
                SouthWest = null;
                SouthEast = null;
            }
            else
                List.Clear();
        }
        #endregion
    }
}
