using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using ProxyObject = Minotra.CCT.ProxyLayer.ProxyObject;
using Minotra.CCT.ProxyLayer;
using Minotra.CCT.WCF;

namespace Minotra.CCT
{
    /* Ordering of Events Delivered to Application
     *
     * The typical set of CCT events are delivered as a WCF message.  For messaging, the client has an
     * Event Pump that repeatedly retrieves batches of server events (this is referred to as MsgPull
     * message delivery type, or: Polling message delivery type).  WCF does not guarantee that
     * retrieved messages arrive in the proper order.  This is because messages from the server to
     * the client arrive via HTTP POST which can be sent via different network paths.  To
     * mitigate this, the event pump sorts the events before asynchronously raising the events to the
     * application callback method.
     * 
     * However, when the client session has been established over a DuplexHttpBinding (MsgPush message
     * delivery type, or: Duplex HTTP message delivery type), messages are delivered to the client
     * via a HTTP serivce callback.  If messages are being sent rapidly from the CCT server, messages
     * may arrive out of order even when they have been sent in order.  To mitigate this, WCF
     * callback instances are made SingleThread, which relaxes the order issue.  However, the client
     * event handlers are invoked asynchronously, which means that relative ordering cannot be
     * guaranteed.
     * 
     * To address this, this class is used as a mitigation strategy.
     * When the client session has been established over Duplex HTTP message delivery (as noted
     * above), this class will take control of invoking the event handlers in the proper sequence
     * order.
     */

    internal class EventDeliveryThread : IDisposable
    {
        /// <summary>
        /// Snapshot of one received event plus the arrival time used by the missing-event timeout
        /// in GetNextEvent.
        /// </summary>
        private class QueuedEvent
        {
            public readonly string EventType;
            private CCTEventArgs _args;
            public readonly long Sequence;
            public readonly DateTime ArrivalTime;
            public readonly ProxyObject SourceObject;
            public readonly ProxyObject TargetObject;

            public QueuedEvent(string eventType, CCTEventArgs args, ProxyObject source, ProxyObject target)
            {
                EventType = eventType;
                _args = args;
                SourceObject = source;
                TargetObject = target;
                Sequence = args.Sequence;
                ArrivalTime = DateTime.UtcNow;
            }

            public CCTEventArgs Args
            {
                get { return _args; }
            }

            public List<EventHandlerProxy> Callbacks
            {
                // Handlers are looked up at delivery time, not at queue time, so handlers
                // installed or removed while the event waits in the queue take effect.
                get
                {
                    return SourceObject != null ? SourceObject.GetInstalledEventHandlers(EventType) : null;
                }
            }
        }

        /// <summary>
        /// NotStarted until Start; Idle when nothing is scheduled; Processing while a pool thread
        /// drains the queue; Waiting while a timer holds off for a missing sequence number.
        /// </summary>
        private enum EventQueueState
        {
            NotStarted,
            Idle,
            Processing,
            Waiting
        }

        private class LongComparer : IComparer
        {
            public int Compare(object x, object y)
            {
                // The difference is truncated to int, so sequences more than int range apart
                // compare wrongly; within that range the order is ascending.
                return (int)((long)x - (long)y);
            }
        }

        private EventQueueState _state = EventQueueState.NotStarted;
        private int _disposed;
        private SortedList _eventQueue;
        private long _nextExpectedSequence;
        private DateTime _lastDeliveredArrivalTime;
        private Timer _missingEventTimer;
        private string _objName = "EDT";

        public EventDeliveryThread(SessionProxy session)
        {
            // SortedList keeps the lowest sequence at index 0; adding a duplicate sequence throws
            // from Add.
            _eventQueue = new SortedList(new LongComparer());
            _objName += "/" + session.TraceIdentifier;
        }

