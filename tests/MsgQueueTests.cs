/*
 * Checks that MsgQueue holds at most 1001 messages, dropping the oldest and ignoring empty ones.
 * Also checks that Stop ends a Get waiting without limit and makes later Gets fail at once instead
 * of waiting out their timeout.
 */
using System;
using System.Diagnostics;
using System.Threading;
using DrabeLix;
using Xunit;

namespace Tests
{
    public class MsgQueueTests
    {
        [Fact]
        public void HoldsAtMost1001AndDropsEmpty()
        {
            MsgQueue queue = new MsgQueue();
            for (int i = 0; i < 1005; i++)
            {
                queue.Insert(i.ToString());
            }
            queue.Insert("");

            String msg;
            // With 1005 messages inserted, "0" to "3" were dropped, so the first Get returns "4";
            // the empty insert adds nothing, and the Get that finally fails leaves msg as "".
            Assert.True(queue.Get(10, out msg));
            Assert.Equal("4", msg);
            int count = 1;
            while (queue.Get(10, out msg))
            {
                count++;
            }
            Assert.Equal(1001, count);
            Assert.Equal("", msg);
        }

        [Fact]
        public void StopEndsGetWaitingOrToCome()
        {
            MsgQueue queue = new MsgQueue();
            bool got = true;
            Thread reader = new Thread(() => { String m; got = queue.Get(Timeout.Infinite, out m); });
            reader.IsBackground = true;
            reader.Start();
            Thread.Sleep(100);
            queue.Stop();
            Assert.True(reader.Join(2000));
            Assert.False(got);

            Stopwatch watch = Stopwatch.StartNew();
            String msg;
            Assert.False(queue.Get(3000, out msg));
            // After Stop, a Get asked to wait 3000 must return false within 1000.
            Assert.InRange(watch.ElapsedMilliseconds, 0, 1000);
        }
    }
}
