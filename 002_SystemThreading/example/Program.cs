using System.Diagnostics;

// Waits a few times with Delay and prints how long each took, then stops and restarts the
// lifetime service that keeps the timer resolution fine.
foreach (uint ms in new uint[] { 1, 5, 20, 100 })
{
    var watch = Stopwatch.StartNew();
    Delay.Wait(ms);
    watch.Stop();
    Console.WriteLine($"Wait({ms}) took {watch.Elapsed.TotalMilliseconds:F3} ms");
}

Delay.StopLifeTimeService();
Console.WriteLine("Lifetime service stopped");
// The stopped loop leaves after its current wait of up to 500 ms; a start before then is refused.
Delay.Wait(600);
Delay.StartLifeTimeService();
Console.WriteLine("Lifetime service started");
