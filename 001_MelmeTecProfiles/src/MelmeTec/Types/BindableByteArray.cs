using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace MelmeTec.Types
{
    /// <summary>
    /// Works like an ObservableList in that it has PropertyChanged and CollectionChanged events. Except a counter is also kept, which updates naturally every time an item is changed.
    /// </summary>
    public class BindableByteArray : ObservableCollection<byte>
    {
        /// <summary>
        /// Only the list-taking constructor subscribes to CollectionChanged, so with the
        /// parameterless one the count is not incremented automatically.
        /// </summary>
        private int updateCount;

        public int UpdateCount
        {
            get
            {
                return updateCount;
            }
            set
            {
                updateCount = value;
                OnPropertyChanged(new PropertyChangedEventArgs("UpdateCount"));
            }
        }

        public BindableByteArray()
        {
        }

        public BindableByteArray(List<byte> init) : base(init)
        {
            // Each collection change, including replacing one byte by index, raises the count and
            // a PropertyChanged for it.
            CollectionChanged += (x, y) => UpdateCount++;
        }
    }
}
