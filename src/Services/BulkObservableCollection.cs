using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Bündelt das Hinzufügen vieler Elemente zu einer einzigen Collection-Änderung.
/// </summary>
internal sealed class BulkObservableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Copies the input first so a lazy sequence is read only once, before anything changes.
    /// </summary>
    internal void AddRange(IEnumerable<T> values)
    {
        T[] snapshot = [.. values];
        if (snapshot.Length == 0)
            return;
        // Throws if a collection-changed handler is still running, just as the standard add does.
        CheckReentrancy();
        foreach (T value in snapshot)
            Items.Add(value);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        // One Reset replaces one Add event per item; listeners must re-read the whole list.
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
