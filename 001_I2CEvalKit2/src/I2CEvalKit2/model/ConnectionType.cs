namespace I2CEvalKit2.model
{
    /// <summary>
    /// A link a pump can be reached over; name is the key ReaderHandler registers it under.
    /// </summary>
    public abstract class ConnectionType
    {
        public string name { get; protected set; } = "";
    }

    /// <summary>
    /// A serial port, named by the port.
    /// </summary>
    public class COM_Connection : ConnectionType
    {
        public string comPort { get; private set; }

        public COM_Connection(string comPort)
        {
            this.comPort = comPort;
            name = comPort;
        }
    }

    /// <summary>
    /// A board behind a USB-to-I2C bridge: driverID is its position in I2C_Utility.I2C_Drivers.
    /// The name is the key I2C_Handler closes the connection by.
    /// </summary>
    public class I2C_Connection : ConnectionType
    {
        public int driverID { get; private set; }

        public I2C_Connection(int driverID)
        {
            this.driverID = driverID;
            I2C_DriverBoard driver = I2C_Utility.I2C_Drivers![driverID];
            name = "I2C : " + driver.I2C_Controller.ToString() + " - " + driver.I2C_Address.Value.ToString();
        }
    }
}
