// Stand-in for the WPF toolkit's property grid attribute: marks a property whose value
// the grid shows as an expandable object. It holds no behaviour of its own.
using System;

namespace Xceed.Wpf.Toolkit.PropertyGrid.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class ExpandableObjectAttribute : Attribute
    {
    }
}
