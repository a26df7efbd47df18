using System.ComponentModel;
using System.Reflection;

namespace MelmeTec.Utils
{
    internal static class AttributeHelper
    {
        /// <summary>
        /// The [DisplayName] text of the type, or null when it has none.
        /// </summary>
        internal static string GetDisplayNameString(System.Type type)
        {
            return type.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
        }
    }
}
