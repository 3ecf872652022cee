/*
 * Passes strings from producers to a consumer thread. Insert enqueues under a lock and signals a
 * manual-reset event, Get drains the queue or waits on that event, and Stop ends the waiting.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Collections;

namespace DrabeLix
{
    class MsgQueue
    {
        public MsgQueue()
        {
        }

        Queue RecvQueue = new Queue();
        ManualResetEvent RecvEvent = new ManualResetEvent(false);
        bool loop = true;

        public void Insert(String msg)
        {
            if (msg.Length > 0)
            {
                lock (RecvQueue)
                {
                    // Drops the oldest entry once more than 1000 are held, so the queue never
                    // exceeds 1001.
                    if (RecvQueue.Count > 1000) RecvQueue.Dequeue();
                    RecvQueue.Enqueue(msg);
                }
                RecvEvent.Set();
            }
        }

        public bool Get(int timeout, out string msg)
        {
            msg = "";
            while (loop)
            {
                lock (RecvQueue)
                {
                    if (RecvQueue.Count > 0)
                    {
                        msg = (String)RecvQueue.Dequeue();
                        return (true);
                    }
                }
                if (RecvEvent.WaitOne(timeout, false))
                {
                    // The event is reset and the loop then rechecks the queue under the lock, so
                    // an item inserted around the wake-up is still seen.
                    RecvEvent.Reset();
                }
                else
                {
                    return (false);
                }
            }
            return (loop);
        }

        public void Stop()
        {
            loop = false;
            RecvEvent.Set();
        }

    }
}
