/*
 * Lets an ObservableCollection take many items while muting the per-item change events. It then
 * raises one Reset event, so bound views refresh once.
 */
using System.Collections.Specialized;
using System.Collections.ObjectModel;

namespace Welbetor.Utils;

public class RangeObservableCollection<T> : ObservableCollection<T>
{
    private bool suppressNotification = false;

    public RangeObservableCollection()
        : base()
    {
    }

    public void AddRange(IEnumerable<T> list)
    {
        if (list == null)
        {
            throw new ArgumentNullException(nameof(list));
        }

        this.suppressNotification = true;

        foreach (T item in list)
        {
            this.Add(item);
        }

        this.suppressNotification = false;

        // Reset tells listeners to re-read the whole collection, because no per-item Add events
        // were raised for the batch. An empty list still raises it.
        this.OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
    {
        if (!this.suppressNotification)
        {
            base.OnCollectionChanged(e);
        }
    }
}
