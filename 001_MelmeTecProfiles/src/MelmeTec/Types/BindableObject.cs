using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelmeTec.Types
{
    /// <summary>
    /// Base of every object whose properties are bound to a view: raises PropertyChanged on each write.
    /// </summary>
    public abstract class BindableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Stores the value and raises PropertyChanged, also when the value is unchanged.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises PropertyChanged for each property marked <see cref="DependsOnAttribute"/> whenever one of its source properties changes.
        /// </summary>
        protected static void RegisterDependencies(BindableObject obj)
        {
            var dependents = new Dictionary<string, List<string>>();
            foreach (var property in obj.GetType().GetProperties())
            {
                var dependsOn = property.GetCustomAttribute<DependsOnAttribute>();
                if (dependsOn == null)
                    continue;
                foreach (var source in dependsOn.SourceProperties)
                {
                    if (!dependents.ContainsKey(source))
                        dependents[source] = new List<string>();
                    dependents[source].Add(property.Name);
                }
            }

            obj.PropertyChanged += (sender, args) =>
            {
                if (args.PropertyName != null && dependents.ContainsKey(args.PropertyName))
                    foreach (var dependent in dependents[args.PropertyName])
                        obj.OnPropertyChanged(dependent);
            };
        }
    }
}
