using System;
using System.Collections.Generic;
using System.Threading;

namespace BiDiBLib
{
    public class NetOutClientMessageQueue<NetOutClientMessageQueueItem>
    {
        private Queue<NetOutClientMessageQueueItem> MessageQueueClientNetOut = new Queue<NetOutClientMessageQueueItem>();

        private EventWaitHandle FWaitHandle;
        private object LockObject = new object();
        public event EventHandler Enqueued;
        private bool IsBlocking;

        public NetOutClientMessageQueue()
        {
            FWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
            IsBlocking = true;
        }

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

        public void Submit(NetOutClientMessageQueueItem msg)
        {
            lock (LockObject)
            {
                MessageQueueClientNetOut.Enqueue(msg);
            }
            FWaitHandle.Set();
            OnEnqueued();
        }

        public NetOutClientMessageQueueItem GetMessage()
        {

            if (IsBlocking)
            {
                FWaitHandle.WaitOne();
            }

            NetOutClientMessageQueueItem o = default(NetOutClientMessageQueueItem);

            lock (LockObject)
            {
                if (MessageQueueClientNetOut.Count > 0)
                {
                    o = (NetOutClientMessageQueueItem)MessageQueueClientNetOut.Dequeue();
                }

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

        public void Clear(Func<NetOutClientMessageQueueItem, bool> removalCriterion)
        {
            lock (LockObject)
            {
                Clear(MessageQueueClientNetOut, removalCriterion);
            }
        }

        static void Clear(Queue<NetOutClientMessageQueueItem> queue)
        {
            queue.Clear();
        }

        static void Clear(Queue<NetOutClientMessageQueueItem> queue, Func<NetOutClientMessageQueueItem, bool> removalCriterion)
        {
            if (removalCriterion == null)
            {
                queue.Clear();
            }
            else
            {
                // Probably not the most efficient approach, but it should work.
                Queue<NetOutClientMessageQueueItem> tempQueue = new Queue<NetOutClientMessageQueueItem>();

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
