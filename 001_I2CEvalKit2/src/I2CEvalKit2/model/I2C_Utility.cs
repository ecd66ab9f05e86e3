/*
 * Finds MCP2221 controllers, which are USB HID devices with vendor 0x04D8 and product 0xDD. It
 * opens each one, scans its I2C bus, and records one I2C_DriverBoard per address found. Each board
 * stores the position of its controller in I2C_Controllers, so every later transfer looks up the
 * shared Device by that index. The conversion helpers use BitConverter in machine byte order.
 */
using HidSharp;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MCP2221IO;
using MCP2221IO.Usb;
using Device = MCP2221IO.Device;
using System.Linq;
using System.Threading;

namespace I2CEvalKit2.model
{
    /// <summary>
    /// Pairs a controller index with a bus address. adopt and orphan track whether an I2C_Handler
    /// is currently using the board.
    /// </summary>
    public class I2C_DriverBoard {
        public int I2C_Controller { get; private set; }
        public I2cAddress I2C_Address { get; private set; }

        public bool Is_Connected { get; private set; }

        public I2C_DriverBoard(int controller, I2cAddress address) {
            I2C_Controller = controller;
            I2C_Address = address;
            Is_Connected = false;
        }

        internal void adopt() {
            Is_Connected = true;
        }

        internal void orphan() {
            Is_Connected = false;
        }

        public string to_string() {
            return I2C_Controller.ToString() + " " + I2C_Address.ToString() + "    " + I2C_Utility.I2C_Controllers[I2C_Controller].ToString();
        }
    }

    public static class I2C_Utility
    {
        public static List<Device>? I2C_Controllers { get; private set; }
        public static List<I2C_DriverBoard>? I2C_Drivers { get; private set; }

        public static void UpdateI2C() {
            // Both lists are replaced. Indices taken from the old lists no longer point at the
            // same entries, which is why ReaderHandler.Update_I2C refuses to rescan while any I2C
            // connection is open.
            I2C_Controllers = new List<Device>();
            I2C_Drivers = new List<I2C_DriverBoard>();

            var provider = BuildServiceProvider();
            foreach (var item in DeviceList.Local.GetHidDevices(vendorID: 0x04D8, productID: 0xDD))
            {
                var usbDevice = new HidSharpHidDevice(
                    (ILogger<IHidDevice>)provider.GetService(typeof(ILogger<IHidDevice>)),
                    item);

                Device i2cdevice = new Device((ILogger<IDevice>)provider.GetService(typeof(ILogger<IDevice>)), usbDevice);
                i2cdevice.Open();
                Thread.Sleep(50);
                I2C_Controllers.Add(i2cdevice);
                // This index is stored in each board found on this controller.
                int idx = I2C_Controllers.Count() - 1;

                var addresses = i2cdevice.I2cScanBus(false);
                foreach (var address in addresses)
                {
                    I2C_Drivers.Add(new I2C_DriverBoard(idx, address));
                }
            }
        }

        //conversion utilties
        public static short ParseInt(IList<byte> input)
        {
            // Uses the first 2 bytes; a shorter input throws.
            return BitConverter.ToInt16(input.ToArray());
        }

        public static List<byte> EncodeInt(short input)
        {
            return (BitConverter.GetBytes(input)).ToList();
        }

        public static float ParseFloat(IList<byte> input)
        {
            // Uses the first 4 bytes; a shorter input throws.
            return BitConverter.ToSingle(input.ToArray());
        }

        public static List<byte> EncodeFloat(float input)
        {
            return BitConverter.GetBytes(input).ToList();
        }


        #region MCP2221 LOGIC SECTION
        /// <summary>
        /// Only supplies the loggers that the HID and Device wrappers take. Each UpdateI2C call
        /// builds a new provider.
        /// </summary>
        private static ServiceProvider BuildServiceProvider() => new ServiceCollection()
            .AddLogging()
            .BuildServiceProvider();
        #endregion

    }
}
