using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Windows.Threading;

namespace I2CEvalKit2.model
{

    /// <summary>
    /// Re-times irregular arrivals so items are released at a steady nominal rate on the dispatcher
    /// thread. At 62 Hz with 0.1 s of buffering, the target queue length is 6.2 items.
    /// </summary>
    public class JitterBuffer<T> {
        public event EventHandler<T> ItemReleased;

        private ConcurrentQueue<T> queue = new ConcurrentQueue<T>();
        private double nominalReceiveRateHz;
        private double averageItemsInQueue;
        private double targetQueueLength;
        private DateTime prevTickTime;
        private double itemsReleased;
        private double targetItemsReleased;
        private DispatcherTimer timer;

        private double inputDriftTimer;
        private DateTime? inputLastTime;

        public JitterBuffer(double nominalReceiveRateHz, double bufferSeconds) {
            this.nominalReceiveRateHz = nominalReceiveRateHz;
            this.targetQueueLength = nominalReceiveRateHz * bufferSeconds;
            this.itemsReleased = 0;
            this.targetItemsReleased = 0;

            // Set up the internal timer to fire at 1000Hz.
            timer = new DispatcherTimer(DispatcherPriority.Render);
            timer.Interval = TimeSpan.FromMilliseconds(1);
            timer.Tick += TimerTick;
        }

        private void TimerTick(object? sender, EventArgs e) {
            // Calculate how many items we should release since the last tick based
            // on the actual time that has passed.
            DateTime now = DateTime.Now;
            double elapsedMilliseconds = (now - prevTickTime).TotalMilliseconds;
            prevTickTime = now;
            // The release count comes from elapsed time because ticks are not really 1 ms apart.
            // For example, 16 ms at 62 Hz is about 0.99 items.
            double expectedItemsReleased = nominalReceiveRateHz * elapsedMilliseconds / 1000;

            // Add a proportional correction factor to the desired number of released
            // items so that the average queue length will be close to the target.
            // This will tend to speed up or slow down the rate of timer ticks to get everything
            // to line up correctly.
            expectedItemsReleased += (averageItemsInQueue - targetQueueLength) / 10;
            targetItemsReleased += expectedItemsReleased;

            // A release slot is used up even when the queue is empty, so a late item does not
            // trigger a burst of releases afterwards.
            while (itemsReleased < targetItemsReleased) {
                itemsReleased ++;
                if(queue.TryDequeue(out T? item)) {
                    ItemReleased(this, item);
                }
            }
        }

        public void Add(T item) {

            // Items are duplicated or dropped to match the nominal rate. At 62 Hz one slot is
            // about 16.1 ms: 40 ms since the last item adds this one twice, while 10 ms adds it
            // zero times and carries the time forward. The first item is added once.
            int iterations = 1;

            if(inputLastTime == null) {
                inputLastTime = DateTime.Now;
            }else {
                inputDriftTimer += (DateTime.Now - inputLastTime)?.TotalMilliseconds ?? 0;
                inputLastTime = DateTime.Now;
                iterations = (int) Math.Floor(inputDriftTimer / (1000 / nominalReceiveRateHz));
                
            }

            for(int i = 0; i < iterations; i++) {
                queue.Enqueue(item);
                // Moving average with a weight of 1/250 per enqueued item.
                averageItemsInQueue *= 249;
                averageItemsInQueue += queue.Count();
                averageItemsInQueue /= 250;
                inputDriftTimer -= 1000/nominalReceiveRateHz;
            }

            // The timer starts once the queue reaches the target, which is 7 items for a target of
            // 6.2. The average restarts from the real count so the correction begins from the
            // actual backlog.
            if (!timer.IsEnabled && queue.Count() >= targetQueueLength) {
                // Start releasing items; the queue has enough items to totally 
                // cover the next tick on the local timer.
                timer.Start();
                averageItemsInQueue = queue.Count();
                prevTickTime = DateTime.Now;
            }
        }
    }
}
