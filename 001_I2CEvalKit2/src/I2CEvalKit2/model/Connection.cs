/*
 * Wraps one open link to a board: it picks an I2C_Handler for an I2C_Connection or a SerialReader
 * for a COM_Connection, and pushes every StreamValuesReceived event into a JitterBuffer. The
 * buffer releases the values to the caller's NewStreamVals handler at a smoothed rate.
 */
using System.Windows;
using System.Windows.Threading;

namespace I2CEvalKit2.model
{
    public class Connection
    {
        public bool SetupError;
        public ConnectionHandler? connection { get; private set; }
        public JitterBuffer<StreamValuesReceivedArgs> Buffer { get; private set; }
        public ConnectionType port { get; private set; }
        public Action doDisable { get; private set; }
        public Action doClose { get; private set; }

        public Connection(ConnectionType conn, EventHandler<StreamValuesReceivedArgs> NewStreamVals, Action disabel, Action closePort)
        {
            port = conn;
            // driverID indexes I2C_Utility.I2C_Drivers, so UpdateI2C must already have filled that
            // list.
            if (conn is I2C_Connection) {
                connection = new I2C_Handler(I2C_Utility.I2C_Drivers[((I2C_Connection)conn).driverID]);
            }
            else if (conn is COM_Connection) {
                connection = new SerialReader(((COM_Connection) conn).comPort);
            }
            else {
                // Returns before the actions and Buffer are set, so only SetupError marks this
                // object as unusable.
                MessageBox.Show("A Port Name Error Occoured!");
                connection = null;
                SetupError = true;
                return;
            }
            doDisable = disabel;
            doClose = closePort;
            // 62 Hz with 0.1 s of buffering gives a target length of 6.2, so release starts once 7
            // items are queued.
            Buffer = new JitterBuffer<StreamValuesReceivedArgs>(62, 0.1);
            connection.StreamValuesReceived += (s, e) => {
                // After Close clears Buffer, late events are dropped here.
                if(Buffer != null) {
                    Buffer.Add(e);
                }
            };
            Buffer.ItemReleased += NewStreamVals;
        }

        public void Close() {
            // The caller's close action runs before the handler is closed.
            doClose();
            connection.Close();
            connection = null;
            Buffer = null;
            port = null;
        }
    }
}
