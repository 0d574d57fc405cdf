using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;

namespace MeltaRo
{
    public class ObservableRangeCollection<T> : ObservableCollection<T>
    {
        protected List<T> Items => (List<T>)base.Items;

        public void InsertRange(int index, List<T> items)
        {
            CheckReentrancy();
            Items.InsertRange(index, items);
            OnCountAndIndexerChanged();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, items, index));
        }

        public void RemoveRange(int index, List<T> items)
        {
            CheckReentrancy();
            Items.RemoveRange(index, items.Count);
            OnCountAndIndexerChanged();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, items, index));
        }

        public virtual void AddRange(IEnumerable<T> items)
        {
            var itemsList = items.ToList();
            if (itemsList.Count == 0) return;

            CheckReentrancy();
            int index = Count;
            Items.InsertRange(index, itemsList);
            OnCountAndIndexerChanged();
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, itemsList, index));
        }

        private void OnCountAndIndexerChanged()
        {
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        }
    }
}
