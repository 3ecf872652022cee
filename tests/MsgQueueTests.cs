using System;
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
    }
}
