using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Xlights
{
    static class UIHelper
    {
        /// <summary>
        /// The data item whose container lies under the point (in the source's coordinates), or
        /// null when the point is over no item.
        /// </summary>
        public static object GetObjectDataFromPoint(ItemsControl source, Point point)
        {
            DependencyObject element = source.InputHitTest(point) as DependencyObject;
            while (element != null && element != source)
            {
                object data = source.ItemContainerGenerator.ItemFromContainer(element);
                if (data != DependencyProperty.UnsetValue)
                    return data;
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            }
            return null;
        }
    }
}
