using System.Collections.Generic;

namespace MelmeTec.Types
{
    /// <summary>
    /// Defines a bidirectional linked list of distinct items.
    /// </summary>
    internal class CircularList<T>
    {
        private readonly LinkedList<T> items = new LinkedList<T>();
        /// <summary>
        /// Null until NextOrFirst is first called; CurrentItem throws until then.
        /// </summary>
        private LinkedListNode<T> currentItem;

        internal int Count
        {
            get { return items.Count; }
        }

        internal bool Contains(T item)
        {
            return items.Contains(item);
        }

        internal T CurrentItem
        {
            get
            {
                return currentItem.Value;
            }
        }

        internal void Add(T item)
        {
            if (!items.Contains(item))
                items.AddLast(new LinkedListNode<T>(item));
        }

        internal void Remove(T item)
        {
            if (items.Contains(item))
            {
                // When the current item is removed, the cursor moves to its successor first; if it
                // was the only item, the cursor is left on the detached node and NextOrFirst starts
                // again from the first item.
                if (currentItem != null && currentItem.Value.Equals(item))
                    NextOrFirst();

                items.Remove(item);
            }
        }

        internal void NextOrFirst()
        {
            if (currentItem == null || currentItem.List == null)
                currentItem = items.First;
            else if(currentItem.Next == null)
                currentItem = currentItem.List.First;
            else
                currentItem = currentItem.Next;
        }
    }
}
