/*
 * Keeps a static registry of open connections. Pumps and Connected_Ports are parallel lists:
 * Request_Connection appends to both, so a port name's index in Connected_Ports is its comID in
 * Pumps. Close_Connection sets slots to null instead of removing them, so the other IDs keep their
 * positions. Whether a port counts as available or connected depends only on whether its name is
 * in Connected_Ports. init starts a background loop that steps every I2C handler, and a timer that
 * refreshes COM_Ports each second.
 */
using System.ComponentModel.Design;
using System.Windows.Input;
using System.Windows;
using I2CEvalKit2.viewmodel;
using System.IO.Ports;
using System.Timers;
using System.Windows.Threading;

namespace I2CEvalKit2.model
{
    public static class ReaderHandler
    {
        private static bool isInit = false;
        public static List<Connection?> Pumps = new List<Connection?>();
        public static List<string> Connected_Ports = new List<string>();
        public static List<I2C_Connection> I2C_Drivers = new List<I2C_Connection>();
        public static List<COM_Connection> COM_Ports = new List<COM_Connection>();

        private static System.Timers.Timer timer = new System.Timers.Timer(1000);

        public static ICommand StopAll { get; private set; }

        public static void Update_I2C() {
            foreach (var driver in I2C_Drivers) {
                // Rescanning replaces I2C_Utility.I2C_Drivers, which open connections index by
                // driverID, so any open I2C connection stops the rescan.
                if (Connected_Ports.Contains(driver.name)) {
                    MessageBox.Show("Close All I2C Connections First!");
                    return;
                }
            }
            I2C_Utility.UpdateI2C();
            if(I2C_Utility.I2C_Drivers == null) {
                MessageBox.Show("An unexpected error occoured!");
                return;
            }
            
            I2C_Drivers = new List<I2C_Connection>();
            int idx = 0;
            foreach(var driver in I2C_Utility.I2C_Drivers) {
                // idx is the board's position in I2C_Utility.I2C_Drivers, so the two lists stay in
                // step.
                I2C_Drivers.Add(new I2C_Connection(idx));
                idx += 1;
            }
        }
        public static List<ConnectionType> GetPorts() {
            List<ConnectionType> ret = new List<ConnectionType>();
            foreach(var port in COM_Ports) {
                if (!Connected_Ports.Contains(port.name)) {
                    ret.Add(port);
                }
            }
            foreach(var driver in I2C_Drivers) {
                if (!Connected_Ports.Contains(driver.name)) {
                    ret.Add(driver);
                }
            }
            return ret;
        }

        public static List<ConnectionType> ConnectedPorts() {
            List<ConnectionType> ret = new List<ConnectionType>();
            foreach (var port in COM_Ports) {
                if (Connected_Ports.Contains(port.name)) {
                    ret.Add(port);
                }
            }
            foreach (var driver in I2C_Drivers) {
                if (Connected_Ports.Contains(driver.name)) {
                    ret.Add(driver);
                }
            }
            return ret;
        }

        public static void init() {
            // isInit makes repeated calls start the thread and timer only once.
            if (!isInit) {
                StopAll = new DelegateCommand(stopall);
                isInit = true;
                // This is a background thread, so it does not keep the process alive. It runs each
                // open I2C handler's step in turn. The lock on each Connection keeps
                // Close_Connection from closing or nulling a slot mid-step, and exceptions are swallowed so
                // one failing pump does not stop the others.
                new Thread(() => {
                    Thread.CurrentThread.IsBackground = true;
                    while (true)
                    {
                        // Pumps.Count is read on every pass, so newly added connections are picked
                        // up.
                        for (int i = 0; i < Pumps.Count; i++) {
                            try {
                                lock (Pumps[i]) {
                                    if (Pumps[i] != null && Pumps[i].connection is I2C_Handler) {
                                        ((I2C_Handler)Pumps[i].connection).do_read_step();
                                    }
                                }
                            }catch (Exception) { }
                        }
                    }
                }).Start();
                // Every second the serial port list is rebuilt from the port names currently
                // present, and published once filled.
                timer.Elapsed += (object s, ElapsedEventArgs e) => {
                    string[] portnames = SerialPort.GetPortNames();
                    // A fresh list is built and assigned whole, so readers see either the old list
                    // or the new one.
                    lock (COM_Ports) {
                        var ports = new List<COM_Connection>();
                        foreach (string portname in portnames)
                        {
                            ports.Add(new COM_Connection(portname));
                        }
                        COM_Ports = ports;
                    }
                };
                timer.Start();
            }
        }

        public static string[] Get_Ports() {
            List<string> ret = new List<string>();
            if(I2C_Drivers != null) {
                foreach (I2C_Connection driver in I2C_Drivers) {
                    ret.Add(driver.name);
                }
            }
            if(COM_Ports != null) {
                foreach (COM_Connection port in COM_Ports) {
                    ret.Add(port.name);
                }
            }
            return ret.ToArray();
        }

        public static ConnectionType? GetConnectionFromName(string name) {
            // I2C names are checked before COM names. If no name matches, a message box is shown
            // and null is returned.
            foreach (I2C_Connection conn in I2C_Drivers) {
                if(conn.name == name) {
                    return conn;
                }
            }
            foreach (COM_Connection conn in COM_Ports) {
                if(conn.name == name) {
                    return conn;
                }
            }

            MessageBox.Show("Connection name not found!");
            return null;
        }

        /// <summary>
        /// Returns the new comID (0 or more), -1 if the name is already connected, -3 on
        /// UnauthorizedAccessException, and -2 on any other exception.
        /// </summary>
        public static int Request_Connection(ConnectionType comport, EventHandler<StreamValuesReceivedArgs> NewStreamVals, Action disabel, Action closePort)
        {
            try
            {
                if (!Connected_Ports.Contains(comport.name))
                {
                    // The Connection is created before the name is added, so a constructor that
                    // throws leaves both lists unchanged. A Connection with SetupError set does
                    // not throw and is still added.
                    Pumps.Add(new Connection(comport, NewStreamVals, disabel, closePort));
                    Connected_Ports.Add(comport.name);
                    return (Pumps.Count - 1);
                }
                else {
                    return -1;
                }
            }
            catch (UnauthorizedAccessException) {
                return -3;
            }
            catch (Exception) {
                return -2;
            }
        }

        public static void stopall(object dummy) {
            foreach (Connection? comport in Pumps) {
                if (comport != null) {
                    comport.doDisable();
                }
            }
        }


        public static bool Close_Connection(int comID)
        {
            try
            {
                // port is captured first, because Close sets it to null. A slot that is out of
                // range or already null throws here, and the method returns false.
                ConnectionType? port = Pumps[comID].port;
                // Closing under the slot's lock waits for any do_read_step running on the polling
                // thread.
                lock (Pumps[comID]) { Pumps[comID].Close(); }
                if(port != null) {
                    Connected_Ports[GetComID(port.name)] = null;
                }
                if (port is I2C_Connection) {
                    // The board drops out of GetPorts and Get_Ports until the next Update_I2C, and
                    // later entries shift their GetI2CID positions.
                    I2C_Drivers.Remove((I2C_Connection)port);
                }
                lock (Pumps[comID])
                {
                    Pumps[comID] = null;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static int GetComID(string portName)
        {
            // Returns -1 when no connection with that name is open.
            return Connected_Ports.IndexOf(portName);
        }
        public static int GetI2CID(I2C_Connection conn)
        {
            return I2C_Drivers.IndexOf(conn);
        }
    }
}
