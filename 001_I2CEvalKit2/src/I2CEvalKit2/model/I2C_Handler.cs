/*
 * Drives one board on an MCP2221 I2C controller, where several boards can share one controller
 * Device. Each do_read_step call does three things in order: it serves at most one queued register
 * read, writes every setting whose Written flag is clear, then reads a streaming frame and raises
 * StreamValuesReceived. Every transfer locks the shared Device object, so transfers to boards on
 * the same controller never interleave. A failed transfer calls exceptionThrownDisconnect, which
 * asks ReaderHandler to close this connection. Reads send the register index plus 128 as a command
 * byte, then read 2 bytes for an int or 4 bytes for a float.
 */
using MCP2221IO;
using System.Linq;

namespace I2CEvalKit2.model
{
    public class I2C_Handler : ConnectionHandler
    {
        /// <summary>
        /// Static, so it is shared by every handler: while it is true, no handler's do_read_step
        /// does any work.
        /// </summary>
        public static bool I2C_is_blocked = false;

        public I2C_DriverBoard Driver;
        /// <summary>
        /// Filled by TriggerRead and drained by do_read_step or Do_All_Reads; every access except
        /// the count in SettingsLeftToRead happens under lock(Readlist).
        /// </summary>
        private Queue<BoardSetting> Readlist = new Queue<BoardSetting>();
        private bool do_service;
        /// <summary>
        /// Null until the first successful frame read. True means that frame was all zeros, and
        /// from then on values are read register by register.
        /// </summary>
        private bool? old_I2C_streaming_fallback;

        public override event EventHandler<StreamValuesReceivedArgs> StreamValuesReceived;
        public override BoardSettings Settings { get; internal set; }

        public override void Close()
        {
            // Clearing do_service makes later steps no-ops. The 30 ms pause lets a step already in
            // progress finish before the board is marked disconnected.
            do_service = false;
            Thread.Sleep(30);
            Driver.orphan();
        }

        public I2C_Handler(I2C_DriverBoard driver) {
            Driver = driver;
            Driver.adopt();
            Settings = new BoardSettings(false, 2);
            do_service = true;
        }

        public void do_read_step() {
            if (do_service && !I2C_is_blocked) {
                BoardSetting? readset = null;
                lock (Readlist) {
                    if (Readlist.Count > 0) {
                        readset = Readlist.Dequeue();
                    }
                }
                if (readset != null) {
                    // The value is stored on the Settings entry with the same Index, not on the
                    // queued object itself. First throws if no setting has that index, and the
                    // exception leaves this method.
                    BoardSetting queue_setting = Settings.AllSettings.Where(x => x.Index == readset.Index).First();
                    if (readset is BoardIntSetting) {
                        short val = readint(readset.Index);
                        ((BoardIntSetting)queue_setting).Value = val;
                    }
                    else if (readset is BoardFloatSetting) {
                        float val = readfloat(readset.Index);
                        ((BoardFloatSetting)queue_setting).Value = val;
                    }
                    // Raised only after the new value has been stored.
                    queue_setting.CallSettingRead();
                }
                // Each write buffer is the register index followed by the BitConverter bytes. For
                // example, int index 5 with value 300 (0x012C) becomes [5, 0x2C, 0x01] on a
                // little-endian machine.
                foreach (var setting in Settings.AllSettings) {
                    if (setting is BoardIntSetting) {
                        BoardIntSetting intSetting = (BoardIntSetting) setting;
                        if (!intSetting.Written && I2C_Utility.I2C_Controllers != null) {
                            List<byte> buf = new List<byte>();
                            buf.Add((byte)intSetting.Index);
                            buf.AddRange(I2C_Utility.EncodeInt(intSetting.Value));
                            try {
                                lock (I2C_Utility.I2C_Controllers[Driver.I2C_Controller])
                                {
                                    I2C_Utility.I2C_Controllers[Driver.I2C_Controller].I2cWriteData(Driver.I2C_Address, buf);
                                }
                                // Written is set only after a successful write, so a failed write
                                // leaves the flag clear.
                                intSetting.Written = true;
                            }catch(Exception e) {
                                exceptionThrownDisconnect();
                            }
                        }
                    }
                    else if (setting is BoardFloatSetting) {
                        BoardFloatSetting floatSetting = (BoardFloatSetting)setting;
                        if (!floatSetting.Written && I2C_Utility.I2C_Controllers != null) {
                            List<byte> buf = new List<byte>();
                            buf.Add((byte)floatSetting.Index);
                            buf.AddRange(I2C_Utility.EncodeFloat((float)floatSetting.Value));
                            try {
                                lock (I2C_Utility.I2C_Controllers[Driver.I2C_Controller])
                                {
                                    I2C_Utility.I2C_Controllers[Driver.I2C_Controller].I2cWriteData(Driver.I2C_Address, buf);
                                }
                                floatSetting.Written = true;
                            }catch(Exception e) {
                                exceptionThrownDisconnect();
                            }
                        }
                    }
                }
                // Exceptions from the frame read or from subscribers are swallowed, so the step
                // still completes.
                if (StreamValuesReceived != null && I2C_Utility.I2C_Controllers != null) {
                    try {
                        StreamValuesReceived(this,Read_Streaming_Mode());
                    }catch(Exception e) {

                    }
                }
            }
        }

