/*
 * Keeps the list of selected Entity objects for a ChannelItemsCanvas, with a parallel list holding
 * a copy of each entity's Bounds taken when it entered the list, so both lists share indices and
 * every add, insert, set, remove and clear changes them together. Add, Insert and AddRange set
 * each entity's Selected flag, EntityAdd leaves it as it is, and Remove and Clear unset it. After
 * each change the owner's SelectedItem is set to the sole entry, or to null when zero or several
 * are held. One index marks the primary entry, which DrawSelected draws apart from the rest.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Xlights.Controls
{
  internal class SelectedItems : System.Collections.CollectionBase
  {
    /// <summary>
    /// Index of the primary entry; it starts at 0 and is only moved by the primary overloads,
    /// PrimaryItem and AddRange.
    /// </summary>
    int _primary = 0;

    ChannelItemsCanvas _owner;

    internal Selector Selector = null;

    /// <summary>
    /// Snapshot of each entity's bounds at the index the entity has in InnerList; any code that
    /// inserts or removes must change both lists at the same index.
    /// </summary>
    private List<Rect> _initialBounds = new List<Rect>();

    public SelectedItems(ChannelItemsCanvas owner)
    {
      _owner = owner;
    }

    public int Primary
    {
      get { return _primary; }
      set { _primary = value; }
    }

    public Entity PrimaryItem
    {
      get { return this[_primary]; }
      set { _primary = IndexOf(value); }
    }

    /// <summary>
    /// Any exception thrown while setting the owner's SelectedItem is swallowed, so a failing
    /// update never stops a selection change.
    /// </summary>
    private void UpdateSelectedItem()
    {
      try
      {
        if (InnerList.Count == 1)
          _owner.SelectedItem = InnerList[0] as Entity;
        else
          _owner.SelectedItem = null;
      }
      catch { }
    }

    ~SelectedItems()
    {
      Clear();
    }

    public Entity this[int index]
    {
      get { return (Entity)List[index]; }
      set
      {
        List[index] = value;
        // Replacing an entry also replaces its snapshot with the new entity's current bounds.
        _initialBounds[index] = new Rect(value.Bounds.Location, value.Bounds.Size);
        UpdateSelectedItem();
      }
    }

    public int Add(Entity shape)
    {
      return Add(shape, false);
    }

    public int Add(Entity shape, bool primary)
    {
      int index;

      // A primary entity goes to the front, so the primary is index 0 and every other entry shifts
      // up by one; the non-primary path appends and leaves _primary unchanged.
      if (primary)
      {
        InnerList.Insert(0, shape);
        _initialBounds.Insert(0, new Rect(shape.Bounds.Location, shape.Bounds.Size));
        index = 0;
        _primary = index;
      }
      else
      {
        index = InnerList.Add(shape);
        _initialBounds.Add(new Rect(shape.Bounds.Location, shape.Bounds.Size));
      }

      // Grows sel to enclose the shape: sel (10,10,20,20) with bounds (5,15,40,10) sets X to 5,
      // then Right 45 exceeds 25 so Width becomes 40, and Bottom 25 is inside, giving
      // (5,10,40,20).
      if (Selector != null)
      {
        Rect bounds = shape.Bounds;
        Rect sel = Selector.Rect;

        if (bounds.X < sel.X)
          sel.X = bounds.X;
        if (bounds.Y < sel.Y)
          sel.Y = bounds.Y;

        if (bounds.Right > sel.Right)
          sel.Width = bounds.Right - sel.X;

        if (bounds.Bottom > sel.Bottom)
          sel.Height = bounds.Bottom - sel.Y;
      }

      shape.Selected = true;

      UpdateSelectedItem();
      return index;
    }


    /// <summary>
    /// Appends like Add(shape) but does not set the entity's Selected flag.
    /// </summary>
    internal int EntityAdd(Entity shape)
    {
      int index = InnerList.Add(shape);
      _initialBounds.Add(new Rect(shape.Bounds.Location, shape.Bounds.Size));

      if (Selector != null)
      {
        Rect bounds = shape.Bounds;
        Rect sel = Selector.Rect;

        if (bounds.X < sel.X)
          sel.X = bounds.X;
        if (bounds.Y < sel.Y)
          sel.Y = bounds.Y;

        if (bounds.Right > sel.Right)
          sel.Width = bounds.Right - sel.X;

        if (bounds.Bottom > sel.Bottom)
          sel.Height = bounds.Bottom - sel.Y;
      }

      UpdateSelectedItem();
      return index;
    }


    /// <summary>
    /// Entities are appended in order and not checked against the selector; _primary is reset to 0,
    /// the first entry of the whole list, which is only the first of shapes when the list was
    /// empty.
    /// </summary>
    public void AddRange(List<Entity> shapes)
    {
      foreach (var e in shapes)
      {
        InnerList.Add(e);
        _initialBounds.Add(new Rect(e.Bounds.Location, e.Bounds.Size));
      }

      for (int i = 0; i < shapes.Count; i++)
        shapes[i].Selected = true;

      UpdateSelectedItem();

      _primary = 0;
    }

    public int IndexOf(Entity shape)
    {
      return List.IndexOf(shape);
    }

    public void Insert(int index, Entity shape)
    {
      Insert(index, shape, false);
    }

    /// <summary>
    /// Inserts at the same index in both lists; with primary true that index becomes the primary.
    /// </summary>
    public void Insert(int index, Entity shape, bool primary)
    {
      List.Insert(index, shape);
      _initialBounds.Insert(index, new Rect(shape.Bounds.Location, shape.Bounds.Size));
      if (primary)
        _primary = index;

      if (Selector != null)
      {
        Rect bounds = shape.Bounds;
        Rect sel = Selector.Rect;

        if (bounds.X < sel.X)
          sel.X = bounds.X;
        if (bounds.Y < sel.Y)
          sel.Y = bounds.Y;

        if (bounds.Right > sel.Right)
          sel.Width = bounds.Right - sel.X;

        if (bounds.Bottom > sel.Bottom)
          sel.Height = bounds.Bottom - sel.Y;
      }

      shape.Selected = true;
      UpdateSelectedItem();
    }

    public void Remove(Entity shape)
    {
      // The flag is cleared even when the shape is not in the list; only a found shape is removed
      // from both lists.
      shape.Selected = false;
      int i = List.IndexOf(shape);
      if (i >= 0)
      {
        _initialBounds.RemoveAt(i);
        this[i].Selected = false;
        List.RemoveAt(i);
      }
      UpdateSelectedItem();
    }

    public bool Contains(Entity shape)
    {
      return List.Contains(shape);
    }

    /// <summary>
    /// Hides the base Clear so every entry is deselected before the lists empty, and drops the
    /// Selector.
    /// </summary>
    public new void Clear()
    {
      for (int i = 0; i < Count; i++)
        this[i].Selected = false;

      List.Clear();
      _initialBounds.Clear();

      UpdateSelectedItem();
      Selector = null;
    }

    /// <summary>
    /// Empties everything like Clear but leaves the given entity's Selected flag as it was.
    /// </summary>
    public void Clear(Entity entity)
    {
      for (int i = 0; i < Count; i++)
        if (this[i] != entity)
          this[i].Selected = false;

      List.Clear();
      _initialBounds.Clear();

      UpdateSelectedItem();
      Selector = null;
    }

    /// <summary>
    /// Copies only the entity list, not the bounds snapshots; the entities themselves are shared,
    /// as ArrayList.Clone is shallow.
    /// </summary>
    public object Clone()
    {
      return InnerList.Clone();
    }

    /// <summary>
    /// Returns null, not an empty array, when nothing is selected; GetInitialBounds does the same.
    /// </summary>
    public Entity[] ToArray()
    {
      if (InnerList.Count == 0) return null;
      return (Entity[])InnerList.ToArray(typeof(Entity));
    }

    public Rect[] GetInitialBounds()
    {
      if (_initialBounds.Count == 0) return null;
      return _initialBounds.ToArray();
    }

    public Rect GetInitialBounds(int index)
    {
      return _initialBounds[index];
    }

    /// <summary>
    /// The second argument is false only for the primary entry.
    /// </summary>
    public void DrawSelected(DrawingContext dc)
    {
      for (int i = 0; i < Count; i++)
        this[i].DrawSelected(dc, i != _primary);
    }
  }
}
