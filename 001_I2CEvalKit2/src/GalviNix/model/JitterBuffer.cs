using System;
using System.Collections.Concurrent;
using System.Windows.Threading;

namespace GalviNix.model
{
    /// <summary>
    /// Holds items that arrive irregularly and raises ItemReleased at about the nominal rate, on
    /// the thread that created the buffer. The release rate is nudged so that roughly
    /// targetQueueLength items stay queued.
    /// </summary>
    public class JitterBuffer<T>
    {
        private double nominalReceiveRateHz;
        private double averageItemsInQueue;
        private ConcurrentQueue<T> queue = new ConcurrentQueue<T>();
        private double targetQueueLength;

        private DateTime prevTickTime;
        private double itemsReleased;
        private double targetItemsReleased;

        public event EventHandler<T> ItemReleased;

        private DispatcherTimer timer;

        public JitterBuffer(double nominalReceiveRateHz, double bufferSeconds)
        {
            this.nominalReceiveRateHz = nominalReceiveRateHz;
            // For example, 500 Hz and 10 s give a target of 5000 queued items.
            this.targetQueueLength = nominalReceiveRateHz * bufferSeconds;

            this.itemsReleased = 0;
            this.targetItemsReleased = 0;

            this.timer = new DispatcherTimer(DispatcherPriority.Render);
            // Real tick spacing is coarser than 1 ms and varies, so each tick measures the elapsed
            // time rather than assuming the interval.
            this.timer.Interval = TimeSpan.FromMilliseconds(1);
            this.timer.Tick += TimerTick;
        }

        private void TimerTick(object sender, EventArgs e)
        {
            DateTime currTickTime = DateTime.Now;
            // How long was it since the last time we processed?
            double ms = (currTickTime - prevTickTime).TotalMilliseconds;
            prevTickTime = currTickTime;

            // Given the nominal receive rate and elapsed time, how many items should we have released by now?
            double nominalItemsToRelease = nominalReceiveRateHz * ms / 1000.0;
            // Adjust the rate up or down depending on the state of the queue (adding delay if the buffer is low or 
            // releasing faster if the buffer is high).
            // By way of example, if we target a queue of 10s * 500Hz = 5000 and the actual receive rate is 500.000001Hz, after 10s the queue could be:
            // 5000 + (500.000001 * 10) - (500 * 10) = 5000 + 5000.0000001 - 5000
            // = 5000.0000001
            // Assuming we release the items as they come in, the number of items released could then be 5000 + 0.0000001, so a very small 
            // accumulating error.
            // Now perhaps the actual source is only providing 499Hz. In this case the release rate would start to drop off once the previous
            // items released range above the queue target to compensate
            nominalItemsToRelease += (averageItemsInQueue - targetQueueLength) / 10.0;
            // The correction is added once per tick and is not scaled by elapsed time. With an
            // average of 5100 against a target of 5000, each tick releases 10 extra items. A
            // negative correction can lower the target, and then nothing is released until
            // itemsReleased falls behind again.
            this.targetItemsReleased += nominalItemsToRelease;
            
            while (this.itemsReleased < this.targetItemsReleased)
            {
                // A slot is counted even when the queue is empty, so missed releases are not made
                // up later.
                this.itemsReleased++;

                // Release an item from the queue
                T item;
                if (queue.TryDequeue(out item))
                {
                    // Handlers run inside the timer tick, on the dispatcher thread.
                    ItemReleased(this, item);
                }
            }
        }

        public void Add(T item)
        {
            // Add a new item to the queue
            queue.Enqueue(item);

            // Calculate the running average of our queue size (enables us to adjust the 
            // rate of release depending on whether the buffer is under or overfilled)
            double averageWeighting = 250.0;
            // Each Add moves the average 1/250 of the way to the current count. For example, an
            // average of 5000 with 5250 queued becomes 5001.
            averageItemsInQueue = (averageItemsInQueue * (averageWeighting - 1.0) + queue.Count) / averageWeighting;

            // If we've now stored sufficient data to seed the queue, start the timer - the buffer will adjust from here
            if (!timer.IsEnabled && queue.Count >= targetQueueLength)
            {
                // Nothing is released until the queue first reaches the target. With bufferSeconds
                // of 0, the target is 0, so the timer starts on the first Add.
                this.timer.Start();
                // Reseeding both values here keeps the first tick from measuring time since
                // DateTime.MinValue and releasing everything at once.
                this.averageItemsInQueue = queue.Count;
                this.prevTickTime = DateTime.Now;
            }
        }
    }
}
