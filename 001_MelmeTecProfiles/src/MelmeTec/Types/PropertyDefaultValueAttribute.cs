using System;

namespace MelmeTec.Types
{
    /// <summary>
    /// Names the default value of a property of the page a Send method transmits.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class PropertyDefaultValueAttribute : Attribute
    {
        public Type PageType { get; }
        public string PropertyName { get; }
        public object Value { get; }

        public PropertyDefaultValueAttribute(Type pageType, string propertyName, object value)
        {
            PageType = pageType;
            PropertyName = propertyName;
            Value = value;
        }
    }
}
