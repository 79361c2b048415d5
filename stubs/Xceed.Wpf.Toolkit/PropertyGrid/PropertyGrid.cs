// Stand-in for the Extended WPF Toolkit's PropertyGrid, written for this project.
// Shows one row per browsable property of SelectedObject, grouped by category, and edits it.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Xceed.Wpf.Toolkit.PropertyGrid.Attributes;
using Xceed.Wpf.Toolkit.PropertyGrid.Editors;

namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    /// <summary>
    /// Editors: an [Editor] type implementing ITypeEditor; a read-only TextBlock; a ComboBox for
    /// [ItemsSource] properties and enums; a CheckBox for bool; a TimePicker for DateTime; else a
    /// TextBox using the property's TypeConverter (Enter or leaving commits, bad text reverts).
    /// </summary>
    public class PropertyGrid : UserControl
    {
        public static readonly DependencyProperty SelectedObjectProperty = DependencyProperty.Register(
            "SelectedObject", typeof(object), typeof(PropertyGrid),
            new FrameworkPropertyMetadata(null, (d, e) => ((PropertyGrid)d).Rebuild()));

        public static readonly RoutedEvent SelectedPropertyItemChangedEvent = EventManager.RegisterRoutedEvent(
            "SelectedPropertyItemChanged", RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<PropertyItem>), typeof(PropertyGrid));

        public static readonly RoutedEvent PropertyValueChangedEvent = EventManager.RegisterRoutedEvent(
            "PropertyValueChanged", RoutingStrategy.Bubble, typeof(PropertyValueChangedEventHandler), typeof(PropertyGrid));

        private readonly Grid _rows = new Grid();

        public PropertyGrid()
        {
            _rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
            _rows.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            // The grid is just a scroll viewer over the rows, with none of the header that the
            // toolkit's PropertyGrid shows by default (the name of the selected object, a search
            // box and the sort buttons).
            Content = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _rows
            };
        }

        public object SelectedObject
        {
            get { return GetValue(SelectedObjectProperty); }
            set { SetValue(SelectedObjectProperty, value); }
        }

        /// <summary>The row the user last focused or clicked; null after SelectedObject changes.</summary>
        public PropertyItem SelectedPropertyItem { get; private set; }

        public event RoutedPropertyChangedEventHandler<PropertyItem> SelectedPropertyItemChanged
        {
            add { AddHandler(SelectedPropertyItemChangedEvent, value); }
            remove { RemoveHandler(SelectedPropertyItemChangedEvent, value); }
        }

        public event PropertyValueChangedEventHandler PropertyValueChanged
        {
            add { AddHandler(PropertyValueChangedEvent, value); }
            remove { RemoveHandler(PropertyValueChangedEvent, value); }
        }

        internal void RaisePropertyValueChanged(PropertyItem item, object oldValue, object newValue)
        {
            RaiseEvent(new PropertyValueChangedEventArgs(PropertyValueChangedEvent, item, oldValue, newValue));
        }

        private void Select(PropertyItem item)
        {
            PropertyItem old = SelectedPropertyItem;
            if (old == item)
                return;
            SelectedPropertyItem = item;
            RaiseEvent(new RoutedPropertyChangedEventArgs<PropertyItem>(old, item, SelectedPropertyItemChangedEvent));
        }

        private void Rebuild()
        {
            _rows.Children.Clear();
            _rows.RowDefinitions.Clear();
            SelectedPropertyItem = null;
            object obj = SelectedObject;
            if (obj == null)
                return;

            var items = TypeDescriptor.GetProperties(obj).Cast<PropertyDescriptor>()
                .Where(p => p.IsBrowsable)
                .Select(p => new PropertyItem(this, obj, p))
                .OrderBy(i => i.Category).ThenBy(i => i.DisplayName).ToList();
            string category = null;
            foreach (PropertyItem item in items)
            {
                if (item.Category != category)
                {
                    category = item.Category;
                    // A category heading is a plain bold row that cannot be folded, whereas the
                    // toolkit shows each category as a group that can be collapsed.
                    AddRow(new TextBlock { Text = category, FontWeight = FontWeights.Bold, Margin = new Thickness(2, 6, 2, 2) }, null);
                }
                var label = new TextBlock
                {
                    Text = item.DisplayName,
                    ToolTip = string.IsNullOrEmpty(item.Description) ? null : item.Description,
                    Margin = new Thickness(10, 2, 4, 2),
                    VerticalAlignment = VerticalAlignment.Center,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                FrameworkElement editor = CreateEditor(item);
                editor.Margin = new Thickness(2);
                foreach (UIElement element in new UIElement[] { label, editor })
                {
                    PropertyItem rowItem = item;
                    element.PreviewMouseDown += (s, e) => Select(rowItem);
                    element.GotKeyboardFocus += (s, e) => Select(rowItem);
                }
                AddRow(label, editor);
            }
        }

        private void AddRow(UIElement left, UIElement right)
        {
            int row = _rows.RowDefinitions.Count;
            _rows.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(left, row);
            _rows.Children.Add(left);
            if (right == null)
            {
                Grid.SetColumnSpan(left, 2);
                return;
            }
            Grid.SetRow(right, row);
            Grid.SetColumn(right, 1);
            _rows.Children.Add(right);
        }

        private static FrameworkElement CreateEditor(PropertyItem item)
        {
            PropertyDescriptor descriptor = item.PropertyDescriptor;
            Type editorType = FindEditorType(descriptor);
            if (editorType != null)
                return ((ITypeEditor)Activator.CreateInstance(editorType)).ResolveEditor(item);

            TypeConverter converter = descriptor.Converter;
            if (descriptor.IsReadOnly)
                return new TextBlock { Text = converter.ConvertToString(item.Value), VerticalAlignment = VerticalAlignment.Center };

            var source = descriptor.Attributes[typeof(ItemsSourceAttribute)] as ItemsSourceAttribute;
            if (source != null && typeof(IItemsSource).IsAssignableFrom(source.Type))
            {
                var choices = ((IItemsSource)Activator.CreateInstance(source.Type)).GetValues();
                return CreateComboBox(item, choices.Cast<object>(), c => ((Item)c).Value, "DisplayName");
            }

            Type type = Nullable.GetUnderlyingType(item.PropertyType) ?? item.PropertyType;
            if (type.IsEnum)
                return CreateComboBox(item, Enum.GetValues(type).Cast<object>(), c => c, null);

            if (type == typeof(bool))
            {
                var check = new CheckBox { IsChecked = item.Value as bool?, VerticalAlignment = VerticalAlignment.Center };
                RoutedEventHandler write = (s, e) => item.Value = check.IsChecked == true;
                check.Checked += write;
                check.Unchecked += write;
                return check;
            }

            if (type == typeof(DateTime))
            {
                // The toolkit edits DateTime properties with a DateTimeUpDown, not a TimePicker.
                var picker = new TimePicker();
                picker.SetBinding(TimePicker.ValueProperty, new Binding("Value") { Source = item, Mode = BindingMode.TwoWay });
                return picker;
            }

            // Numbers, colours and all other types fall through to a plain TextBox, unlike the
            // toolkit, which gives numeric types up-down controls and Color a ColorPicker.
            var text = new TextBox { Text = converter.ConvertToString(item.Value) };
            Action commit = () =>
            {
                if (text.Text == converter.ConvertToString(item.Value))
                    return;
                try
                {
                    item.Value = converter.ConvertFromString(text.Text);
                }
                catch (Exception ex)
                {
                    // Text that does not convert (or a value the property refuses) reverts below.
                    System.Diagnostics.Trace.WriteLine(descriptor.Name + ": " + ex.Message);
                }
                text.Text = converter.ConvertToString(item.Value);
            };
            text.LostFocus += (s, e) => commit();
            text.PreviewKeyDown += (s, e) => { if (e.Key == Key.Enter) commit(); };
            return text;
        }

        /// <summary>A ComboBox over choices; picking one writes valueOf(choice), converted to the property type.</summary>
        private static ComboBox CreateComboBox(PropertyItem item, IEnumerable<object> choices, Func<object, object> valueOf, string displayPath)
        {
            List<object> list = choices.ToList();
            object current = item.Value;
            var box = new ComboBox { ItemsSource = list, DisplayMemberPath = displayPath };
            box.SelectedItem = list.FirstOrDefault(c =>
            {
                object converted;
                return PropertyItem.TryConvert(valueOf(c), item.PropertyType, out converted) && Equals(converted, current);
            });
            box.SelectionChanged += (s, e) =>
            {
                if (box.SelectedItem != null)
                    item.Value = valueOf(box.SelectedItem);
            };
            return box;
        }

        /// <summary>The type named by an [Editor] attribute if it implements ITypeEditor, else null.</summary>
        private static Type FindEditorType(PropertyDescriptor descriptor)
        {
            foreach (EditorAttribute attribute in descriptor.Attributes.OfType<EditorAttribute>())
            {
                string name = attribute.EditorTypeName;
                string typeName = name.Split(',')[0].Trim();
                Type type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(typeName, false))
                    .FirstOrDefault(t => t != null) ?? Type.GetType(name, false);
                if (type != null && typeof(ITypeEditor).IsAssignableFrom(type))
                    return type;
            }
            return null;
        }
    }
}
