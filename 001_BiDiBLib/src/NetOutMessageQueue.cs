/*
 * Defines the item carried by the outgoing queues and a generic queue that behaves like
 * NetOutClientMessageQueue. Submit adds under a lock, sets a manual-reset wait handle and raises
 * Enqueued on the caller's thread. A blocking GetMessage waits on the handle and clears it once
 * the queue runs empty. Close sets the handle to release a blocked reader, which then gets
 * default(T) if nothing is queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BiDiBLib
{
    /// <summary>
    /// len counts the bytes of msg that are sent; msg starts as a 64-byte array, but MsgToQueue
    /// replaces it with the caller's array, whose length can differ.
    /// </summary>
    public class NetOutMessageQueueItem
    {
        public byte len
        { get; set; }
        public byte[] msg = new byte[64];
    }

    public class NetOutMessageQueue<T>
    {
        private Queue<T> MessageQueueNetOut = new Queue<T>();

        private EventWaitHandle FWaitHandle;
        private object LockObject = new object();
        public event EventHandler Enqueued;
        /// <summary>
        /// True for the parameterless constructor; decides whether GetMessage waits and resets the
        /// handle.
        /// </summary>
        private bool IsBlocking;

        public NetOutMessageQueue()
        {
            FWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            IsBlocking = true;
            
        }

        public NetOutMessageQueue(bool blocking)
        {
            FWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            IsBlocking = blocking;
        }

        public EventWaitHandle WaitHandle
        {
            get { return FWaitHandle; }
        }

        protected virtual void OnEnqueued()
        {
            if(Enqueued != null)
            {
                Enqueued(this, EventArgs.Empty);
            }
        }

        public void Close()
        {
            FWaitHandle.Set();
        }

        public void Submit(T msg)
        {
            lock (LockObject)
            {
                MessageQueueNetOut.Enqueue(msg);
            }
            FWaitHandle.Set();
            // Raised after the lock is released, on the submitting thread, so a handler may
            // dequeue right away.
            OnEnqueued();
        }

        public T GetMessage()
        {

            // A non-blocking queue skips the wait and returns default(T) at once when empty.
            if (IsBlocking)
            {
                FWaitHandle.WaitOne();
            }

            T o = default(T);

            lock (LockObject)
            {
                if (MessageQueueNetOut.Count > 0)
                {
                    o = MessageQueueNetOut.Dequeue();
                }

                // Reset inside the lock, so a concurrent Submit either enqueued before this check
                // or sets the handle again afterwards.
                if ((IsBlocking) && (MessageQueueNetOut.Count < 1))
                {
                    FWaitHandle.Reset();
                }
                    return o;
            }
        }

        public int Count()
        {
            lock (LockObject)
            {
                return MessageQueueNetOut.Count;
            }
        }

        public void Clear()
        {
            lock (LockObject)
            {
                Clear(MessageQueueNetOut);
            }
        }

        public void Clear(Func<T, bool> removalCriterion)
        {
            lock (LockObject)
            {
                Clear(MessageQueueNetOut, removalCriterion);
            }
        }

        private static void Clear(Queue<T> queue)
        {
            queue.Clear();
        }

        /// <summary>
        /// Keeps the order of the items for which removalCriterion returns false by passing
        /// everything through a temporary queue; null clears all.
        /// </summary>
        static void Clear(Queue<T> queue, Func<T, bool> removalCriterion)
        {
            if (removalCriterion == null)
            {
                queue.Clear();
            }
            else
            {
                // Probably not the most efficient approach, but it should work.
                Queue<T> tempQueue = new Queue<T>();

                while (queue.Count > 0)
                {
                    var item = queue.Dequeue();

                    if (!removalCriterion(item))
                    {
                        tempQueue.Enqueue(item);
                    }
                }

                while (tempQueue.Count > 0)
                {
                    queue.Enqueue(tempQueue.Dequeue());
                }
            }
        }

    }

}
