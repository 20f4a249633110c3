// Stand-in for PowerShell's PSDataCollection<T> and DataAddedEventArgs (System.Management.Automation):
// a thread-safe list that raises DataAdded for every item the pwsh process sends.
using System.Collections;
using System.Collections.Generic;

namespace System.Management.Automation
{
    public class DataAddedEventArgs : EventArgs
    {
        internal DataAddedEventArgs(Guid instanceId, int index)
        {
            PowerShellInstanceId = instanceId;
            Index = index;
        }

        public int Index { get; private set; }
        public Guid PowerShellInstanceId { get; private set; }
    }

    public class PSDataCollection<T> : IList<T>, IDisposable
    {
        private readonly List<T> items = new List<T>();
        private readonly object sync = new object();

        public event EventHandler<DataAddedEventArgs> DataAdded;
        public event EventHandler Completed;

        public bool IsOpen { get; private set; } = true;

        internal Guid SourceId { get; set; }

        public T this[int index]
        {
            get { lock (sync) return items[index]; }
            set { lock (sync) items[index] = value; }
        }

        public int Count { get { lock (sync) return items.Count; } }
        public bool IsReadOnly { get { return false; } }

        /// <summary>
        /// Add ignores IsOpen, so items are still taken and DataAdded is still raised after
        /// Complete, where PowerShell's PSDataCollection throws on a write to a closed collection.
        /// </summary>
        public void Add(T item)
        {
            int index;
            lock (sync)
            {
                items.Add(item);
                index = items.Count - 1;
            }
            DataAdded?.Invoke(this, new DataAddedEventArgs(SourceId, index));
        }

        public void Complete()
        {
            IsOpen = false;
            Completed?.Invoke(this, EventArgs.Empty);
        }

        public Collections.ObjectModel.Collection<T> ReadAll()
        {
            lock (sync)
            {
                var all = new Collections.ObjectModel.Collection<T>(new List<T>(items));
                items.Clear();
                return all;
            }
        }

        public void Clear() { lock (sync) items.Clear(); }
        public bool Contains(T item) { lock (sync) return items.Contains(item); }
        public void CopyTo(T[] array, int arrayIndex) { lock (sync) items.CopyTo(array, arrayIndex); }
        public int IndexOf(T item) { lock (sync) return items.IndexOf(item); }
        public void Insert(int index, T item) { lock (sync) items.Insert(index, item); }
        public bool Remove(T item) { lock (sync) return items.Remove(item); }
        public void RemoveAt(int index) { lock (sync) items.RemoveAt(index); }
        public IEnumerator<T> GetEnumerator() { lock (sync) return new List<T>(items).GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
        public void Dispose() { }
    }
}
