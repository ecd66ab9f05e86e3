// Stand-in for the MCP2221 bridge driver: I2C transfers over the bridge's HID reports as its
// datasheet gives them (0x90 write data, 0x91 read data, 0x40 get the read bytes, 0x10 status and
// cancel), each a 64-byte report. A refused or failed transfer throws.
using MCP2221IO.Usb;
using Microsoft.Extensions.Logging;

namespace MCP2221IO
{
    /// <summary>
    /// A 7-bit I2C address.
    /// </summary>
    public class I2cAddress
    {
        public byte Value { get; private set; }

        public I2cAddress(byte value)
        {
            Value = value;
        }

        public override string ToString() => "0x" + Value.ToString("X2");
    }

    public interface IDevice
    {
        void Open();
        IList<I2cAddress> I2cScanBus(bool includeReserved);
        void I2cWriteData(I2cAddress address, IList<byte> data);
        IList<byte> I2cReadData(I2cAddress address, int length);
    }

    public class Device : IDevice
    {
        const byte STATUS = 0x10;
        const byte CANCEL_TRANSFER = 0x10;
        const byte GET_I2C_DATA = 0x40;
        const byte WRITE_DATA = 0x90;
        const byte READ_DATA = 0x91;
        const byte READ_ERROR = 0x41;
        const byte NO_DATA = 0x7F;
        const int REPORT = 64;
        const int CHUNK = 60;
        const int POLLS = 20;

        private readonly ILogger<IDevice> logger;
        private readonly IHidDevice hid;

        public Device(ILogger<IDevice> logger, IHidDevice hid)
        {
            this.logger = logger;
            this.hid = hid;
        }

        public void Open()
        {
            hid.Open();
            // A transfer left over from an earlier use of the bridge would refuse the first command.
            Cancel();
        }

        /// <summary>
        /// Probes each address with a one-byte read; the addresses that acknowledge are returned.
        /// Without includeReserved the reserved ranges 0x00-0x07 and 0x78-0x7F are left out.
        /// </summary>
        public IList<I2cAddress> I2cScanBus(bool includeReserved)
        {
            var found = new List<I2cAddress>();
            int first = includeReserved ? 0x00 : 0x08, last = includeReserved ? 0x7F : 0x77;
            for (int a = first; a <= last; a++)
            {
                var address = new I2cAddress((byte)a);
                try
                {
                    I2cReadData(address, 1);
                    found.Add(address);
                }
                catch (IOException) { }
            }
            logger.LogDebug("Scan found {Count} addresses", found.Count);
            return found;
        }

        public void I2cWriteData(I2cAddress address, IList<byte> data)
        {
            if (data.Count > CHUNK) throw new ArgumentException("At most 60 bytes a write", nameof(data));
            var report = Command(WRITE_DATA, data.Count, (byte)(address.Value << 1));
            for (int i = 0; i < data.Count; i++) report[4 + i] = data[i];
            Expect(Send(report), WRITE_DATA, address);

            // The bridge answers before the bus is done: wait until it has sent every byte.
            for (int poll = 0; poll < POLLS; poll++)
            {
                byte[] status = Send(Report(STATUS));
                int sent = status[11] | status[12] << 8;
                if (sent == data.Count) return;
            }
            Fail(address, "write not acknowledged");
        }

        public IList<byte> I2cReadData(I2cAddress address, int length)
        {
            Expect(Send(Command(READ_DATA, length, (byte)(address.Value << 1 | 1))), READ_DATA, address);

            var data = new List<byte>();
            for (int poll = 0; poll < POLLS && data.Count < length; poll++)
            {
                byte[] answer = Send(Report(GET_I2C_DATA));
                if (answer[1] == READ_ERROR || answer[3] == NO_DATA) Fail(address, "read not acknowledged");
                for (int i = 0; i < answer[3] && data.Count < length; i++) data.Add(answer[4 + i]);
            }
            if (data.Count < length) Fail(address, "read incomplete");
            return data;
        }

        private static byte[] Report(byte code)
        {
            var report = new byte[REPORT];
            report[0] = code;
            return report;
        }

        private static byte[] Command(byte code, int length, byte addressByte)
        {
            byte[] report = Report(code);
            report[1] = (byte)length;
            report[2] = (byte)(length >> 8);
            report[3] = addressByte;
            return report;
        }

        private byte[] Send(byte[] report)
        {
            byte[] answer = hid.WriteRead(report);
            if (answer.Length < REPORT || answer[0] != report[0]) throw new IOException("The bridge gave no answer to 0x" + report[0].ToString("X2"));
            return answer;
        }

        private void Expect(byte[] answer, byte code, I2cAddress address)
        {
            if (answer[1] != 0) Fail(address, "bridge busy, 0x" + code.ToString("X2") + " refused");
        }

        private void Cancel()
        {
            byte[] report = Report(STATUS);
            report[2] = CANCEL_TRANSFER;
            Send(report);
        }

        /// <summary>
        /// Frees the bridge's I2C engine for the next transfer, then throws.
        /// </summary>
        private void Fail(I2cAddress address, string what)
        {
            Cancel();
            throw new IOException("I2C " + address + ": " + what);
        }
    }
}
