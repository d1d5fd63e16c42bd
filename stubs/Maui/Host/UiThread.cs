// Host side of the MAUI stand-in (not a MAUI type): the UI thread. One dedicated thread, started on first use, runs a
// work queue under its own SynchronizationContext, so that awaits in UI code continue on it (as on a device's main
// thread). MainThread, bindings updated from other threads, navigation and the host's actions run there. Exceptions
// that escape a queued item (e.g. from an async void handler) are recorded and written to stderr.
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

namespace Microsoft.Maui.StandIn;

public static class UiThread
{
    static readonly BlockingCollection<Action> s_queue = new();
    static readonly List<Exception> s_errors = new();
    static readonly object s_gate = new();
    static Thread? s_thread;
    static int s_pending;

    public static bool IsStarted => s_thread is not null;

    public static bool IsCurrent => s_thread is not null && Thread.CurrentThread == s_thread;

    // Exceptions that escaped UI work, oldest first.
    public static IReadOnlyList<Exception> Errors
    {
        get
        {
            lock (s_errors)
                return s_errors.ToList();
        }
    }

    public static event Action<Exception>? Error;

    // Queues work to the UI thread (starting it if needed).
    public static void Post(Action action) => Post(action, counted: true);

    // Uncounted work (animation frames) does not keep WaitIdle waiting.
    internal static void Post(Action action, bool counted)
    {
        EnsureStarted();
        if (counted)
            Interlocked.Increment(ref s_pending);
        s_queue.Add(counted ? action : () =>
        {
            Interlocked.Increment(ref s_pending);
            action();
        });
    }

    internal static void ClearErrors()
    {
        lock (s_errors)
            s_errors.Clear();
    }

    // Runs work on the UI thread and waits for it (at once when called from the UI thread); exceptions reach the caller.
    public static void Invoke(Action action) => Invoke<object?>(() =>
    {
        action();
        return null;
    });

    public static T Invoke<T>(Func<T> func)
    {
        if (IsCurrent)
            return func();
        EnsureStarted();
        T result = default!;
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Post(() =>
        {
            try
            {
                result = func();
            }
            catch (Exception ex)
            {
                error = ExceptionDispatchInfo.Capture(ex);
            }
            finally
            {
                done.Set();
            }
        });
        done.Wait();
        error?.Throw();
        return result;
    }

    // Waits until the queue is empty and stays so for `settle` (default 50 ms), or the timeout passes. Running animations
    // do not count; timers of the app (Task.Delay) do only once they have fired.
    public static bool WaitIdle(TimeSpan? timeout = null, TimeSpan? settle = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        var quiet = settle ?? TimeSpan.FromMilliseconds(50);
        while (DateTime.UtcNow < deadline)
        {
            if (Volatile.Read(ref s_pending) == 0)
            {
                Thread.Sleep(quiet);
                if (Volatile.Read(ref s_pending) == 0)
                    return true;
            }
            else
            {
                Thread.Sleep(5);
            }
        }
        return false;
    }

    // Waits until the condition (evaluated on the UI thread) holds, or the timeout passes.
    public static bool WaitUntil(Func<bool> condition, TimeSpan? timeout = null)
    {
        var deadline = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (DateTime.UtcNow < deadline)
        {
            if (Invoke(condition))
                return true;
            Thread.Sleep(20);
        }
        return false;
    }

    // For the stand-in's own operations: at once on the UI thread or when there is none yet, else queued.
    internal static Task Run(Action action) => Run<object?>(() =>
    {
        action();
        return null;
    });

    internal static Task<T> Run<T>(Func<T> func)
    {
        if (IsCurrent || !IsStarted)
        {
            try
            {
                return Task.FromResult(func());
            }
            catch (Exception ex)
            {
                return Task.FromException<T>(ex);
            }
        }
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                tcs.SetResult(func());
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });
        return tcs.Task;
    }

    static void EnsureStarted()
    {
        if (s_thread is not null)
            return;
        lock (s_gate)
        {
            if (s_thread is not null)
                return;
            var thread = new Thread(Loop) { IsBackground = true, Name = "UI thread (MAUI stand-in)" };
            thread.Start();
            s_thread = thread;
        }
    }

    static void Loop()
    {
        SynchronizationContext.SetSynchronizationContext(new UiSynchronizationContext());
        while (s_thread is null)
            Thread.Yield();
        foreach (var action in s_queue.GetConsumingEnumerable())
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                lock (s_errors)
                    s_errors.Add(ex);
                Console.Error.WriteLine($"[UI thread] unhandled exception: {ex}");
                Error?.Invoke(ex);
            }
            finally
            {
                Interlocked.Decrement(ref s_pending);
            }
        }
    }

    sealed class UiSynchronizationContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => UiThread.Post(() => d(state));
        public override void Send(SendOrPostCallback d, object? state) => Invoke(() => d(state));
        public override SynchronizationContext CreateCopy() => this;
    }
}
