using System;
using System.Collections.Generic;
using System.Threading;

namespace BiDiBLib
{
	//Libraryklasse für BiDiB-Projekt
	public class MessageQueueItem //für Inhalt der MessageQueue
        {
		/// <summary>
		/// Example: MSG_NUM 3 and MSG_ENUM 5 give (3 &lt;&lt; 4) | 5 = 0x35; both parts must fit in
		/// four bits or they overlap.
		/// </summary>
		public byte msgnenum { get; set; } //(MSG_NUM << 4) | (MSG_ENUM) in einem Byte für einfachere und schnellere Abfrage
		public byte[] AllowedAnswers = new byte[2]; //Arry mit MSG_ENUMs, die als Antwort zulässig sind.
		public byte[] message = new byte[256]; //komplette Message (für Ausgabe auf Screen oder Log-File)
		public int position { get; set; } //Position des Steuerbyts in einer Multi-Byte-Kommunikationssequenz
		/// <summary>
		/// MsgStart and MsgLen together must stay within the 256 bytes of message.
		/// </summary>
		public int MsgStart { get; set; } //Startposition des Payloads in der unter 'message' abgelegten komplette Message
		public int MsgLen { get; set; } //Anzahl der Payload-Bytes
		public byte CommandForTread { get; set; } //0: Nichts zu tun, 1: Timeout /2: Ack /3: Nack /4: Reset /5: Quit /6: Create Device 
        }

	public class BiDiBMessageQueue<T> // Generische Message-Queue / Libraryklasse für BiDiB-Projekt
        {
		public BiDiBMessageQueue()
			: this(true)
		{
		}

		public BiDiBMessageQueue(bool blocking)
		{
			this.IsBlocking = blocking;
		}

		private Queue<T> MessageQueue = new Queue<T>();
		private EventWaitHandle FWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset);
		
		public EventWaitHandle WaitHandle
		{
			get
			{
				return FWaitHandle;
			}
		}
		public event EventHandler Enqueued;
		protected virtual void OnEnqueued()
		{
			// Handlers run on the thread that called Submit.
			if (this.Enqueued != null) this.Enqueued(this, EventArgs.Empty);
		}

		private bool IsBlocking;

		private bool IsClosed;

		private object LockObject = new object();
		public void Close()
		{
			IsClosed = true;
			FWaitHandle.Set();
		}

		public void Submit(T msg)
		{
			lock (LockObject)
			{
				MessageQueue.Enqueue(msg);
			}
			// The handle is set outside the lock, so a waiting reader may wake before this thread
			// raises Enqueued.
			FWaitHandle.Set();
			OnEnqueued();
		}

		public T GetMessage()
		{
			// In blocking mode the call waits until Submit or Close sets the handle; after Close
			// it returns the default value once the queue is empty instead of waiting.
			if (this.IsBlocking) this.FWaitHandle.WaitOne();
			T retMsg;
			// A non-blocking call on an empty queue returns the default value, null for reference
			// types.
			retMsg = default(T);
			lock (LockObject)
			{
				if (MessageQueue.Count > 0) retMsg = MessageQueue.Dequeue();
				// The handle is reset only after the last item is taken, so a consumer keeps
				// running without waiting while items remain.
				if (this.IsBlocking && MessageQueue.Count < 1 && !IsClosed) FWaitHandle.Reset();
				return retMsg;
			}
		}

		public int Count()
		{
			lock (LockObject)
			{
				return MessageQueue.Count;
			}
		}

		public void Clear()
		{
			lock (LockObject)
			{
				Clear(MessageQueue);
			}
		}

		public void Clear(Func<T, bool> removalCriterion)
		{
			lock (LockObject)
			{
				Clear(MessageQueue, removalCriterion);
			}
		}

		private static void Clear(Queue<T> queue)
		{
			queue.Clear();
		}

		private static void Clear(Queue<T> queue,
			Func<T, bool> removalCriterion)
		{
			// A null criterion removes everything, the same as Clear().
			if (removalCriterion == null) { queue.Clear(); return; }
			// Kept items are moved through a temporary queue so their original order is preserved.
			Queue<T> tempQueue = new Queue<T>();
			while (queue.Count > 0)
			{
				T item = queue.Dequeue();
				if (!removalCriterion(item)) tempQueue.Enqueue(item);
			}
			while (tempQueue.Count > 0) queue.Enqueue(tempQueue.Dequeue());
		}
	}
}