        public short readint(int addr) {
            if(I2C_Utility.I2C_Controllers != null) {
                // For example, register 6 sends command byte 134, then 2 bytes are read back and
                // parsed as a short.
                int addr_ = addr + 128;
                // The command write and the read stay under one lock, so no other transfer on this
                // controller can fall between them.
                lock (I2C_Utility.I2C_Controllers[Driver.I2C_Controller]){
                    try {
                        I2C_Utility.I2C_Controllers[Driver.I2C_Controller].I2cWriteData(Driver.I2C_Address, new List<byte>() { (byte)addr_ });
                    }catch(Exception e) {
                        exceptionThrownDisconnect();
                        // On any failure 0 is returned, which looks the same as a real zero
                        // reading.
                        return 0;
                    }
                    try {
                        var data = I2C_Utility.I2C_Controllers[Driver.I2C_Controller].I2cReadData(Driver.I2C_Address, 2);
                        return I2C_Utility.ParseInt(data);
                    }catch(Exception e) {
                        exceptionThrownDisconnect();
                        return 0;
                    }
                }
            }
            return 0;
        }

        public float readfloat(int addr) {
            if (I2C_Utility.I2C_Controllers != null)
            {
                // Same scheme as readint, but 4 bytes are read back and parsed as a float.
                int addr_ = addr + 128;
                lock (I2C_Utility.I2C_Controllers[Driver.I2C_Controller])
                {
                    try
                    {
                        I2C_Utility.I2C_Controllers[Driver.I2C_Controller].I2cWriteData(Driver.I2C_Address, new List<byte>() { (byte)addr_ });
                    }
                    catch (Exception e) {
                        exceptionThrownDisconnect();
                        return 0f;
                    }
                    try {
                        var data = I2C_Utility.I2C_Controllers[Driver.I2C_Controller].I2cReadData(Driver.I2C_Address, 4);
                        return I2C_Utility.ParseFloat(data);
                    }
                    catch (Exception e) {
                        exceptionThrownDisconnect();
                        return 0f;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Frame layout: byte 0 is the enable flag; bytes 2–5 volts; 6–9 milliAmps; 10–11 drive
        /// frequency as a short; 12–15 analogPot; 16–19 pressure; 20–23 analogIn; 24–27 flow; byte
        /// 28 is a checksum over bytes 0–27. milliWatts is not sent but computed as volts ×
        /// milliAmps.
        /// </summary>
        public StreamValuesReceivedArgs Read_Streaming_Mode()
        {
            var output = new StreamValuesReceivedArgs();
            if (I2C_Utility.I2C_Controllers != null)
            {
                if (old_I2C_streaming_fallback == null || !((bool)old_I2C_streaming_fallback))
                {
                    bool has_I2C_data = false;
                    IList<byte>? data = null;
                    lock (I2C_Utility.I2C_Controllers[Driver.I2C_Controller])
                    {
                        try
                        {
                            // A single 29-byte read with no command byte, unlike the per-register
                            // reads.
                            data = I2C_Utility.I2C_Controllers[Driver.I2C_Controller].I2cReadData(Driver.I2C_Address, 29);
                            has_I2C_data = true;
                        }
                        catch (Exception e)
                        {
                            exceptionThrownDisconnect();
                            output.receivedTime = DateTime.Now;
                            output.enabled = false;
                            output.volts = 0;
                            output.milliAmps = 0;
                            output.milliWatts = 0;
                            output.driveFrequencyHz = 0;
                            output.analogPot = 0;
                            output.pressure = 0;
                            output.analogIn = 0;
                            output.flowMlPerMin = 0;
                            return output;
                        }
                    }
                    if (has_I2C_data && data != null)
                    {
                        byte[] allData = data.ToArray();

                        // Decided once, on the first frame read: if all 29 bytes OR together to
                        // zero, fallback mode is used for every later call.
                        if (old_I2C_streaming_fallback == null)
                        {
                            byte testRead = 0;
                            foreach (var d in allData)
                            {
                                testRead |= d;
                            }
                            old_I2C_streaming_fallback = (testRead == 0);
                        }
                        // byte addition wraps, so the checksum is the sum mod 256. For example,
                        // bytes summing to 300 must be followed by 44.
                        byte sum = 0;
                        for (int i = 0; i < 28; i++) {
                            sum += allData[i];
                        }
                        if (sum == allData[28])
                        {
                            output.receivedTime = DateTime.Now;
                            output.enabled = allData[0] == 1;
                            output.volts = BitConverter.ToSingle(allData, 2);
                            output.milliAmps = BitConverter.ToSingle(allData, 6);
                            output.milliWatts = output.volts * output.milliAmps;
                            output.driveFrequencyHz = BitConverter.ToInt16(allData, 10);
                            output.analogPot = BitConverter.ToSingle(allData, 12);
                            output.pressure = BitConverter.ToSingle(allData, 16);
                            output.analogIn = BitConverter.ToSingle(allData, 20);
                            output.flowMlPerMin = BitConverter.ToSingle(allData, 24);
                        }
                        else
                        {
                            // A checksum mismatch yields an all-zero frame with enabled false;
                            // nothing is retried.
                            output.receivedTime = DateTime.Now;
                            output.enabled = false;
                            output.volts = 0;
                            output.milliAmps = 0;
                            output.milliWatts = 0;
                            output.driveFrequencyHz = 0;
                            output.analogPot = 0;
                            output.pressure = 0;
                            output.analogIn = 0;
                            output.flowMlPerMin = 0;
                        }
                    }
                    else {
                        return output;
                    }
                }
                else
                {
                    // Fallback makes eight separate register reads, each taking the controller
                    // lock on its own, so the values can come from different moments.
                    output.receivedTime = DateTime.Now;
                    output.enabled = readint(0) == 1;
                    output.volts = readfloat(3);
                    output.milliAmps = readfloat(4);
                    output.milliWatts = output.volts * output.milliAmps;
                    output.driveFrequencyHz = readint(6);
                    output.analogPot = readfloat(7);
                    output.pressure = readfloat(39);
                    output.analogIn = readfloat(9);
                    output.flowMlPerMin = readfloat(32);
                }
            }

            return output;
        }

        private void exceptionThrownDisconnect() {
            // GetComID returns the index of this name in Connected_Ports, which is also the Pumps
            // slot. The slot is found only if the connection was registered under exactly this
            // name.
            ReaderHandler.Close_Connection(ReaderHandler.GetComID("I2C : " + Driver.I2C_Controller.ToString() + " - " + Driver.I2C_Address.Value.ToString()));
        }

        /// <summary>
        /// Unlike the step loop, a failure here only returns false; it does not disconnect and does
        /// not touch any Written flag.
        /// </summary>
        public bool writefloat(int addr, float value) {
            bool ret;
            if (I2C_Utility.I2C_Controllers != null) {
                try {
                    List<byte> buf = new List<byte>();
                    buf.Add((byte)addr);
                    buf.AddRange(I2C_Utility.EncodeFloat(value));
                    lock (I2C_Utility.I2C_Controllers[Driver.I2C_Controller])
                    {
                        I2C_Utility.I2C_Controllers[Driver.I2C_Controller].I2cWriteData(Driver.I2C_Address, buf);
                    }
                    ret = true;
                }catch(Exception e) {
                    ret = false;
                }
            }
            else
            {
                return false;
            }
            return ret;
        }

        public bool writeint(int addr, int value)
        {
            bool ret;
            if (I2C_Utility.I2C_Controllers != null)
            {
                try
                {
                    List<byte> buf = new List<byte>();
                    buf.Add((byte)addr);
                    // value is cast to short, so values outside the short range wrap.
                    buf.AddRange(I2C_Utility.EncodeInt((short)value));
                    lock (I2C_Utility.I2C_Controllers[Driver.I2C_Controller])
                    {
                        I2C_Utility.I2C_Controllers[Driver.I2C_Controller].I2cWriteData(Driver.I2C_Address, buf);
                    }
                    ret = true;
                }
                catch (Exception e)
                {
                    ret = false;
                }
            }
            else
            {
                return false;
            }
            return ret;
        }

        public override void ReadAll()
        {
            // Only queues the reads; they run later, one per step or all at once through
            // Do_All_Reads.
            foreach (var setting in Settings.AllSettings) {
                if(setting != Settings.EnableStreamMode) {
                    try {
                        TriggerRead(setting);
                    } catch(Exception) { }
                }
            }
        }

        /// <summary>
        /// Runs the queued reads directly, and empties the queue, while I2C_is_blocked keeps every
        /// handler's step loop out.
        /// </summary>
        public bool Do_All_Reads() {
            try
            {
                I2C_is_blocked = true;
                lock (Readlist)
                {
                    // The reads run while the Readlist lock is held, so TriggerRead blocks until
                    // they finish.
                    foreach (var readset in Readlist)
                    {
                        if (readset != null)
                        {
                            BoardSetting queue_setting = Settings.AllSettings.Where(x => x.Index == readset.Index).First();
                            if (readset is BoardIntSetting)
                            {
                                short val = readint(readset.Index);
                                ((BoardIntSetting)queue_setting).Value = val;
                            }
                            else if (readset is BoardFloatSetting)
                            {
                                float val = readfloat(readset.Index);
                                ((BoardFloatSetting)queue_setting).Value = val;
                            }
                            queue_setting.CallSettingRead();
                        }
                    }
                    // If a read throws first, the catch skips this Clear, and every entry stays
                    // queued, including those already read.
                    Readlist.Clear();
                }
                I2C_is_blocked = false;
                return true;
            } catch {
                I2C_is_blocked = false;
                return false;
            }
        }

        public override void TriggerRead(BoardSetting setting)
        {
            lock (Readlist) { Readlist.Enqueue(setting); }
        }
     
        public int SettingsLeftToRead() {
            // Read without the lock, so the count is only a snapshot.
            return Readlist.Count;
        }
    }
}
