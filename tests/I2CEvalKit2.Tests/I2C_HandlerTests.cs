/*
 * Runs I2C_Handler through the real Device over a fake HID bridge that plays one board, so each
 * test checks the bytes the handler writes and the values it decodes. BridgeWithBoard answers each
 * report by its first byte, in the order Device sends them: a status report gives the count of
 * bytes last written, a write either picks or stores a register, a read loads the picked register
 * or the frame, and a get-data report hands that load over once. xUnit makes a new instance for
 * each test, so every test gets a fresh bridge and handler.
 */
using System.Reflection;
using I2CEvalKit2.model;
using MCP2221IO;
using MCP2221IO.Usb;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace I2CEvalKit2.Tests;

/// <summary>
/// Plays the MCP2221 bridge with one board behind it at 0x25: a one-byte write of index + 128
/// picks a register for the next read, a longer write stores a register, and a read without a
/// picked register gets the streaming frame.
/// </summary>
class BridgeWithBoard : IHidDevice
{
    /// <summary>
    /// Only reports whose address byte, shifted right by one, equals this reach the board; every
    /// other address gets no acknowledge.
    /// </summary>
    public const byte Address = 0x25;
    public readonly Dictionary<int, byte[]> Registers = new();
    public readonly List<byte[]> Writes = new();
    /// <summary>
    /// Starts as 29 zero bytes, its checksum byte included; the all-zero-frame test relies on that.
    /// </summary>
    public byte[] Frame = new byte[29];
    int? picked;
    /// <summary>
    /// What a status report answers with: the length of the last write to the board, or 0 for a
    /// write elsewhere, so that Device's polling fails such a write.
    /// </summary>
    int sent;
    /// <summary>
    /// Bytes a read loaded for the next get-data report; null stands for a read that was not
    /// acknowledged.
    /// </summary>
    byte[]? pending;

    public void Open() { }

    public byte[] WriteRead(byte[] report)
    {
        var answer = new byte[64];
        answer[0] = report[0];
        int length = report[1] | report[2] << 8;
        // Byte 3 holds the address shifted left with the read bit in bit 0, so the shift right
        // drops that bit.
        bool board = report[3] >> 1 == Address;
        switch (report[0])
        {
            case 0x10:
                // Only the low byte is set, which is enough because Device writes at most 60
                // bytes.
                answer[11] = (byte)sent;
                break;
            case 0x90:
                byte[] data = report.Skip(4).Take(length).ToArray();
                sent = board ? length : 0;
                if (!board) break;
                Writes.Add(data);
                // A write of {155} picks register 27 (155 − 128), while {23, four float bytes}
                // stores register 23.
                if (length == 1 && data[0] >= 128) picked = data[0] - 128;
                else Registers[data[0]] = data.Skip(1).ToArray();
                break;
            case 0x91:
                // A picked register that was never stored makes this throw KeyNotFoundException
                // out of WriteRead; the last test uses register 99 for this.
                pending = !board ? null : picked is int r ? Registers[r].Take(length).ToArray() : Frame.Take(length).ToArray();
                picked = null;
                break;
            case 0x40:
                // Read error plus no data, which Device turns into an IOException after a cancel.
                if (pending == null) { answer[1] = 0x41; answer[3] = 0x7F; break; }
                answer[3] = (byte)pending.Length;
                pending.CopyTo(answer, 4);
                // Cleared, so that a second get-data report without a new read fails.
                pending = null;
                break;
        }
        return answer;
    }

    /// <summary>
    /// Byte 0 is enabled and byte 1 stays zero; floats start at 2, 6, 12, 16, 20 and 24, with the
    /// short frequency at 10.
    /// </summary>
    public static byte[] MakeFrame(bool enabled, float volts, float milliAmps, short hz, float pot, float pressure, float analogIn, float flow)
    {
        var frame = new byte[29];
        frame[0] = (byte)(enabled ? 1 : 0);
        BitConverter.GetBytes(volts).CopyTo(frame, 2);
        BitConverter.GetBytes(milliAmps).CopyTo(frame, 6);
        BitConverter.GetBytes(hz).CopyTo(frame, 10);
        BitConverter.GetBytes(pot).CopyTo(frame, 12);
        BitConverter.GetBytes(pressure).CopyTo(frame, 16);
        BitConverter.GetBytes(analogIn).CopyTo(frame, 20);
        BitConverter.GetBytes(flow).CopyTo(frame, 24);
        // The byte cast keeps the low 8 bits of the sum of bytes 0 to 27.
        frame[28] = (byte)frame.Take(28).Sum(b => b);
        return frame;
    }
}

public class I2C_HandlerTests
{
    readonly BridgeWithBoard bridge = new();
    readonly I2C_Handler handler;

