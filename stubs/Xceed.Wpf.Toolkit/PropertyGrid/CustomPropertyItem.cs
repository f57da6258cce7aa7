// Stand-in for Extended.Wpf.Toolkit's PropertyGrid CustomPropertyItem (the package is not served
// here). A property item that holds its value itself instead of reading it from Instance.
namespace Xceed.Wpf.Toolkit.PropertyGrid
{
    public class CustomPropertyItem : PropertyItem
    {
        public object Value { get; set; }
    }
}
