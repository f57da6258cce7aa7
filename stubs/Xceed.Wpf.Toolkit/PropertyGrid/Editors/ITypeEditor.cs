// Stand-in for Extended.Wpf.Toolkit's PropertyGrid ITypeEditor (the package is not served here).
using System.Windows;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Editors
{
    public interface ITypeEditor
    {
        /// <summary>
        /// Returns the element that edits the given property.
        /// </summary>
        FrameworkElement ResolveEditor(PropertyItem propertyItem);
    }
}
