// Stand-in for the MCP2221 bridge driver's USB layer: one HID interface that takes a 64-byte
// output report and answers with a 64-byte input report.
using HidSharp;
using Microsoft.Extensions.Logging;

namespace MCP2221IO.Usb
{
    public interface IHidDevice
    {
        void Open();

        /// <summary>
        /// Sends one 64-byte report and returns the bridge's 64-byte answer.
        /// </summary>
        byte[] WriteRead(byte[] report);
    }

    /// <summary>
    /// The bridge reached through HidSharp; its reports carry report ID 0 in front of the 64 bytes.
    /// </summary>
    public class HidSharpHidDevice : IHidDevice
    {
        private readonly ILogger<IHidDevice> logger;
        private readonly HidDevice device;
        private HidStream? stream;

        public HidSharpHidDevice(ILogger<IHidDevice> logger, HidDevice device)
        {
            this.logger = logger;
            this.device = device;
        }

        public void Open()
        {
            stream = device.Open();
            stream.ReadTimeout = 1000;
            logger.LogDebug("Opened {Device}", device.DevicePath);
        }

        public byte[] WriteRead(byte[] report)
        {
            if (stream == null) throw new InvalidOperationException("The bridge is not open");
            var output = new byte[device.GetMaxOutputReportLength()];
            Array.Copy(report, 0, output, 1, Math.Min(report.Length, output.Length - 1));
            stream.Write(output);
            byte[] input = stream.Read();
            return input.Skip(1).ToArray();
        }
    }
}
