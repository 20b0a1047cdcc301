/*
 * Runs callbacks once their delay has passed, for a caller that polls Execute periodically. Add
 * spreads events round-robin over 128 linked lists and keeps each list ordered by absolute due
 * time. Due times are measured on one stopwatch shared by all instances. Execute scans every list
 * from its head and stops at the first event that is not yet due.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SeldaLix.Softswitch
{
    public class DelayedEvents
    {
        /// <summary>
        /// Each list stays sorted ascending by DueTime, so Execute only ever consumes a prefix of
        /// each list.
        /// </summary>
        private readonly LinkedList<Event>[] _eventsSortedByDueTime = CreateEventsSortedByDueTime();
        private const int EventsSortedByDueTimeArraySize = 128;
        private int _eventsSortedByDueTimeCounter;

        /// <summary>
        /// Monotonic elapsed time since the type was first used; due times are offsets on this
        /// clock, not wall-clock times.
        /// </summary>
        private static TimeSpan Time
        {
            get { return _stopwatch.Elapsed; }
        }

        private static readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        private static LinkedList<Event>[] CreateEventsSortedByDueTime()
        {
            var a = new LinkedList<Event>[EventsSortedByDueTimeArraySize];
            for (var i = 0; i < EventsSortedByDueTimeArraySize; i++)
                a[i] = new LinkedList<Event>();
            return a;
        }

        public void Execute()
        {
            var now = Time;
            // All 128 lists are checked on every call, even when most are empty.
            foreach (var list in _eventsSortedByDueTime)
            {
                var node = list.First;
                while (node != null)
                {
                    var delayedEvent = node.Value;
                    // Sorting makes this break valid: every later node in this list is due no
                    // earlier than this one.
                    if (delayedEvent.DueTime > now) break;
                    var nodeToRemove = node;
                    // The cursor moves past the node before the handler runs; the node itself is
                    // removed only after the handler returns or throws.
                    node = node.Next;
                    try
                    {
                        delayedEvent.EventHandler();
                    }
                    catch (Exception e)
                    {
                        // A throwing handler is logged and the event is still removed, so it never
                        // runs twice.
                        Logs.OnException(e, null, "executing delayed event", true);
                    }
                    list.Remove(nodeToRemove);
                }
            }
        }

        private class Event
        {
            public readonly Action EventHandler;
            public readonly TimeSpan DueTime;

            public Event(Action eventHandler, TimeSpan dueTime)
            {
                EventHandler = eventHandler;
                DueTime = dueTime;
            }
        }

        public void Add(TimeSpan dueTime, Action eventHandler)
        {
            // Long delays keep their handler alive until due. Beyond 100 minutes this logs a
            // warning, and beyond 240 minutes an error, with the caller's stack trace.
            if (dueTime.TotalMinutes > 100)
            {
                Logs.WriteToLog(LogModule.ssk, null, dueTime.TotalMinutes > 240 ? LogLevel.Error : LogLevel.Warning, "adding delayed action '{0}' with timeout '{1}', it can cause memory leak. at {2}", eventHandler, dueTime, new StackTrace());
            }
            var e = new Event(eventHandler, Time + dueTime);
            // The cast to uint keeps the index non-negative after the counter wraps: int.MinValue
            // becomes 2147483648, and 2147483648 % 128 = 0.
            var list = _eventsSortedByDueTime[(int)((uint)_eventsSortedByDueTimeCounter++%EventsSortedByDueTimeArraySize)];
            var node = list.Last;
            while (node != null)
            {
                // Walks back from the tail and inserts after the first strictly earlier event. An
                // event whose due time equals existing ones therefore lands before them and runs
                // first.
                if (node.Value.DueTime < e.DueTime)
                {
                    list.AddAfter(node, new LinkedListNode<Event>(e));
                    return;
                }
                node = node.Previous;
            }
            list.AddFirst(e);
        }
    }
}
