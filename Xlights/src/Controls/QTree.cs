/*
 * A spatial index of entities in which QTreeNode splits a leaf into quadrants once it holds more
 * than ten. Each entity is stored in every leaf its bounds intersect, so it can sit in several
 * leaves at once. Inserting an entity that reaches past the right or bottom edge grows the root to
 * a rectangle anchored at the origin and rebuilds the whole tree. Deletion scans every leaf
 * instead of following bounds, so MoveResizeObject can update an entity after its Bounds have
 * changed. Point lookup, region drawing and rectangle selection all walk the same tree.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Ink;
using System.Collections.Generic;
using System.Diagnostics;

namespace Xlights.Controls
{
    class QTree
    {
        #region Constants
        const double HIT_WIDTH = 5;
        #endregion

        #region Members
        /// <summary>
        /// A node is a leaf while its NorthEast is null, and every walk below relies on that test.
        /// </summary>
        public QTreeNode _root;
        #endregion

        #region Constructors
        public QTree(Rect bounds)
        {
            _root = new QTreeNode(null, bounds);
        }
        #endregion

        #region Bounds
        public Rect Bounds
        {
            get { return _root.Bounds; }
            // Replacing the bounds builds an empty root and reinserts every entity from the old
            // tree. The list keeps an entity that sits in several leaves from being inserted
            // twice.
            set
            {
                QTreeNode oldRoot = _root;

                _root = new QTreeNode(null, value);

                List<Entity> entities = new List<Entity>();
                RebuildTree(oldRoot, ref entities);
            }
        }

        /// <summary>
        /// Leaves holding entities are copied out, and interior nodes recurse into all four
        /// children. A node with no entities and no children contributes nothing.
        /// </summary>
        private void RebuildTree(QTreeNode node, ref List<Entity> entities)
        {
            if (node.Count > 0)
            {
                foreach (Entity e in node)
                {
                    if (!entities.Contains(e))
                    {
                        entities.Add(e);
                        // Goes through the public InsertNode, so the new root grows again if an
                        // entity still lies past its right or bottom edge.
                        InsertNode(e);
                    }
                }
            }
            else
            {
                if (node.NorthEast != null)
                {
                    RebuildTree(node.NorthEast, ref entities);
                    RebuildTree(node.NorthWest, ref entities);
                    RebuildTree(node.SouthEast, ref entities);
                    RebuildTree(node.SouthWest, ref entities);
                }
            }
        }
        #endregion

        #region Manipulation Method
        /// <summary>
        /// The root is resized to reach the shape's right and bottom edges while its origin stays
        /// at 0,0. A 100x50 root and a shape with right 150 and bottom 40 give a 150x50 root.
        /// </summary>
        public void InsertNode(Entity shape)
        {
            if (shape.Bounds.Bottom > _root.Bounds.Bottom && shape.Bounds.Right > _root.Bounds.Right)
                Bounds = new Rect(0, 0, shape.Bounds.Right, shape.Bounds.Bottom);
            else if (shape.Bounds.Bottom > _root.Bounds.Bottom)
                Bounds = new Rect(0, 0, _root.Bounds.Width, shape.Bounds.Bottom);
            else if (shape.Bounds.Right > _root.Bounds.Right)
                Bounds = new Rect(0, 0, shape.Bounds.Right, _root.Bounds.Height);
            InsertNode(_root, shape);
        }

        /// <summary>
        /// A leaf adds the entity only if it intersects the leaf. An interior node recurses into
        /// each quadrant the entity intersects, so a spanning entity lands in several leaves. An
        /// entity that intersects none is not stored.
        /// </summary>
        private void InsertNode(QTreeNode root, Entity value)
        {
            if (root.NorthEast == null)
            {
                if (value.Bounds.IntersectsWith(root.Bounds))
                    root.Add(value);
            }
            else
            {
                if (value.Bounds.IntersectsWith(root.NorthEast.Bounds))
                    InsertNode(root.NorthEast, value);
                if (value.Bounds.IntersectsWith(root.NorthWest.Bounds))
                    InsertNode(root.NorthWest, value);
                if (value.Bounds.IntersectsWith(root.SouthEast.Bounds))
                    InsertNode(root.SouthEast, value);
                if (value.Bounds.IntersectsWith(root.SouthWest.Bounds))
                    InsertNode(root.SouthWest, value);
            }
        }

        /// <summary>
        /// The tree is searched with DeleteFromAllLeaves, which visits every leaf without testing bounds.
        /// This finds the entity even if its bounds changed after it was inserted.
        /// </summary>
        public void DeleteObject(Entity shape)
        {
            DeleteFromAllLeaves(_root, shape);
        }

        private void DeleteObject(QTreeNode root, Entity value)
        {
            try
            {
                if (root.NorthEast == null)
                {
                    if (value.Bounds.IntersectsWith(root.Bounds))
                    {
                        for (int i = 0; i < root.Count; i++)
                        {
                            if (root[i] == value)
                            {
                                root.Remove(value);
                                while (root.Parent != null)
                                {
                                    QTreeNode parent = root.Parent;
                                    if ((parent.NorthEast.Count == 0)
                                        && (parent.NorthWest.Count == 0)
                                        && (parent.SouthEast.Count == 0)
                                        && (parent.SouthWest.Count == 0))
                                    {
                                        parent.NorthEast = null;
                                        parent.NorthWest = null;
                                        parent.SouthEast = null;
                                        parent.SouthWest = null;
                                    }
                                    else
                                        break;
                                }
                                break;
                            }
                        }
                    }
                }
                else
                {
                    if (value.Bounds.IntersectsWith(root.NorthEast.Bounds))
                        DeleteObject(root.NorthEast, value);
                    if (value.Bounds.IntersectsWith(root.NorthWest.Bounds))
                        DeleteObject(root.NorthWest, value);
                    if (value.Bounds.IntersectsWith(root.SouthEast.Bounds))
                        DeleteObject(root.SouthEast, value);
                    if (value.Bounds.IntersectsWith(root.SouthWest.Bounds))
                        DeleteObject(root.SouthWest, value);
                }
            }
            catch (Exception e)
            {
                Debug.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Visits every leaf without testing bounds and removes the first match in each leaf.
        /// Interior nodes ignore their children's results and visit all four, so every copy of a
        /// spanning entity is removed. The return value is true only from a leaf that held the
        /// entity.
        /// </summary>
        private bool DeleteFromAllLeaves(QTreeNode root, Entity value)
        {
            if (root == null)
                return false;
            else
            {
                if (root.NorthEast == null)
                {
                    for (int i = 0; i < root.Count; i++)
                    {
                        if (root[i] == value)
                        {
                            root.Remove(value);
                            // After a removal, the parent turns back into a leaf when all four of
                            // its children are empty leaves.
                            while (root.Parent != null)
                            {
                                QTreeNode parent = root.Parent;
                                if ((parent.NorthEast != null) && (parent.NorthEast.Count == 0) && (parent.NorthEast.NorthEast == null)
                                    && (parent.NorthWest.Count == 0) && (parent.NorthWest.NorthEast == null)
                                    && (parent.SouthEast.Count == 0) && (parent.SouthEast.NorthEast == null)
                                    && (parent.SouthWest.Count == 0) && (parent.SouthWest.NorthEast == null))
                                {
                                    parent.NorthEast = null;
                                    parent.NorthWest = null;
                                    parent.SouthEast = null;
                                    parent.SouthWest = null;
                                }
                                else
                                    break;
                            }
                            return true;
                        }
                    }
                }
                else
                {
                    DeleteFromAllLeaves(root.NorthEast, value);
                    DeleteFromAllLeaves(root.NorthWest, value);
                    DeleteFromAllLeaves(root.SouthEast, value);
                    DeleteFromAllLeaves(root.SouthWest, value);
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes by a full scan, then reinserts using the current Bounds, so the leaves match the
        /// entity's new position and size.
        /// </summary>
        public void MoveResizeObject(Entity shape)
        {
            DeleteObject(shape);
            InsertNode(shape);
        }
        #endregion

        #region SearchTree
        public Entity SearchTree(Point pt)
        {
            return SearchTree(_root, pt);
        }

        /// <summary>
        /// Descends only into the first quadrant whose closed bounds contain the point, trying
        /// NorthEast, NorthWest, SouthEast and SouthWest in that order. A point on a shared edge
        /// therefore goes to the earlier quadrant. Returns null when the point lies in no quadrant.
        /// </summary>
        private Entity SearchTree(QTreeNode root, Point pt)
        {
            if (root.NorthEast == null)
                return SearchNode(root, pt);
            else
            {
                if (pt.X >= root.NorthEast.Bounds.Left && pt.X <= root.NorthEast.Bounds.Left + root.NorthEast.Bounds.Width
                    && pt.Y >= root.NorthEast.Bounds.Top && pt.Y <= root.NorthEast.Bounds.Top + root.NorthEast.Bounds.Height)
                    return SearchTree(root.NorthEast, pt);
                else if (pt.X >= root.NorthWest.Bounds.Left && pt.X <= root.NorthWest.Bounds.Left + root.NorthWest.Bounds.Width
                    && pt.Y >= root.NorthWest.Bounds.Top && pt.Y <= root.NorthWest.Bounds.Top + root.NorthWest.Bounds.Height)
                    return SearchTree(root.NorthWest, pt);
                else if (pt.X >= root.SouthEast.Bounds.Left && pt.X <= root.SouthEast.Bounds.Left + root.SouthEast.Bounds.Width
                    && pt.Y >= root.SouthEast.Bounds.Top && pt.Y <= root.SouthEast.Bounds.Top + root.SouthEast.Bounds.Height)
                    return SearchTree(root.SouthEast, pt);
                else if (pt.X >= root.SouthWest.Bounds.Left && pt.X <= root.SouthWest.Bounds.Left + root.SouthWest.Bounds.Width
                    && pt.Y >= root.SouthWest.Bounds.Top && pt.Y <= root.SouthWest.Bounds.Top + root.SouthWest.Bounds.Height)
                    return SearchTree(root.SouthWest, pt);

                return null;
            }
        }
        #endregion

        #region SearchNode
        /// <summary>
        /// Returns the first entity in this leaf's list whose Bounds contain the point, so among
        /// overlapping entities the one earlier in the list wins.
        /// </summary>
        private Entity SearchNode(QTreeNode root, Point pt)
        {
            for (int i = 0; i < root.Count; i++)
                if (root[i].Hit(pt))
                    return root[i];
            return null;
        }
        #endregion

        #region DrawRegion
        public void DrawRegion(DrawingContext dc, Rect bounds)
        {
            DrawRegion(_root, dc, bounds, false);
        }

        public void DrawRegion(DrawingContext dc, Rect bounds, bool drawSelected)
        {
            DrawRegion(_root, dc, bounds, drawSelected);
        }

        /// <summary>
        /// Skips any subtree whose bounds miss the region. An entity spanning several drawn leaves
        /// is painted once per leaf, and when drawSelected is false, selected entities are left
        /// out.
        /// </summary>
        private void DrawRegion(QTreeNode root, DrawingContext dc, Rect bounds, bool drawSelected)
        {
            if (bounds.IntersectsWith(root.Bounds))
            {
                if (root.NorthEast == null)
                {
                    try
                    {
                        for (int i = 0; i < root.Count; i++)
                        {
                            if (drawSelected || !root[i].Selected)
                                root[i].Paint(dc);
                        }
                    }
                    catch { }
                }
                else
                {
                    DrawRegion(root.NorthEast, dc, bounds, drawSelected);
                    DrawRegion(root.NorthWest, dc, bounds, drawSelected);
                    DrawRegion(root.SouthEast, dc, bounds, drawSelected);
                    DrawRegion(root.SouthWest, dc, bounds, drawSelected);
                }
            }
        }
        #endregion

        #region Selection
        public List<Entity> GetSelection(Rect bounds)
        {
            List<Entity> selection = new List<Entity>();
            SetSelection(ref selection, ref bounds, _root);
            return selection;
        }

        /// <summary>
        /// Visits every leaf without pruning and adds each entity whose Bounds intersect the
        /// rectangle, once for every leaf that holds it. The result can therefore list the same
        /// entity more than once.
        /// </summary>
        private void SetSelection(ref List<Entity> selection, ref Rect bounds, QTreeNode root)
        {
            if (root.NorthEast == null)
            {
                for (int i = 0; i < root.Count; i++)
                {
                    if (root[i].Bounds.IntersectsWith(bounds))
                        selection.Add(root[i]);
                }
            }
            else
            {
                SetSelection(ref selection, ref bounds, root.NorthEast);
                SetSelection(ref selection, ref bounds, root.NorthWest);
                SetSelection(ref selection, ref bounds, root.SouthEast);
                SetSelection(ref selection, ref bounds, root.SouthWest);
            }
        }
        #endregion
    }
}
