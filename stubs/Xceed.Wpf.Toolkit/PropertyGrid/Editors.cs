// Stand-in for the Extended WPF Toolkit's ITypeEditor, written for this project.
using System.Windows;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
    /// <summary>Builds the editor of a row; used for properties marked [Editor(typeof(T), typeof(T))].</summary>
    public interface ITypeEditor
    {
        FrameworkElement ResolveEditor(PropertyItem propertyItem);
    }
}
