using System;
using System.Collections.Concurrent;
using System.Threading;

namespace RimWorldRemoteStoryteller.Helpers;

/// <summary>
/// One background thread that runs queued work in order.
/// </summary>
static class BackgroundWorker
{
    private static BlockingCollection<Action> _queue = new();
    private static Thread? _thread;

    public static void Start()
    {
        if (_thread != null)
            return;

        _queue = new BlockingCollection<Action>();
        _thread = new Thread(Run) { Name = "RemoteStorytellerWorker" };
        _thread.Start();
    }

    public static void Stop()
    {
        if (_thread == null)
            return;

        // Work queued before Stop still runs; the thread ends once the queue is empty.
        _queue.CompleteAdding();
        _thread.Join();
        _thread = null;
    }

    public static void Enqueue(Action work)
    {
        _queue.Add(work);
    }

    private static void Run()
    {
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                ModLogger.ReportException(e);
            }
        }
    }
}
