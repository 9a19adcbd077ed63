using System.Collections.Concurrent;

namespace TracerWPF.Services.Fanuc;

/// <summary>
/// Thread dedicato per le chiamate P/Invoke FOCAS.
/// La libreria Fwlib32 richiede che tutte le chiamate avvengano
/// dallo stesso thread — non da qualsiasi thread del thread pool.
/// </summary>
internal class FocasWorker : IDisposable
{
    private readonly Thread _thread;
    private readonly BlockingCollection<Action> _queue = new();

    public FocasWorker()
    {
        _thread = new Thread(RunLoop) { IsBackground = true, Name = "FocasWorker" };
        _thread.Start();
    }

    private void RunLoop()
    {
        // Actions run one at a time in order on this thread. The loop ends after CompleteAdding
        // once the queue drains.
        foreach (var action in _queue.GetConsumingEnumerable())
            action();
    }

    public Task<T> RunAsync<T>(Func<T> func)
    {
        // Continuations run off the worker thread, so a caller that awaits and then disposes does
        // not join the worker from its own thread.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // This throws if the worker has been disposed.
        _queue.Add(() =>
        {
            try { tcs.SetResult(func()); }
            catch (Exception ex) { tcs.SetException(ex); }
        });
        return tcs.Task;
    }

    public Task RunAsync(Action action) => RunAsync<object?>(() => { action(); return null; });

    public void Dispose()
    {
        // The wait is capped at 2 s, so a hung native call does not block Dispose. A worker still
        // busy after that keeps the queue, drains it and ends on its own.
        _queue.CompleteAdding();
        if (_thread.Join(2000)) _queue.Dispose();
    }
}
