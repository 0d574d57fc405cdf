using System;
using System.Collections.Generic;
using System.Linq;

namespace MeltaRo
{
    public class SortedObservableCollection<T> : ObservableRangeCollection<T> where T : IComparable<T>
    {
        const string _ErrorMessage = "Inserting and moving an item using an explicit index are not support by sorted observable collection";

        public void RearrangeItem(T item)
        {
            if (item == null || Count < 2) return;

            int oldIndex = IndexOf(item);
            int newIndex = Compare(item, 0, Count - 1, oldIndex);

            // The order is correct when the position is the same as before
            if (oldIndex == newIndex || oldIndex == newIndex - 1) return;

            base.Move(oldIndex, newIndex > oldIndex ? newIndex - 1 : newIndex);
        }

        protected override void InsertItem(int index, T item) => base.InsertItem(Compare(item, 0, Count - 1), item);

        int Compare(T item, int lowIndex, int highIndex, int? ignoreIndex = null)
        {
            if (highIndex == -1) return 0;

            int near = (lowIndex + highIndex) / 2;
            int nearIndex = ignoreIndex == near ? near + 1 : near;
            int direction = item.CompareTo(this[nearIndex]);

            if (direction < 0)
            {
                near = near == ignoreIndex ? near + 1 : near;
                return near - lowIndex < 3 ? SearchIndexByIteration(lowIndex, near, item, ignoreIndex) : Compare(item, lowIndex, near, ignoreIndex);
            }
            else if (direction > 0)
            {
                return highIndex - near < 3 ? SearchIndexByIteration(near, highIndex, item, ignoreIndex) : Compare(item, near, highIndex, ignoreIndex);
            }

            return near;
        }

        int SearchIndexByIteration(int lowIndex, int highIndex, T item, int? ignoreIndex = null)
        {
            for (int i = lowIndex; i <= highIndex; i++)
            {
                if (ignoreIndex == i) continue;

                if (item.CompareTo(this[i]) < 0) return i;
            }

            return Count;
        }

        public override void AddRange(IEnumerable<T> collection)
        {
            switch (collection)
            {
                case ICollection<T> c:
                    if (c.Count == 0) return;
                    break;
                default:
                    if (!collection.Any()) return;
                    break;
            }

            CheckReentrancy();

            if (Count == 0)
            {
                var sortedOrder = collection.OrderBy(x => x).ToList();
                InsertRange(0, sortedOrder);
                return;
            }

            var groups = collection.GroupBy(x => Compare(x, 0, Count - 1))
                                   .OrderBy(x => x.Key);

            int itemsAdded = 0;

            foreach (var group in groups)
            {
                var sortedItems = group.OrderBy(x => x).ToList();
                InsertRange(group.Key + itemsAdded, sortedItems);
                itemsAdded += sortedItems.Count;
            }
        }

        public void RemoveRange(IEnumerable<T> collection)
        {
            if (Count == 0) return;

            switch (collection)
            {
                case ICollection<T> c:
                    if (c.Count == 0) return;
                    else if (c.Count == 1)
                    {
                        using (var enumerator = c.GetEnumerator())
                        {
                            enumerator.MoveNext();
                            Remove(enumerator.Current);
                        }

                        break;
                    }
                    else goto default;
                default:
                    if (!collection.Any()) return;

                    CheckReentrancy();

                    var items = new Dictionary<int, List<T>>();

                    foreach (var group in collection.GroupBy(x => IndexOf(x))
                                                    .Where(x => x.Key != -1)
                                                    .OrderBy(x => x.Key))
                    {
                        var lastRange = items.LastOrDefault();

                        if (lastRange.Value != null && lastRange.Key + lastRange.Value.Count == group.Key)
                            lastRange.Value.AddRange(group);
                        else items[group.Key] = group.ToList();
                    }

                    foreach (var range in items.Reverse()) RemoveRange(range.Key, range.Value);
                    break;
            }
        }

        [Obsolete(_ErrorMessage)] protected override void SetItem(int index, T item) => throw new NotSupportedException(_ErrorMessage);

        [Obsolete(_ErrorMessage)] public new void Insert(int index, T item) => throw new NotSupportedException(_ErrorMessage);

        [Obsolete(_ErrorMessage)] public new void Move(int oldIndex, int newIndex) => throw new NotSupportedException(_ErrorMessage);
    }
}
