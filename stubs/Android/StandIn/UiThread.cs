// Stand-in device (no Android counterpart): the app's one UI thread, a SynchronizationContext with a work queue.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace StandIn
{
    internal sealed class UiThread : SynchronizationContext, IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
    {
        readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();
        readonly Thread thread;
        readonly Action<Exception> crash;
        int operations, http;
        bool running, stopped;
        long lastActivity;
        IDisposable subscription;

        public UiThread(Action<Exception> crash)
        {
            this.crash = crash;
            subscription = DiagnosticListener.AllListeners.Subscribe(this);
            thread = new Thread(Loop) { IsBackground = true, Name = "main" };
            thread.Start();
        }

        public bool IsCurrent => Thread.CurrentThread == thread;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (queue)
            {
                queue.Enqueue((d, state));
                Monitor.PulseAll(queue);
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsCurrent) { d(state); return; }
            Exception error = null;
            var done = new ManualResetEventSlim();
            Post(_ => { try { d(state); } catch (Exception e) { error = e; } finally { done.Set(); } }, null);
            if (!done.Wait(60000)) throw new StandIn.CommandException("the app is not responding: its UI thread has been busy for 60 s");
            if (error != null) throw new InvalidOperationException(error.Message, error);
        }

        public void Stop() => Post(_ => stopped = true, null);

        public override void OperationStarted() => Interlocked.Increment(ref operations);
        public override void OperationCompleted() => Interlocked.Decrement(ref operations);
        public override SynchronizationContext CreateCopy() => this;

        void Loop()
        {
            SetSynchronizationContext(this);
            while (!stopped)
            {
                (SendOrPostCallback d, object state) item;
                lock (queue)
                {
                    while (queue.Count == 0) { running = false; Monitor.PulseAll(queue); Monitor.Wait(queue); }
                    item = queue.Dequeue();
                    running = true;
                }
                try { item.d(item.state); }
                catch (Exception e) { crash(e); }
                lastActivity = Environment.TickCount64;
            }
        }

        static int PoolBusy()
        {
            ThreadPool.GetMaxThreads(out int max, out _);
            ThreadPool.GetAvailableThreads(out int free, out _);
            return max - free;
        }

        // Waits until the queue is empty and no posted or awaited work is pending (bounded).
        public void WaitIdle(int poolBaseline, int boundMs = 30000)
        {
            if (IsCurrent) return;
            long start = Environment.TickCount64;
            lastActivity = start;
            lock (queue)
            {
                while (Environment.TickCount64 - start < boundMs)
                {
                    if (queue.Count > 0 || running) { Monitor.Wait(queue, 50); continue; }
                    bool background = Volatile.Read(ref http) > 0 || ThreadPool.PendingWorkItemCount > 0 || PoolBusy() > poolBaseline;
                    if (background) lastActivity = Environment.TickCount64;
                    long quiet = Environment.TickCount64 - lastActivity;
                    if (!background && quiet >= (Volatile.Read(ref operations) > 0 ? 250 : 30)) return;
                    Monitor.Wait(queue, 10);
                }
            }
        }

        public static int Baseline() => PoolBusy();

        public void OnNext(DiagnosticListener listener)
        {
            if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this, (name, a, b) => name.StartsWith("System.Net.Http.HttpRequestOut"));
        }

        public void OnNext(KeyValuePair<string, object> e)
        {
            if (e.Key.EndsWith(".Start")) Interlocked.Increment(ref http);
            else if (e.Key.EndsWith(".Stop")) Interlocked.Decrement(ref http);
            lastActivity = Environment.TickCount64;
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
    }
}
