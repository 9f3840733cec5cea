using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace SoftwareCommon.UI.Core;

/// <summary>
/// Provides a way of ensuring the UI is only told to update once when adding a list
/// </summary>
/// <typeparam name="T"></typeparam>
public class FastObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Adds the given items to this collection and notifies listeners that they have been added - however only gives the UI a single update instead of one per iteam
    /// </summary>
    /// <param name="items"></param>
    public void AddRange(IList items)
    {
        // Items are written to the inner list, so no CollectionChanged event fires per item.
        // Listeners see nothing until the single Reset below. Each element is cast to T, so an
        // item of another type throws partway through, after earlier items were already added.
        foreach (T item in items)
        {
            Items.Add(item);
        }

        // Reset makes bound views reread the whole list, because no per-item change was raised.
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>
    /// Removes all elements from the specified index onwards, and notifies listeners once
    /// </summary>
    /// <param name="index"></param>
    public void RemoveFrom(int index)
    {
        // An index equal to Count would remove nothing, so it is rejected along with negative
        // values. To remove everything, pass 0 on a non-empty list.
        if (index < 0 || index >= Items.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        // Start by removing the last item in the list so the observablecollection doesn't have an absolute fit about this
        for (int i = Items.Count - 1; i >= index; i--)
        {
            Items.RemoveAt(i);
        }

        // Notify the listeners
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }
}
