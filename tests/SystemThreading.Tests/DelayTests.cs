/*
 * Checks that Delay.Wait sleeps at least as long as asked. It also checks Delay's stop/start
 * handshake by reading its private static _run and _stopping flags through reflection.
 */
using System.Diagnostics;
using System.Reflection;
using Xunit;

namespace SystemThreading.Tests;

public class DelayTests
{
    [Fact]
    public void WaitSleepsAtLeastTheTimeAsked()
    {
        var watch = Stopwatch.StartNew();
        Delay.Wait(30);
        Assert.True(watch.Elapsed.TotalMilliseconds >= 30, $"took {watch.Elapsed.TotalMilliseconds} ms");
    }

    /// <summary>
    /// This throws if the named field is missing or not an int.
    /// </summary>
    static int Field(string name) =>
        (int)typeof(Delay).GetField(name, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

    [Fact]
    public void StartWhileTheOldLoopDrainsIsRefusedAndAStartAfterItLeavesRunsAgain()
    {
        // The first call configures Delay and starts its loop with a 500 ms wait.
        Delay.Wait(1);
        Assert.Equal(1, Field("_run"));

        Delay.StopLifeTimeService();
        Assert.Equal(0, Field("_run"));
        Delay.StartLifeTimeService();
        // The start is refused while _stopping is 1, meaning the old loop is still draining.
        Assert.Equal(0, Field("_run"));
        Assert.Equal(1, Field("_stopping"));

        var watch = Stopwatch.StartNew();
        // Polls for up to 3 s, enough for the loop's 500 ms wait to finish.
        while (Field("_stopping") == 1 && watch.ElapsedMilliseconds < 3000)
            Thread.Sleep(10);
        Assert.Equal(0, Field("_stopping"));

        Delay.StartLifeTimeService();
        Assert.Equal(1, Field("_run"));
        Assert.Equal(1, Field("_stopping"));
    }
}
