/*
 * Runs a robot's commands one at a time on a single background worker thread. Each caller gets a
 * task that completes with true or false once its command finishes, is cancelled or is replaced.
 * Enqueue adds entries under a shared lock and pulses the worker. Work waits on that lock, takes
 * the front entry and hands it to Run, which executes it against the status updater and
 * connection. CancelAll and Dispose take the same lock to cancel the running command and empty the
 * queue, and Dispose also wakes the worker so it exits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace NcRoboDirector2.Core
{
    /// <summary>
    /// A robot's own ordered command queue: one thread runs the commands one after the other.
    /// </summary>
    public class RobotCommandQueue : IDisposable
    {
        private readonly object m_Lock = new object();
        /// <summary>
        /// Each entry pairs a command with the completion source behind the task Enqueue returned
        /// for it.
        /// </summary>
        private readonly LinkedList<Tuple<ARobotCommand, TaskCompletionSource<bool>>> m_Queue = new LinkedList<Tuple<ARobotCommand, TaskCompletionSource<bool>>>();
        private readonly RobotStatusUpdater m_StatusUpdater;
        private readonly IRobotConnection m_Connection;
        private readonly Thread m_Worker;
        /// <summary>
        /// Command the worker is running, kept so CancelAll can cancel it; null between commands.
        /// </summary>
        private ARobotCommand m_Current;
        private bool m_Disposed;

        public RobotCommandQueue(RobotStatusUpdater statusUpdater, IRobotConnection connection)
        {
            m_StatusUpdater = statusUpdater;
            m_Connection = connection;
            m_Worker = new Thread(Work) { IsBackground = true, Name = "RobotCommandQueue" };
            m_Worker.Start();
        }

        /// <summary>
        /// Queues the command. A compressing command replaces a queued one of the same ID; an
        /// immediate one cancels what runs and is queued and runs at once.
        /// </summary>
        /// <returns>Completes with the command's success; false when it was cancelled or replaced.</returns>
        public Task<bool> Enqueue(ARobotCommand command)
        {
            // Continuations run asynchronously, so a caller awaiting this task does not resume
            // inline on the worker thread or while the lock is held.
            var entry = Tuple.Create(command, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously));
            lock (m_Lock)
            {
                if (command.Immediate)
                {
                    CancelAll();
                    // The immediate command runs on a pool task rather than the worker thread, so
                    // it starts without waiting behind the command the worker may still be
                    // finishing.
                    Task.Run(() => Run(entry));
                    return entry.Item2.Task;
                }
                if (command.Compress)
                {
                    LinkedListNode<Tuple<ARobotCommand, TaskCompletionSource<bool>>> node = m_Queue.First;
                    while (node != null)
                    {
                        // Next is read before removal because a removed node no longer links into
                        // the list.
                        var next = node.Next;
                        if (node.Value.Item1.CommandId == command.CommandId)
                        {
                            m_Queue.Remove(node);
                            // Replaced entries complete with false but are not cancelled. For
                            // example, with ID 7 queued twice, a new compressing ID 7 drops both,
                            // and only the new one stays, at the tail.
                            node.Value.Item2.TrySetResult(false);
                        }
                        node = next;
                    }
                }
                m_Queue.AddLast(entry);
                // Wakes the worker if it is waiting on an empty queue.
                Monitor.Pulse(m_Lock);
            }
            return entry.Item2.Task;
        }

        /// <summary>
        /// Cancels the running command and drops the queued ones.
        /// </summary>
        public void CancelAll()
        {
            lock (m_Lock)
            {
                m_Current?.Cancel();
                foreach (var entry in m_Queue)
                {
                    entry.Item1.Cancel();
                    entry.Item2.TrySetResult(false);
                }
                m_Queue.Clear();
            }
        }

        public void Dispose()
        {
            lock (m_Lock)
            {
                m_Disposed = true;
                CancelAll();
                Monitor.Pulse(m_Lock);
            }
        }

        private void Work()
        {
            while (true)
            {
                Tuple<ARobotCommand, TaskCompletionSource<bool>> entry;
                lock (m_Lock)
                {
                    // The condition is rechecked after every wake, because a pulse may come from
                    // Dispose rather than from a new entry.
                    while (m_Queue.Count == 0 && !m_Disposed)
                    {
                        Monitor.Wait(m_Lock);
                    }
                    // Disposal wins over any remaining entries; Dispose has already completed them
                    // with false through CancelAll.
                    if (m_Disposed)
                    {
                        return;
                    }
                    entry = m_Queue.First.Value;
                    m_Queue.RemoveFirst();
                    m_Current = entry.Item1;
                }
                Run(entry);
                lock (m_Lock)
                {
                    m_Current = null;
                }
            }
        }

        private void Run(Tuple<ARobotCommand, TaskCompletionSource<bool>> entry)
        {
            bool succeeded;
            try
            {
                // A command cancelled after being dequeued but before it ran completes with false
                // without Execute being called.
                succeeded = !entry.Item1.CancellationRequested && entry.Item1.Execute(m_StatusUpdater, m_Connection);
            }
            catch (Exception ex)
            {
                // A throwing command is logged and reported as a failure, so the exception never
                // ends the worker thread.
                Logger.AddEntry(LoggingLevelInfo.Error, "Robot command failed: " + ex.Message);
                succeeded = false;
            }
            entry.Item2.TrySetResult(succeeded);
        }
    }
}
