using System;

namespace MelmeTec.Types
{
    /// <summary>
    /// Marks a computed property as changing whenever any of the named source properties changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DependsOnAttribute : Attribute
    {
        public string[] SourceProperties { get; }

        public DependsOnAttribute(params string[] sourceProperties)
        {
            SourceProperties = sourceProperties;
        }
    }
}