    public I2C_HandlerTests()
    {
        var device = new Device(NullLogger<IDevice>.Instance, bridge);
        device.Open();
        // Makes this bridge's device the only controller, so board index 0 below refers to it.
        typeof(I2C_Utility).GetProperty("I2C_Controllers")!.SetValue(null, new List<Device> { device });
        handler = new I2C_Handler(new I2C_DriverBoard(0, new I2cAddress(BridgeWithBoard.Address)));
    }

    [Fact]
    public void AFrameWithARightChecksumDecodesAndAWrongOneGivesADisabledZeroReading()
    {
        bridge.Frame = BridgeWithBoard.MakeFrame(true, 12, 50, 21000, 0.5f, 101.25f, 2.5f, 3.75f);
        var e = handler.Read_Streaming_Mode();
        Assert.True(e.enabled);
        // 600 mW is 12 V times 50 mA.
        Assert.Equal(new[] { 12, 50, 600, 21000, 0.5, 101.25, 2.5, 3.75 },
            new[] { e.volts, e.milliAmps, e.milliWatts, e.driveFrequencyHz, e.analogPot, e.pressure, e.analogIn, e.flowMlPerMin });

        // A wrong checksum is expected to give a disabled, all-zero reading.
        bridge.Frame[28]++;
        e = handler.Read_Streaming_Mode();
        Assert.False(e.enabled);
        Assert.Equal(0, e.volts);
        Assert.Equal(0, e.pressure);
    }

    [Fact]
    public void AnAllZeroFirstFrameSwitchesToRegisterReads()
    {
        bridge.Registers[0] = BitConverter.GetBytes((short)1);
        // Each register holds its own index plus 0.5, so every decoded value shows which register
        // it came from.
        foreach (int r in new[] { 3, 4, 7, 39, 9, 32 }) bridge.Registers[r] = BitConverter.GetBytes(r + 0.5f);
        bridge.Registers[6] = BitConverter.GetBytes((short)20000);

        // The all-zero frame still passes its checksum; it reads zero volts, and the next read is
        // expected to come from the registers.
        Assert.Equal(0, handler.Read_Streaming_Mode().volts);
        var e = handler.Read_Streaming_Mode();
        Assert.True(e.enabled);
        Assert.Equal(new[] { 3.5, 4.5, 3.5 * 4.5, 20000, 7.5, 39.5, 9.5, 32.5 },
            new[] { e.volts, e.milliAmps, e.milliWatts, e.driveFrequencyHz, e.analogPot, e.pressure, e.analogIn, e.flowMlPerMin });
    }

    [Fact]
    public void AChangedSettingIsWrittenAsItsIndexAndValueBytes()
    {
        handler.Settings.SetVal.Value = 12.5;
        handler.Settings.PowerLimitMilliwatts.Value = 300;
        handler.do_read_step();
        Assert.Contains(new byte[] { 23 }.Concat(BitConverter.GetBytes(12.5f)).ToArray(), bridge.Writes);
        // 300 is 0x012C, written as a little-endian short after index 1.
        Assert.Contains(new byte[] { 1, 0x2C, 0x01 }, bridge.Writes);
        Assert.Contains(new byte[] { 2, 2, 0 }, bridge.Writes);
        Assert.True(handler.Settings.SetVal.Written && handler.Settings.PowerLimitMilliwatts.Written);
    }

    [Fact]
    public void AQueuedReadSetsTheSettingAndRaisesSettingRead()
    {
        bridge.Registers[27] = BitConverter.GetBytes(2149.5f);
        bridge.Registers[37] = BitConverter.GetBytes((short)2);
        bool? readOk = null;
        handler.Settings.Ana2Gain.SettingRead += (s, e) => readOk = e.ReadSuccessfully;

        handler.TriggerRead(handler.Settings.Ana2Gain);
        handler.do_read_step();
        Assert.Equal(2149.5, handler.Settings.Ana2Gain.Value);
        Assert.True(readOk);

        handler.TriggerRead(handler.Settings.FirmwareType);
        Assert.True(handler.Do_All_Reads());
        Assert.Equal(BoardTypeSetting.BoardTypes.costOptimised, handler.Settings.FirmwareType.BoardType);
    }

    [Fact]
    public void AFailedBulkReadLeavesThePollingUnblocked()
    {
        // Register 99 was never stored on the bridge, so this read fails.
        handler.TriggerRead(new BoardIntSetting(0, 99, "Not a register", false));
        Assert.False(handler.Do_All_Reads());
        // I2C_is_blocked is static, so a failure that left it set would block the tests that
        // follow.
        Assert.False(I2C_Handler.I2C_is_blocked);
    }
}
