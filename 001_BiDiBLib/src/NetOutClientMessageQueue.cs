/*
 * Provides a lock-guarded FIFO that announces each added item: Submit enqueues under the lock,
 * sets a manual-reset wait handle and then raises Enqueued on the submitting thread. In blocking
 * mode GetMessage waits on that handle, dequeues under the lock and resets the handle once the
 * queue is empty. A set handle therefore means items are pending or Close was called. Close only
 * sets the handle, which lets a blocked reader return default(T) when nothing is queued.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace BiDiBLib
{
    public class NetOutClientMessageQueue<T>
    {
        private Queue<T> MessageQueueClientNetOut = new Queue<T>();

        private EventWaitHandle FWaitHandle;
        private object LockObject = new object();
        public event EventHandler Enqueued;
        /// <summary>
        /// True for the parameterless constructor; decides whether GetMessage waits and whether it
        /// resets the handle.
        /// </summary>
        private bool IsBlocking;

        public NetOutClientMessageQueue()
        {
            FWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            IsBlocking = true;
        }

        /// <summary>
        /// With blocking false, GetMessage returns default(T) at once when the queue is empty and
        /// never resets the handle.
        /// </summary>
        public NetOutClientMessageQueue(bool blocking)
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
            if (Enqueued != null)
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
                MessageQueueClientNetOut.Enqueue(msg);
            }
            FWaitHandle.Set();
            // Raised after the lock is released; a handler may call GetMessage and Count from
            // inside it.
            OnEnqueued();
        }

        public T GetMessage()
        {

            if (IsBlocking)
            {
                FWaitHandle.WaitOne();
            }

            T o = default(T);

            lock (LockObject)
            {
                if (MessageQueueClientNetOut.Count > 0)
                {
                    o = MessageQueueClientNetOut.Dequeue();
                }

                // Reset inside the lock, so a concurrent Submit either enqueued before this check
                // or sets the handle again afterwards.
                if ((IsBlocking) && (MessageQueueClientNetOut.Count < 1))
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
                return MessageQueueClientNetOut.Count;
            }
        }

        public void Clear()
        {
            lock (LockObject)
            {
                Clear(MessageQueueClientNetOut);
            }
        }

        public void Clear(Func<T, bool> removalCriterion)
        {
            lock (LockObject)
            {
                Clear(MessageQueueClientNetOut, removalCriterion);
            }
        }

        static void Clear(Queue<T> queue)
        {
            queue.Clear();
        }

        /// <summary>
        /// Dequeues everything into a temporary queue, keeping only items for which
        /// removalCriterion returns false, and puts those back in their order; null clears all.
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
