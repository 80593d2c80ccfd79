using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace ShadowBoardDesigner.Services;

/// <summary>
/// Global UI guard that tracks running operations and publishes the busy state and caption.
/// </summary>
public sealed class OperationActivity : INotifyPropertyChanged
{
    public static OperationActivity Current { get; } = new();

    private readonly object _gate = new();
    /// <summary>
    /// Keys are handed out in increasing order, so Last() is the most recently begun operation
    /// still running, and its caption wins.
    /// </summary>
    private readonly SortedDictionary<long, string> _operations = new();
    private long _nextId;
    public bool IsBusy { get; private set; }
    public string Caption { get; private set; } = "Bereit";
    public event PropertyChangedEventHandler? PropertyChanged;

    internal IDisposable Begin(string caption)
    {
        long id;
        lock (_gate)
        {
            id = ++_nextId;
            _operations.Add(id, caption);
        }
        // Publish runs outside the lock so that PropertyChanged handlers never execute while _gate
        // is held.
        Publish();
        return new Scope(this, id);
    }

    private void End(long id)
    {
        lock (_gate)
        {
            _operations.Remove(id);
        }
        Publish();
    }

    private void Publish()
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Once the dispatcher is shutting down, publishing stops, and any pending busy state is
        // left as it stands.
        if (dispatcher?.HasShutdownStarted == true)
        {
            return;
        }

        // Calls from other threads are re-queued on the UI thread; the state is read when the
        // queued call runs, so it always reflects the latest set of operations.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(Publish));
            return;
        }

        bool busy;
        string caption;
        lock (_gate)
        {
            busy = _operations.Count > 0;
            caption = busy ? _operations.Last().Value : "Bereit";
        }

        if (IsBusy != busy)
        {
            IsBusy = busy;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy)));
        }

        if (Caption != caption)
        {
            Caption = caption;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Caption)));
        }
    }

    private sealed class Scope(OperationActivity owner, long id) : IDisposable
    {
        private OperationActivity? _owner = owner;

        public void Dispose()
        {
            // The exchange makes Dispose idempotent, even across threads: End runs at most once
            // per scope.
            Interlocked.Exchange(ref _owner, null)?.End(id);
        }
    }
}