        ~EventDeliveryThread()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) {
                Dispose(false);
            }
        }

        public void Start()
        {
            lock (this) {
                if (_state == EventQueueState.NotStarted) {
                    _state = EventQueueState.Idle;
                    // Events queued before Start only accumulate; this call delivers them.
                    StartProcessing();
                }
            }
        }

        // If the thread in idle, start it.
        // If the thread is awaiting a missing event, stop waiting and process the event queue now.
        private void StartProcessing()
        {
            lock (this) {
                if (_eventQueue.Count > 0) {
                    // removes scenario where we are waiting for event timeout
                    // to process event, but in first try we have enough events
                    CancelMissingEventTimer(EventQueueState.Idle);

                    // In NotStarted or Processing no new work item is queued; a running
                    // ProcessQueue picks up the new event itself.
                    if (_state == EventQueueState.Idle) {
                        _state = EventQueueState.Processing;
                        ThreadPool.QueueUserWorkItem(ProcessQueue);
                    }
                }
            }
        }

        /// <summary>
        /// Only acts in Waiting, so calling it from other states leaves the state unchanged.
        /// </summary>
        private void CancelMissingEventTimer(EventQueueState newState)
        {
            lock (this) {
                if (_state == EventQueueState.Waiting) {
                    try {
                        try {
                            // Errors from stopping the timer are ignored so the state is always
                            // moved on.
                            _missingEventTimer.Change(Timeout.Infinite, Timeout.Infinite);
                            _missingEventTimer.Dispose();
                        }
                        catch {}
                    }
                    finally {
                        _missingEventTimer = null;
                        _state = newState;
                    }
                }
            }
        }

        public void Queue(WCF.CCTEvent rcvdEvent, CCTEventArgs args, ProxyObject source, ProxyObject target)
        {
            if (IsDisposed) {
                return;
            }
            lock (this) {
                // Throws ArgumentException if an event with the same sequence is already queued.
                _eventQueue.Add(args.Sequence, new QueuedEvent(args.EventType, args, source, target));
                Toolkit.ServerEventTrace(source, target, "<Evt:{0} QL={1}>  {2}", rcvdEvent.Sequence, _eventQueue.Count, rcvdEvent);
                StartProcessing();
            }
        }

        /// <summary>
        /// Removes an event from the head of the Event Queue for processing.
        /// </summary>
        /// <returns>Null if no events are available for processing, otherwise an event to process.</returns>
        private QueuedEvent GetNextEvent(out string eventNotes, out int eventQL)
        {
            eventNotes = "";
            eventQL = 0;
            try {
                QueuedEvent evt = null;
                int delay = 0;
                lock (this) {
                    if (_eventQueue.Count > 0) {
                        evt = (QueuedEvent)_eventQueue.GetByIndex(0);
                        // Sequences below the expected one are late duplicates or stragglers and
                        // are still delivered.
                        if (evt.Sequence <= _nextExpectedSequence) { // if this is the next expected event
                            _eventQueue.RemoveAt(0);                 // or late
                        }
                        else { // This is not the event we want yet
                            TimeSpan elapsed = DateTime.UtcNow.Subtract(_lastDeliveredArrivalTime);
                            // The head event is held back until one second after the previous
                            // delivered event arrived. Example: 300 ms since that arrival gives a
                            // 700 ms timer; 1200 ms gives -200 and the gap is skipped.
                            delay = (int)(1000.0 - elapsed.TotalMilliseconds); // Hard coded
                            if (delay <= 0) {           // if we didn't see it after a while it's time to
                                _eventQueue.RemoveAt(0); // skip it and move on to the next
                            }
                            else {
                                evt = null; // skip processing above.
                            }
                        }
                    }
                    eventQL = _eventQueue.Count;
                    if (evt == null) { // if we can't find the next event now, either the queue is empty
                        // With an empty queue delay stays 0, so the state returns to Idle.
                        if (delay <= 0) { // or the event will never arrive.
                            _state = EventQueueState.Idle;
                        }
                        else { // signal that we're waiting for an event to arrive
                            _state = EventQueueState.Waiting;
                            // The timer runs ProcessQueue again once the gap's wait expires,
                            // unless a new event restarts processing first.
                            _missingEventTimer = new Timer(ProcessQueue, EventQueueState.Waiting, delay, Timeout.Infinite);
                        }
                    }
                }
                if (evt != null) {
                    // This and _nextExpectedSequence are changed outside the lock; only the single
                    // processing thread reaches this point.
                    _lastDeliveredArrivalTime = evt.ArrivalTime;
                    if (evt.Sequence >= _nextExpectedSequence) {
                        int skipped = 0;
                        // Example: expected 5, event 8 gives 3 skipped, and expected becomes 9
                        // after the increment below.
                        while (_nextExpectedSequence < evt.Sequence) {
                            ++skipped;
                            ++_nextExpectedSequence;
                        }
                        if (skipped > 0) {
                            eventNotes = string.Format(" ({0} SKIPPED)", skipped);
                        }
                        ++_nextExpectedSequence;
                    }
                    else { // It's "late".  Deliver it with no skip warning
                        eventNotes = " (LATE)";
                    }
                }
                return evt;
            }
            catch (Exception e) {
                Toolkit.LogException(_objName, "Failed to get next event from incoming event queue.", e);
                return null;
            }
        }

        private void ProcessQueue(object state)
        {
            QueuedEvent queuedevt = null;
            Toolkit.Trace(_objName, "Starting to process queued client events...");
            lock (this) {
                // A timer-driven run (state set) goes on only while its wait is still current: a new
                // event may have cancelled the timer as it fired and started a run of its own.
                if (state != null && _state != EventQueueState.Waiting) {
                    return;
                }
                // Moves a timer-driven run from Waiting to Processing; in other states the state is
                // left as it is.
                CancelMissingEventTimer(EventQueueState.Processing);
            }
            string eventNotes;
            int eventQL;
            // The loop ends when GetNextEvent sets Idle or Waiting, which is what allows
            // StartProcessing to schedule the next run.
            while ((queuedevt = GetNextEvent(out eventNotes, out eventQL)) != null) {
                // NullEventArgs are only traced; they are not delivered to the application.
                CCTEventArgs evtargs = queuedevt.Args;
                if (queuedevt.Args is NullEventArgs) {
                    Toolkit.ClientEventTrace(queuedevt.SourceObject, queuedevt.TargetObject, "<Evt:{0} QL={1}>  {2}{3}",
                                             queuedevt.Sequence, eventQL, queuedevt.Args, eventNotes);
                    continue;
                }

                // If the target is a ResourceProxy and it has been disposed,
                // don't deliver its property events.
                ResourceProxy proxy = queuedevt.TargetObject as ResourceProxy;
                // Matched by substring, so any event type containing "Property" is dropped for a
                // disposed resource.
                if (proxy != null && proxy.IsDisposed && queuedevt.EventType.Contains("Property")) {
                    Toolkit.ClientEventTrace(queuedevt.SourceObject, queuedevt.TargetObject, "<Evt:{0} QL={1}>  {2}{3}",
                                             queuedevt.Sequence, eventQL, queuedevt.Args, "Not delivered(DISPOSED)");
                    continue;
                }

                List<EventHandlerProxy> methods = queuedevt.Callbacks;
                if (methods != null && methods.Count > 0) { // if there are methods to invoke,
                    Toolkit.ClientEventTrace(queuedevt.SourceObject, queuedevt.TargetObject, "<Evt:{0} QL={1}>  {2}{3}",
                                             queuedevt.Sequence, eventQL, queuedevt.Args, eventNotes);
                    foreach (EventHandlerProxy eventmethod in methods) {
                        try {
                            IAsyncResult r = eventmethod.AsyncInvokeClientHandler(evtargs);
                            if (r != null) {
                                // Handlers run one at a time; a handler that takes over two
                                // seconds is logged and the next one starts anyway, so ordering
                                // only holds within that window.
                                if (!r.AsyncWaitHandle.WaitOne(2000, true)) { // wait 2 seconds for event to be delivered
                                    Toolkit.LogError(queuedevt.SourceObject.LogObjectDesc, "Application event delivery timed out: {0}", queuedevt.Args);
                                }
                            }
                        }
                        catch (Exception e) {
                            Toolkit.LogException(queuedevt.SourceObject.LogObjectDesc,
                                                 string.Format("Failed to raise event: {0}", queuedevt.Args), e);
                        }
                    }
                }
                else {
                    Toolkit.ClientEventTrace(queuedevt.SourceObject, queuedevt.TargetObject, "<Evt:{0} QL={1}>  {2}{3}  [IGNORED(No Event Handlers)]",
                                             queuedevt.Sequence, eventQL, queuedevt.Args, eventNotes);
                }
            }
            Toolkit.Trace(_objName, "Finished processing queued client events.");
        }

        #region IDisposable Members

        /// <summary>
        /// The queue is emptied before the timer is cancelled; an event queued in between may still
        /// be processed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            Toolkit.Trace(_objName, "Event delivery thread being disposed...");
            lock (this) {
                _eventQueue.Clear();
            }
            CancelMissingEventTimer(EventQueueState.NotStarted);
            Toolkit.Trace(_objName, "Event delivery thread disposed.");
        }

        protected bool IsDisposed
        {
            get { return _disposed == 1; }
        }

        public void Dispose()
        {
            // The interlocked exchange makes disposal run once, whether reached from Dispose or
            // the finalizer.
            if (Interlocked.Exchange(ref _disposed, 1) == 0) {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        #endregion
    } // end class EventDeliveryThread
}
