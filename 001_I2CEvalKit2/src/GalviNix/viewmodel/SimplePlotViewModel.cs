/*
 * Plots live pump data streamed from a serial port. Connect creates a SerialReader whose stream
 * events go into a JitterBuffer, and each item the buffer releases adds one point to every plot
 * series, which are trimmed to a sliding window. A one-second timer refreshes the list of port
 * names for the port selector. The UI sees target power as a base-10 exponent on input but as a
 * linear milliwatt value on output.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Timers;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using I2CEvalKit2.model;
using LiveCharts.Geared;
using LiveCharts.Configurations;

namespace GalviNix.viewmodel
{
    /// <summary>
    /// Plots the last five seconds of streamed pump values and forwards UI commands and settings to
    /// the serial reader; Reader is null until Connect succeeds, so Enabled and TargetPower throw
    /// before then, and the commands do nothing.
    /// </summary>
    public class SimplePlotViewModel : ObservableObject
    {
        /// <summary>
        /// Members for plot data
        /// </summary>
        public GearedValues<double> PressurePlot { get; private set; }
        public GearedValues<double> TargetPowerPlot { get; private set; }
        public GearedValues<double> MeasuredPowerPlot { get; private set; }
        public GearedValues<double> FrequencyPlot { get; private set; }

        /// <summary>
        /// Commands bindable in UI
        /// </summary>
        public ICommand StartStopPump { get; private set; }
        public ICommand Connect { get; private set; }
        public ICommand SetTargetPowerFromString { get; private set; }

        public bool Enabled
        { get {return Reader.Settings.Enabled.Value == 1; }
          set { Reader.Settings.Enabled.Value = (short)(value ? 1 : 0); RaisePropertyChangedEvent("Enabled"); }
        }

        public double TargetPower
        {
            get {return Reader.Settings.SetVal.Value; }
            // The setter takes an exponent and stores ten to that power, while the getter returns
            // the stored linear value: setting 2 stores 100 and shows "100.00 mW", and setting 0
            // stores 1.
            set { Reader.Settings.SetVal.Value = Math.Pow(10, value); RaisePropertyChangedEvent("TargetPower"); TargetPowerString = string.Format("{0:0.00} mW", TargetPower); }
        }

        private string targetPowerString;
        public string TargetPowerString
        {
            get { return targetPowerString; }
            set { targetPowerString = value; RaisePropertyChangedEvent("TargetPowerString"); }
        }

        private string[] comPorts; 
        public string[] ComPorts
        {
            get { return comPorts; }
            set { comPorts = value;  RaisePropertyChangedEvent("ComPorts"); }
        }

        private string selectedComPort;
        public string SelectedComPort
        {
            get { return selectedComPort; }
            set { selectedComPort = value; RaisePropertyChangedEvent("SelectedComPort"); }
        }

        private SerialReader Reader;

        private JitterBuffer<StreamValuesReceivedArgs> Buffer;

        private System.Timers.Timer timer = new System.Timers.Timer(1000);

        public CartesianMapper<double> ChartMapper { get; private set; }

        public SimplePlotViewModel()
        {

            PressurePlot = new GearedValues<double>();
            TargetPowerPlot = new GearedValues<double>();
            MeasuredPowerPlot = new GearedValues<double>();
            FrequencyPlot = new GearedValues<double>();


            // X is the sample index divided by 125, matching the 125 samples per second in the
            // window length, so index 250 plots at x = 2.0.
            ChartMapper = LiveCharts.Configurations.Mappers.Xy<double>()
                                         .X((value, index) => index / 125.0)
                                         .Y(value => value);

            StartStopPump = new DelegateCommand(startStopPump);
            Connect = new DelegateCommand(connectToComPort);
            SetTargetPowerFromString = new DelegateCommand(setTargetPowerFromString);

            // Elapsed runs on a thread-pool thread, so the port names are read there and assigned
            // on the dispatcher, where the change notification reaches the bound view.
            timer.Elapsed += (s, e) =>
            {
                // Need to invoke on app thread as these tehnically are coming in on another thread
                var ports = SerialPort.GetPortNames();
                Application.Current.Dispatcher.Invoke(
                new Action(() => { ComPorts = ports; }), DispatcherPriority.Background);
            };

            timer.Start();
        }

        /// <summary>
        /// Runs once per item released by the buffer. TargetPowerPlot records the current setpoint
        /// at that moment, not a streamed value.
        /// </summary>
        private void NewStreamVals(object sender, StreamValuesReceivedArgs e)
        {
            PressurePlot.Add(e.pressure);
            TargetPowerPlot.Add(TargetPower);
            MeasuredPowerPlot.Add(e.milliWatts);
            FrequencyPlot.Add(e.driveFrequencyHz);

            // Sliding window
            const int maxPlotLength = 5 * 125; // 5 sec
            // Each series grows by exactly one per call, so removing one item caps each series at
            // 625 points, the last five seconds.
            if (PressurePlot.Count() > maxPlotLength)
            {
                PressurePlot.RemoveAt(0);
            }

            if (TargetPowerPlot.Count() > maxPlotLength)
            {
                TargetPowerPlot.RemoveAt(0);
            }

            if (MeasuredPowerPlot.Count() > maxPlotLength)
            {
                MeasuredPowerPlot.RemoveAt(0);
            }

            if (FrequencyPlot.Count() > maxPlotLength)
            {
                FrequencyPlot.RemoveAt(0);
            }
        }

        private void startStopPump(object dummy)
        {
            if (Reader == null)
                return;
            Enabled = !Enabled;
        }

        private void connectToComPort(object dummy)
        {
            if (SelectedComPort == null)
                return;

            // The previous reader is closed before a new one replaces it when the user reconnects.
            Reader?.Close();
            Reader = new SerialReader(SelectedComPort);

            // Set the pump to a safe state - not enabled, and 1 mW target (log scale 0)
            Enabled = false;
            TargetPower = 0;

            // Each connection gets a fresh buffer, and reader events reach the plots only through
            // it.
            Buffer = new JitterBuffer<StreamValuesReceivedArgs>(125, 0.100);

            Reader.StreamValuesReceived += (s, e) =>
            { Buffer.Add(e); };

            Buffer.ItemReleased += NewStreamVals;
        }

        private void setTargetPowerFromString(object dummy)
        {
            if (Reader == null)
                return;
            // Only the first unsigned number is used, so "12.5 mW" gives 12.5, log10 gives about
            // 1.097, and TargetPower stores 12.5 again and rewrites the text as "12.50 mW". A
            // minus sign is ignored, so "-3" becomes 3. An input of "0" gives negative infinity,
            // and ten to that power stores 0.
            var match = Regex.Match(TargetPowerString, @"(\d+\.?\d*)");
            if (match.Success)
            {
                TargetPower = Math.Log10(Double.Parse(match.Captures[0].Value));
            }
            else
                TargetPowerString = "";

        }
    }
}
