// Stand-in for the Extended WPF Toolkit's property grid attributes (ItemsSourceAttribute,
// IItemsSource, ItemCollection), written for this project.
using System;
using System.Collections.Generic;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    /// <summary>Names an IItemsSource type whose values the grid offers in a drop-down.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ItemsSourceAttribute : Attribute
    {
        public ItemsSourceAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
    }

    public interface IItemsSource
    {
        ItemCollection GetValues();
    }

    /// <summary>One choice: the value written to the property and the text shown for it.</summary>
    public class Item
    {
        public object Value { get; set; }
        public string DisplayName { get; set; }
    }

    public class ItemCollection : List<Item>
    {
        public void Add(object value)
        {
            Add(new Item { Value = value, DisplayName = value == null ? string.Empty : value.ToString() });
        }
    }
}
