/*
 * A blocking queue: Post enqueues under a lock and then releases the semaphore once, so the
 * semaphore count follows the posted messages. Get waits up to the timeout for that count before
 * it dequeues.
 */
using System.Collections.Generic;
using System.Threading;
using Microsoft.FSharp.Core;
using AdapterSupport;

namespace GDBAdapter {
    public class MsgQ<T> {
        internal Queue<T> Messages;
        internal Semaphore sem;

        public MsgQ() {
            this.Messages = new Queue<T>();
            this.sem = new Semaphore(0, int.MaxValue);
        }

        public void Post(T msg)
        {
            lock(Messages)
            {
                this.Messages.Enqueue(msg);
            }
            sem.Release();
        }

        public FSharpOption<T> Get(int timeout)
        {
            // The timeout is in milliseconds; a wait that expires returns None.
            if (sem.WaitOne(timeout, false))
            {
                lock (Messages)
                {
                    return EventBindings.TryDequeue(this, null);
                }
            }
            else
                return null;
        }

        public void Clear()
        {
            lock (Messages)
            {
                EventBindings.DrainQueue(this, null);
            }
        }
    }
}
