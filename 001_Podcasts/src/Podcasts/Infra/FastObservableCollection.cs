/*
 * Observable collection that can replace its whole content at once. ReplaceBy fills the inner
 * Items list directly, so it raises no event for each item, and then sends the Count, indexer and
 * Reset notifications itself.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace Podcasts.Enumerables
{
    /// <summary>
    /// An observable collection whose items can be replaced all at once, with a single Reset notification
    /// </summary>
    public class FastObservableCollection<T> : ObservableCollection<T>
    {
        public FastObservableCollection()
        {
        }

        public FastObservableCollection(IEnumerable<T> items) : base(items)
        {
        }

        public void ReplaceBy(IEnumerable<T> items)
        {
            // The source is copied to a list first, so a sequence that reads this same collection
            // is fully read before the list is cleared.
            var newItems = items.ToList();
            Items.Clear();
            foreach (var item in newItems)
            {
                Items.Add(item);
            }

            OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
            // "Item[]" is the property name that bindings use for the indexer; both property
            // notifications are sent before the Reset.
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
