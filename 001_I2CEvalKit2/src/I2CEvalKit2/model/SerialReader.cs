/*
 * Talks to the board over a serial port at 115200 baud with text commands: "#W<index>,<value>"
 * writes a setting and "#R<index>" requests one. A background thread started by the constructor
 * keeps sending every setting in Settings.AllSettings whose Written flag is false, while ReadAll
 * and TriggerRead send requests. SerialDataReceived assembles incoming characters into lines
 * starting "#R", "#W" or "#S" and hands them to ProcessResponse. Read replies update the matching
 * setting and mark it written; stream lines are checksum-checked and raised through
 * StreamValuesReceived. Every write to the port takes a lock on sp.
 */
using System;
using System.Linq;
using System.IO.Ports;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace I2CEvalKit2.model
{
    /// <summary>
    /// One decoded "#S" stream line; receivedTime is the host's clock at parse time, milliWatts is
    /// computed rather than received, and flowMlPerMin stays 0 when the line has only eight fields.
    /// </summary>
    public class StreamValuesReceivedArgs : EventArgs
    {
        public DateTime receivedTime;
        public bool enabled;
        public double volts;
        public double milliAmps;
        public double milliWatts;
        public double driveFrequencyHz;
        public double analogPot;
        public double pressure;
        public double analogIn;
        public double flowMlPerMin;
    }

    public class SerialReader : ConnectionHandler
    {
        /// <summary>
        /// Also serves as the lock object, so the writer thread and TriggerRead never interleave
        /// commands on the port.
        /// </summary>
        SerialPort sp;

        public override event EventHandler<StreamValuesReceivedArgs>? StreamValuesReceived;

        // Connected board settings (in practice have to make a copy for a given plot in order
        // to recall the values the board had when the plot was taken)
        public override BoardSettings Settings { get; internal set; }

        /// <summary>
        /// Kept across calls because a single line can arrive split over several DataReceived
        /// events.
        /// </summary>
        private ReceiveState state;
        // Temporary buffer to hold incoming serial characters
        private string rxBuf;

        private enum ReceiveState
        {
            WAITING_FOR_START,
            WAITING_FOR_RESPONSE_TYPE,
            WAITING_FOR_NEWLINE
        }

        /// <summary>
        /// The port is opened before the writer thread starts, so if Open throws the constructor
        /// fails and no thread is left running.
        /// </summary>
        public SerialReader(string comPort)
        {
            Settings = new BoardSettings(false);
            state = ReceiveState.WAITING_FOR_START;
            sp = new SerialPort(comPort, 115200);
            // Use NewLine character as delimiter
            sp.NewLine = "\n";
            sp.DataReceived += SerialDataReceived;
            sp.Open();

            // Create background task ensure setting commands are sent at a pace that the board side can handle
            new Thread(() =>
            {
                // As a background thread it does not keep the process alive after the foreground
                // threads exit.
                Thread.CurrentThread.IsBackground = true;
                // The loop ends once the port is closed. A setting is marked written before its
                // command is made, so a change made meanwhile is sent on the next sweep. Each sent
                // setting is followed by a 50 ms pause, and each sweep by 10 ms.
                while (sp.IsOpen)
                {
                    foreach (BoardSetting s in Settings.AllSettings)
                    {
                        if (s is BoardIntSetting)
                        {
                            BoardIntSetting i = (BoardIntSetting)s;
                            if (!i.Written)
                            {
                                i.Written = true;
                                string cmd = String.Format("#W{0},{1}", i.Index, i.Value);
                                // IsOpen is checked again inside the lock because Close can run
                                // between the loop test and the write.
                                lock (sp) { if (sp.IsOpen) { sp.WriteLine(cmd); } }
                                Thread.Sleep(50);
                            }
                        }
                        else if (s is BoardFloatSetting)
                        {
                            BoardFloatSetting f = (BoardFloatSetting)s;
                            if (!f.Written)
                            {
                                f.Written = true;
                                // Invariant culture keeps a dot as the decimal mark; for example
                                // index 19 with Value 12.5 is sent as "#W19,12.5000".
                                String cmd = String.Format(CultureInfo.InvariantCulture, "#W{0},{1:F4}", f.Index, f.Value);
                                Console.WriteLine(cmd);
                                lock (sp) { if (sp.IsOpen) { sp.WriteLine(cmd); } }
                                Thread.Sleep(50);
                            }
                        }
                    }

                    Thread.Sleep(10);
                }
            }).Start();
        }

        /// <summary>
        /// Once the port is closed the writer loop stops at its next IsOpen test, and later
        /// commands are skipped by their IsOpen checks.
        /// </summary>
        public override void Close()
        {
            sp.Close();
        }

        /// <summary>
        /// Blocks the calling thread: 31 requests at 50 ms each plus the final 1200 ms wait take
        /// about 2.75 s. Replies are applied meanwhile by SerialDataReceived, not returned here.
        /// </summary>
        public override void ReadAll()
        {
            foreach (BoardSetting s in Settings.AllSettings)
            {
                // Important - this particular setting is not idempotent so don't read it back!
                if (s == Settings.EnableStreamMode) continue;
                TriggerRead(s);
                Thread.Sleep(50);
            }
            Thread.Sleep(1200);
        }

        public override void TriggerRead(BoardSetting setting)
        {
            String cmd = String.Format("#R{0}", setting.Index);
            lock (sp) { if (sp.IsOpen) { sp.WriteLine(cmd); } }
            // ReadInitiated runs even when the port was closed and nothing was sent.
            setting.ReadInitiated();
        }

        /// <summary>
        /// Raised by SerialPort on a secondary thread. Characters before a '#' are dropped. After
        /// '#' the next character must be R, W or S, and the rest is collected up to and including
        /// "\n".
        /// </summary>
        void SerialDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            String s = sp.ReadExisting();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (state)
                {
                    case ReceiveState.WAITING_FOR_START:
                        if (c == '#') { rxBuf = c.ToString(); state = ReceiveState.WAITING_FOR_RESPONSE_TYPE; }
                        break;
                    case ReceiveState.WAITING_FOR_RESPONSE_TYPE:
                        // Any other character discards the start and is not re-examined, so
                        // "##R5,1\n" is lost entirely: the second '#' resets the state and the
                        // following "R" is ignored while waiting for a '#'.
                        if (c == 'R' || c == 'W' || c == 'S') { rxBuf += c.ToString(); state = ReceiveState.WAITING_FOR_NEWLINE; }
                        else { state = ReceiveState.WAITING_FOR_START; }
                        break;
                    case ReceiveState.WAITING_FOR_NEWLINE:
                        // A '#' here is appended like any other character rather than starting a
                        // new line.
                        rxBuf += c.ToString();
                        if (c == '\n')
                        {
                            // All lines should end with Check Sum followed by newline
                            ProcessResponse(rxBuf); state = ReceiveState.WAITING_FOR_START;
                        }
                        else if (rxBuf.Count() > 100)
                        {
                            // Abandons the line once it passes 100 characters; what follows is
                            // skipped until the next '#'.
                            state = ReceiveState.WAITING_FOR_START;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// line always holds R, W or S at index 1, because SerialDataReceived only builds such
        /// lines.
        /// </summary>
        private void ProcessResponse(string line)
        {
            switch (line[1])
            {
                // The pattern needs the newline right after the number, so a reply ending "\r\n"
                // or a value in exponent form does not match and is ignored; values like "-12.5"
                // or "7" match.
                case 'R': Regex rRegex = new Regex(@"#R(\d+),(-?\d+\.?\d*)\n");
                    Match rMatch = rRegex.Match(line);
                    if (rMatch.Success)
                    {
                        int index = Int32.Parse(rMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                        Single value = Single.Parse(rMatch.Groups[2].Value, CultureInfo.InvariantCulture);
                        // A reply for an index not in AllSettings is ignored; if two settings
                        // shared an index only the first would be updated.
                        var filtSettings = Settings.AllSettings.Where(x => x.Index == index).ToList();
                        if (filtSettings.Count == 0) break;
                        BoardSetting setting = filtSettings.First();

                        // Marking Written true stops the writer thread from sending the just-read
                        // value back. For an int setting the cast truncates toward zero, so a
                        // reply of 12.7 stores 12. A setting of neither type keeps its value, but
                        // CallSettingRead still runs.
                        if (setting is BoardFloatSetting)
                        {
                            ((BoardFloatSetting)setting).Value = value;
                            ((BoardFloatSetting)setting).Written = true;
                        }
                        else if (setting is BoardIntSetting)
                        {
                            ((BoardIntSetting)setting).Value = (Int16)value;
                            ((BoardIntSetting)setting).Written = true;
                        }

                        setting.CallSettingRead();
                    }
                    break;
                // Write acknowledgements are accepted and ignored.
                case 'W':
                    break;
                case 'S':
                    // Dropping "#S" leaves the comma-separated fields; the last one still carries
                    // "\n", which Int32.Parse accepts as trailing white space. Nine fields include
                    // flow, eight do not, and any other count is dropped without notice.
                    String[] split = line.Substring(2).Split(',');
                    if (split.Count() == 9)
                    {
                        try
                        {
                            StreamValuesReceivedArgs e = new StreamValuesReceivedArgs();
                            e.receivedTime = DateTime.Now;
                            e.enabled = Equals(split[0], "1");
                            e.volts = Double.Parse(split[1], CultureInfo.InvariantCulture);
                            e.milliAmps = Double.Parse(split[2], CultureInfo.InvariantCulture);
                            // For example 5 V at 20 mA gives 100 mW.
                            e.milliWatts = e.volts * e.milliAmps;
                            e.driveFrequencyHz = Double.Parse(split[3], CultureInfo.InvariantCulture);
                            e.analogPot = Double.Parse(split[4], CultureInfo.InvariantCulture);
                            e.pressure = Double.Parse(split[5], CultureInfo.InvariantCulture);
                            e.analogIn = Double.Parse(split[6], CultureInfo.InvariantCulture);
                            e.flowMlPerMin = Double.Parse(split[7], CultureInfo.InvariantCulture);

                            // Verify the checksum - mask with 256 to match the limited data size on the board
                            String chkSumString = "#S" + split[0] + "," + split[1] + "," + split[2] + "," + split[3] + "," + split[4] + "," + split[5] + "," + split[6] + "," + split[7] + ",";
                            // The rebuilt text is the line as received up to and including the
                            // comma before the checksum. Its ASCII byte sum is taken mod 256, so a
                            // sum of 1000 must match a sent 232. The event is raised only after
                            // this passes; a parse failure or a mismatch both land in the catch,
                            // which just logs.
                            int sentCheckSum = Int32.Parse(split[8], CultureInfo.InvariantCulture);
                            int actualCheckSum = Encoding.ASCII.GetBytes(chkSumString).Sum(x => x) % 256;
                            if (sentCheckSum != actualCheckSum) throw new System.Exception("Streamed values checksum doesn't match");

                            StreamValuesReceived?.Invoke(this, e);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.ToString());
                            Console.WriteLine(line);
                        }
                    }
                    else if (split.Count() == 8)
                    {
                        try
                        {
                            StreamValuesReceivedArgs e = new StreamValuesReceivedArgs();
                            e.receivedTime = DateTime.Now;
                            e.enabled = Equals(split[0], "1");
                            e.volts = Double.Parse(split[1], CultureInfo.InvariantCulture);
                            e.milliAmps = Double.Parse(split[2], CultureInfo.InvariantCulture);
                            e.milliWatts = e.volts * e.milliAmps;
                            e.driveFrequencyHz = Double.Parse(split[3], CultureInfo.InvariantCulture);
                            e.analogPot = Double.Parse(split[4], CultureInfo.InvariantCulture);
                            e.pressure = Double.Parse(split[5], CultureInfo.InvariantCulture);
                            e.analogIn = Double.Parse(split[6], CultureInfo.InvariantCulture);

                            // Verify the checksum - mask with 256 to match the limited data size on the board
                            String chkSumString = "#S" + split[0] + "," + split[1] + "," + split[2] + "," + split[3] + "," + split[4] + "," + split[5] + "," + split[6] + ",";
                            // In the eight-field form the checksum is the eighth field and
                            // flowMlPerMin is left at 0.
                            int sentCheckSum = Int32.Parse(split[7], CultureInfo.InvariantCulture);
                            int actualCheckSum = Encoding.ASCII.GetBytes(chkSumString).Sum(x => x) % 256;
                            if (sentCheckSum != actualCheckSum) throw new System.Exception("Streamed values checksum doesn't match");

                            StreamValuesReceived?.Invoke(this, e);
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.ToString());
                            Console.WriteLine(line);
                        }
                    }
                    break;
            }
        }
    }
}
