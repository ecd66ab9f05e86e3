/*
 * Tests SerialReader against a pseudo-terminal pair. The constructor opens the master side, starts
 * a background thread that copies everything the reader writes into the shared heard buffer, and
 * then opens the reader on the slave path. Send plays the board by writing raw ASCII into the
 * port. Heard polls that buffer under its lock. Stream builds a checksummed streamed line, and
 * Streamed waits for the one event it should raise.
 */
using System.Runtime.InteropServices;
using System.Text;
using I2CEvalKit2.model;
using Xunit;

namespace I2CEvalKit2.Tests;

/// <summary>
/// The test is the board: it holds the master side of a pseudo-terminal pair and SerialReader
/// opens the other side as its port.
/// </summary>
public sealed class SerialReaderTests : IDisposable
{
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern nint write(int fd, byte[] buffer, nint count);

    /// <summary>
    /// These are the Linux flag values; O_NOCTTY keeps the pseudo-terminal from becoming the
    /// process's controlling terminal.
    /// </summary>
    const int O_RDWR = 2, O_NOCTTY = 0x100;

    readonly int board;
    readonly StringBuilder heard = new StringBuilder();
    readonly SerialReader reader;

    public SerialReaderTests()
    {
        board = posix_openpt(O_RDWR | O_NOCTTY);
        // grantpt and unlockpt must both succeed before the slave named by ptsname can be opened.
        Assert.True(board >= 0 && grantpt(board) == 0 && unlockpt(board) == 0);
        string port = Marshal.PtrToStringAnsi(ptsname(board))!;
        new Thread(() =>
        {
            var buffer = new byte[256];
            nint n;
            // read blocks until the reader writes, and the loop ends once read returns 0 or a
            // negative error.
            while ((n = read(board, buffer, buffer.Length)) > 0)
                lock (heard) heard.Append(Encoding.ASCII.GetString(buffer, 0, (int)n));
        }) { IsBackground = true }.Start();
        reader = new SerialReader(port);
    }

    public void Dispose() => reader.Close();

    void Send(string line)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(line);
        write(board, bytes, bytes.Length);
    }

    bool Heard(string text, int ms = 3000)
    {
        var until = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < until)
        {
            // The lock is needed because the background thread appends to the same StringBuilder.
            lock (heard) if (heard.ToString().Contains(text)) return true;
            Thread.Sleep(10);
        }
        return false;
    }

    static string Stream(string fields)
    {
        string line = "#S" + fields + ",";
        // The checksum is the byte sum of everything up to and including the trailing comma, mod
        // 256, written in decimal. For example, "#S," sums 35+83+44 = 162, giving "#S,162\n".
        return line + Encoding.ASCII.GetBytes(line).Sum(b => b) % 256 + "\n";
    }

    StreamValuesReceivedArgs? Streamed(string line)
    {
        var received = new TaskCompletionSource<StreamValuesReceivedArgs>();
        // TrySetResult lets later events pass without throwing, since the handler stays subscribed
        // after the call.
        reader.StreamValuesReceived += (s, e) => received.TrySetResult(e);
        Send(line);
        // Null means no event arrived within one second.
        return received.Task.Wait(1000) ? received.Task.Result : null;
    }

    [Fact]
    public void AReadReplySetsTheSettingAndRaisesSettingRead()
    {
        var read = new TaskCompletionSource<bool>();
        reader.Settings.PidProportionalCoeff.SettingRead += (s, e) => read.TrySetResult(e.ReadSuccessfully);
        // The leading "noise" checks that bytes before the "#R" marker are skipped.
        Send("noise#R14,100.5\n");
        Assert.True(read.Task.Wait(3000) && read.Task.Result);
        Assert.Equal(100.5, reader.Settings.PidProportionalCoeff.Value);
        Assert.True(reader.Settings.PidProportionalCoeff.Written);
    }

    [Fact]
    public void StreamedLinesWithARightChecksumAreParsed()
    {
        var e = Streamed(Stream("1,12,50,21000,0.5,101.25,2.5,3.75"));
        Assert.NotNull(e);
        Assert.True(e.enabled);
        // The line carries no power field, so milliWatts is expected as volts times milliAmps: 12
        // × 50 = 600.
        Assert.Equal(new[] { 12, 50, 600, 21000, 0.5, 101.25, 2.5, 3.75 },
            new[] { e.volts, e.milliAmps, e.milliWatts, e.driveFrequencyHz, e.analogPot, e.pressure, e.analogIn, e.flowMlPerMin });

        // Only seven fields are sent here, so flow is expected to default to 0, and power is 10 ×
        // 20 = 200.
        e = Streamed(Stream("0,10,20,19000,0.25,50,1.5"));
        Assert.NotNull(e);
        Assert.False(e.enabled);
        Assert.Equal(200, e.milliWatts);
        Assert.Equal(1.5, e.analogIn);
        Assert.Equal(0, e.flowMlPerMin);
    }

    [Fact]
    public void AStreamedLineWithAWrongChecksumRaisesNothing()
    {
        string line = Stream("1,12,50,21000,0.5,101.25,2.5,3.75");
        // Changing one digit changes the byte sum, so the sent checksum no longer matches.
        Assert.Null(Streamed(line.Replace(",3.75,", ",3.76,")));
    }

    [Fact]
    public void ChangedSettingsAreWrittenAndMarkedWritten()
    {
        reader.Settings.Enabled.Value = 1;
        reader.Settings.PidProportionalCoeff.Value = 100;
        Assert.True(Heard("#W0,1\n"));
        // Floating values are expected with four decimals.
        Assert.True(Heard("#W14,100.0000\n"));
        Assert.True(SpinWait.SpinUntil(() => reader.Settings.Enabled.Written && reader.Settings.PidProportionalCoeff.Written, 1000));
    }

    [Fact]
    public void ReadAllAsksForEverySettingButStreamMode()
    {
        reader.ReadAll();
        lock (heard)
        {
            var asked = heard.ToString().Split('\n').Where(l => l.StartsWith("#R")).ToList();
            // The comparison is ordered, so requests must follow AllSettings order with stream
            // mode left out.
            Assert.Equal(reader.Settings.AllSettings.Where(s => s != reader.Settings.EnableStreamMode).Select(s => "#R" + s.Index), asked);
        }
    }
}
