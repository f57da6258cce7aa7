// Stand-in for Extended.Wpf.Toolkit's PropertyGrid PropertyItem (the package is not served here).
// The property a type editor is asked to edit: the object that owns it and the property's name.
namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public class PropertyItem
    {
        /// <summary>
        /// The object whose property is edited.
        /// </summary>
        public object Instance { get; set; }

        public string PropertyName { get; set; }

        public bool IsReadOnly { get; set; }
    }
}
