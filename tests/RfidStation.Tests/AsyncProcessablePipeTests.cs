/*
 * Checks that AsyncProcessablePipe counts every popped item until each one is reported with
 * ProcessedOne. Two items from PopAll and one from TryPopAll still leave WaitForProcessed blocked
 * after two ProcessedOne calls, and let it return after the third.
 */
using System.Threading;
using RfidStation.Utils.AsyncData;
using Xunit;

namespace RfidStation.Tests
{
    public class AsyncProcessablePipeTests
    {
        [Fact]
        public void ItemsPoppedTogetherAwaitProcessing()
        {
            var pipe = new AsyncProcessablePipe<int>();
            // Waits on a background thread and treats a return within 200 ms as done; being a
            // background thread, a waiter that stays blocked can't keep the test process alive.
            bool Processed()
            {
                var waiter = new Thread(pipe.WaitForProcessed) { IsBackground = true };
                waiter.Start();
                return waiter.Join(200);
            }
            pipe.PushArray(new[] { 1, 2 });

            Assert.Equal(new[] { 1, 2 }, pipe.PopAll());
            Assert.False(Processed());
            pipe.Push(3);
            Assert.Equal(new[] { 3 }, pipe.TryPopAll());
            pipe.ProcessedOne();
            pipe.ProcessedOne();
            Assert.False(Processed());
            pipe.ProcessedOne();
            Assert.True(Processed());
        }
    }
}
