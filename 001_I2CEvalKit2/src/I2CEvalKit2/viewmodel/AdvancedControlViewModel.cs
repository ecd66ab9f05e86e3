/*
 * Backs one pump tab of a WPF view: it connects the tab to a board through ReaderHandler, exposes
 * the board's registers as bindable properties, and plots and logs the values the board streams.
 * connectToComPort stores the slot number ReaderHandler returns in comID. The board-backed
 * properties reach the board through Reader, which looks that slot up on each access, so they fall
 * back to defaults or do nothing until a connection succeeds and again after connectionClosed
 * resets comID. Streamed samples arrive in NewStreamVals, which updates the analog sources,
 * appends to the log while logging is on and adds the samples to the plots in batches of six. A
 * one-second timer refreshes the port list and polls the board's error code, whose handler fills
 * DriveError.
 */
using LiveCharts;
using LiveCharts.Configurations;
using LiveCharts.Geared;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using I2CEvalKit2.model;

namespace I2CEvalKit2.viewmodel
{
    public class AdvancedControlViewModel : ObservableObject
    {

        /// <summary>
        /// Unit label for the set value. updateManualUnits rewrites it from the control mode and
        /// the PID input, so "mW" holds only until the first connect or mode change.
        /// </summary>
        private string manualUnits = "mW";

        /// <summary>
        /// Each series holds one field of the streamed samples. NewStreamVals appends to it in
        /// batches and trims it to plotSamples points, so it always shows the latest window.
        /// </summary>
        public GearedValues<double> PowerPlot { get; private set; }
        public GearedValues<double> VoltagePlot { get; private set; }
        public GearedValues<double> CurrentPlot { get; private set; }
        public GearedValues<double> DriveFrequency { get; private set; }
        public GearedValues<double> PotentiometerPlot { get; private set; }
        public GearedValues<double> PressurePlot { get; private set; }
        public GearedValues<double> AnalogInPlot { get; private set; }

        public GearedValues<double> FlowPlot { get; private set; }

        /// <summary>
        /// Maps a combo box index to a board source: 0 Manual, 1 Dial, 2 AnalogIn. The getters use
        /// IndexOf on this array, so a board source not listed here comes back as index -1.
        /// </summary>
        private BoardSourceSetting.Sources[] powerControlModeLookup = {BoardSourceSetting.Sources.Manual, BoardSourceSetting.Sources.Dial, BoardSourceSetting.Sources.AnalogIn };
        private BoardSourceSetting.Sources[] pidSetpointModeLookup = { BoardSourceSetting.Sources.Manual, BoardSourceSetting.Sources.Dial, BoardSourceSetting.Sources.AnalogIn };



        /// <summary>
        /// The pump's slot in ReaderHandler.Pumps, -1 while not connected.
        /// </summary>
        private int comID = -1;

        /// <summary>
        /// Resolved again on every access, so it follows the pump's current slot. It is null while
        /// comID is negative or while the slot holds no pump.
        /// </summary>
        private ConnectionHandler? Reader => comID < 0 ? null : ReaderHandler.Pumps[comID]?.connection;

        /// <summary>
        /// Set only by the numbered constructor. stopAndSaveLoggedValues puts it into the automatic
        /// log file name.
        /// </summary>
        public int ID { get; private set; }

        private string tabName = "New Tab";
        public string TabName
        {
            get { return tabName; }
            // connectToComPort sets the tab to the port name, and connectionClosed sets it back to
            // "New Tab".
            set { tabName = value; RaisePropertyChangedEvent("TabName"); }
        }

        /// <summary>
        /// Each command wraps one private method, bound in the parameterless constructor.
        /// </summary>
        public ICommand StartStopPump { get; private set; }
        public ICommand Connect { get; private set; }
        public ICommand StoreSettings { get; private set; }
        public ICommand RestoreDefaults { get; private set; }

        public ICommand ZeroPressure { get; private set; }

        public ICommand StartLogging { get; private set; }
        public ICommand StopAndSaveLoggedData { get; private set; }

        public ICommand SaveSettingsFile { get; private set; }
        public ICommand LoadSettingsFile { get; private set; }

        /// <summary>
        /// Every register of the connected board, for the editable settings list.
        /// </summary>
        public List<BoardSetting>? AllSettings => Reader?.Settings.AllSettings;

        /// <summary>
        /// This view's own unit items, copied once from the shared lists when first bound: a
        /// ComboBoxItem can have only one parent, so pump views can't share them.
        /// </summary>
        public List<DigitalPressureOption> DigitalPressureOptions => digitalPressureOptions ??=
            DigitalPressureUtility.DigitalPressureOptions.Select(o => new DigitalPressureOption((string)o.Content, o.Unit)).ToList();
        private List<DigitalPressureOption>? digitalPressureOptions;

        /// <summary>
        /// Built lazily per view, in the same way and for the same reason as
        /// DigitalPressureOptions.
        /// </summary>
        public List<FlowUnitOption> FlowUnitOptions => flowUnitOptions ??=
            FlowUnitUtility.FlowUnitOptions.Select(o => new FlowUnitOption((string)o.Content, o.Unit)).ToList();
        private List<FlowUnitOption>? flowUnitOptions;

        public DigitalPressureUtility.Units DigitalPressureUnit
        {
            // With no board the getter reports mBar. The setter raises the change even then, so
            // the view reads the fallback back.
            get { return Reader?.Settings.PressureScaling.Unit ?? DigitalPressureUtility.Units.mBar; }
            set { if (Reader != null) Reader.Settings.PressureScaling.Unit = value; RaisePropertyChangedEvent("DigitalPressureUnit"); }
        }

        public FlowUnitUtility.Units FlowUnit
        {
            // Same pattern as DigitalPressureUnit, with mL/min as the fallback.
            get { return Reader?.Settings.FlowScaling.Unit ?? FlowUnitUtility.Units.mLmin; }
            set { if (Reader != null) Reader.Settings.FlowScaling.Unit = value; RaisePropertyChangedEvent("FlowUnit"); }
        }

        /// <summary>
        /// The LED colour as a hue from 0 to 360, fully saturated.
        /// </summary>
        public double LedHue
        {
            // The stored colour register is unpacked to RGB and then turned into a hue. With no
            // board the hue is 0, and the setter packs the hue back by the reverse route.
            get { return Reader == null ? 0 : ColourTools.HfromRGB(ColourTools.RGBfromVRGB(Reader.Settings.IdLedColour.Value)); }
            set
            {
                if (Reader != null)
                    Reader.Settings.IdLedColour.Value = ColourTools.VRGBfromColor(ColourTools.RGBfromH((float)value));
                RaisePropertyChangedEvent("LedHue");
            }
        }

        public string ManualUnits
        {
            get { return manualUnits; }
            set { manualUnits = value; RaisePropertyChangedEvent("ManualUnits"); }
        }

        public string DriverType
        {
            // Empty while no board is connected.
            get { return Reader?.Settings.FirmwareType.Name ?? ""; }
        }

        public string VersionNumber
        {
            get
            {
                // Builds "FW: major.minor   SW: a.b". Each firmware part is "xx" while not
                // connected. The software part joins the entry assembly's major number with
                // Version.MinorRevision, the low 16 bits of its revision number.
                string fw = "FW: ";
                string major = Reader?.Settings.FirmwareVersion.Value.ToString() ?? "xx";
                string swid = ".";
                string minor = Reader?.Settings.FirmwareVersionMinor.Value.ToString() ?? "xx";
                string fwUiVersion = fw + major + swid + minor;
                string sw = "SW: " + Assembly.GetEntryAssembly().GetName().Version.Major.ToString() + "." + Assembly.GetEntryAssembly().GetName().Version.MinorRevision;
                return fwUiVersion + "   " + sw;
            }
        }

        /// <summary>
        /// Mirrors the board's on or off state. Both the Enabled setter and every streamed sample
        /// in NewStreamVals update it, so the view follows what the board reports.
        /// </summary>
        private bool enabled;
        public bool Enabled
        {
            get { return enabled; }
            // Every set writes the on or off state to the board as 1 or 0; with no board the pump
            // stays off, and the view is told so.
            set { if (Reader != null) { enabled = value; Reader.Settings.Enabled.Value = (short) (value ? 1 : 0); } RaisePropertyChangedEvent("Enabled"); }
        }

        /// <summary>
        /// Replaced on each timer tick through the dispatcher, because the timer fires off the UI
        /// thread.
        /// </summary>
        private string[] comPorts;
        public string[] ComPorts
        {
            get { return comPorts; }
            set { comPorts = value; RaisePropertyChangedEvent("ComPorts"); }
        }

        private string selectedComPort;
        public string SelectedComPort
        {
            get { return selectedComPort;}
            set { selectedComPort = value; RaisePropertyChangedEvent("SelectedComPort"); }
        }

        /// <summary>
        /// Empty while the board reports NO_ERROR. Otherwise it holds the error code's name, set by
        /// the handler attached in connectToComPort.
        /// </summary>
        private string driveError = "";
        public string DriveError
        {
            get { return driveError; }
            set { driveError = value; RaisePropertyChangedEvent("DriveError"); }
        }

        public List<string> AvailablePressureUnits
        {
            // With no board the list is empty. A single pump module offers only mBar, and every
            // other board type offers every name in PressureUnits.
            get {
                if (Reader == null)
                    return new List<string>();
                else if (Reader.Settings.FirmwareType.BoardType == BoardTypeSetting.BoardTypes.singlePumpModule)
                {
                    return new List<string>() {
                        AnalogPressureUtility.PressureUnits.mBar.ToString(),
                    };
                }
                else 
                    return Enum.GetNames(typeof(AnalogPressureUtility.PressureUnits)).ToList();
            }
        }

        public string PressureUnit
        {
            // With no board it reports mBar by name, matching the single entry a single pump
            // module offers.
            get { return  Reader?.Settings.PressureConfiguration.PressureUnit.ToString() ?? AnalogPressureUtility.PressureUnits.mBar.ToString(); }
            set
            {
                // The name is parsed back into the enum. An unchanged unit returns early, with no
                // unit refresh and no events. A changed unit also refreshes ManualUnits and
                // PressureSeriesTitle, since both show it.
                AnalogPressureUtility.PressureUnits pu =  (AnalogPressureUtility.PressureUnits) Enum.Parse(typeof(AnalogPressureUtility.PressureUnits), value);
                if (pu == Reader.Settings.PressureConfiguration.PressureUnit)
                    return;
                Reader.Settings.PressureConfiguration.PressureUnit = pu;
                updateManualUnits();
                RaisePropertyChangedEvent("PressureUnit");
                RaisePropertyChangedEvent("PressureSeriesTitle");
            }
        }

        public string PowerLimitmW
        {
            // Returns null with no board, so the text box is left empty.
            get { return Reader?.Settings.PowerLimitMilliwatts.Value.ToString(); }
            set
            {
                if (!isANumber(value))     
                    return;          
                // The text is parsed as a float, held within the Int16 range and cast, so any
                // fraction is cut off. For example, "12.7" becomes 12.
                Int16 newVal = (Int16)Math.Clamp(float.Parse(value, CultureInfo.InvariantCulture), Int16.MinValue, Int16.MaxValue);
                if (newVal == Reader.Settings.PowerLimitMilliwatts.Value)
                    return;
                // A limit above 1000 needs confirmation, and anything above 3000 is first cut to
                // 3000 so the question shows the value that would be written. For example, "4500"
                // asks about 3000. Answering No leaves the board unchanged, but the change event
                // below still fires, so the view reverts to the board value.
                if (newVal > 1000)
                {
                    if (newVal > 3000)
                    {
                        newVal = 3000;
                    }
                    MessageBoxResult result = MessageBox.Show(Properties.Resources.PowerLevelWarning,
                        string.Format(Properties.Resources.PowerLevelQuestion,newVal),
                        MessageBoxButton.YesNo, MessageBoxImage.Question);
                    if (result == MessageBoxResult.Yes)
                    {
                        Reader.Settings.PowerLimitMilliwatts.Value = newVal;
                    }
                } else
                {
                    Reader.Settings.PowerLimitMilliwatts.Value = newVal;
                }
                RaisePropertyChangedEvent("PowerLimitmW");
            }
        }


        /// <summary>
        /// Raw mode number from the board. Mode 1 makes updateManualUnits take its unit from the
        /// PID input, so the units are refreshed after every write.
        /// </summary>
        public short ControlMode
        {
            get { return Reader?.Settings.Mode.Value ?? 0; }
            set
            {
                if (Reader == null)
                    return;
                Reader.Settings.Mode.Value = value;
                updateManualUnits();
            }
        }

       

        public bool ResetPidAtTurnon
        {
            // Any nonzero board value means on. With no board the lifted comparison null != 0 is
            // true, so the getter reports true.
            get { return Reader?.Settings.ResetPidAtTurnon.Value != 0; }
            set
            {
                Reader.Settings.ResetPidAtTurnon.Value = value ? (Int16)1 : (Int16)0;
                RaisePropertyChangedEvent("ResetPidAtTurnon");
            }
        }

        public short PowerControlSource
        {
            
            // Index of the board's manual-mode source in powerControlModeLookup. It is 0 with no
            // board.
            get { return (Reader == null)? (short) 0:(Int16) powerControlModeLookup.ToList().IndexOf(Reader.Settings.ManualModeSource.Source); }
            set {
                if (Reader != null)
                {
                    // The value indexes the lookup directly, so only 0 to 2 are accepted, and
                    // anything else throws IndexOutOfRangeException.
                    Reader.Settings.ManualModeSource.Source = powerControlModeLookup[value];
                }
            }
        }
        public short PidSetpoint
        {
            get { return (Reader == null) ? (short)0 : (Int16)pidSetpointModeLookup.ToList().IndexOf(Reader.Settings.PidModeSetpointSource.Source); }
            set
            {
                if (Reader != null)
                {
                    Reader.Settings.PidModeSetpointSource.Source = pidSetpointModeLookup[value];
                }
            }
        }

        /// <summary>
        /// Raw measurement-source number. updateManualUnits maps it to the unit shown beside the
        /// set value.
        /// </summary>
        public short PidInput
        {
            get { return Reader?.Settings.PidModeMeasSource.Value ?? 0; }
            set {
                if (Reader != null)
                {
                    Reader.Settings.PidModeMeasSource.Value = value;
                    updateManualUnits();
                }
            }
        }

        public string PidProportional
        {
            // Shown with five significant digits, so a stored 0.123456 reads back as "0.12346".
            // The setter takes invariant-culture text and skips the write and the event when the
            // parsed value equals the board value.
            get { return Reader?.Settings.PidProportionalCoeff.Value.ToString("G5") ?? "0"; }
            set
            {
                if (!isANumber(value))     
                    return;
                float newVal = float.Parse(value, CultureInfo.InvariantCulture);
                if (newVal == Reader.Settings.PidProportionalCoeff.Value)
                    return;
                Reader.Settings.PidProportionalCoeff.Value = newVal;
                RaisePropertyChangedEvent("PidProportional");
            }
        }

        public string PidIntegral
        {
            // Same display and parse steps as PidProportional, for the integral coefficient.
            get { return Reader?.Settings.PidIntegralCoeff.Value.ToString("G5") ?? "0"; }
            set
            {
                if (!isANumber(value))     
                    return;
                float newVal = float.Parse(value, CultureInfo.InvariantCulture);
                if (newVal == Reader.Settings.PidIntegralCoeff.Value)
                    return;
                Reader.Settings.PidIntegralCoeff.Value = newVal;
                RaisePropertyChangedEvent("PidIntegral");
            }
        }

        public string PidDifferential
        {
            // Same display and parse steps as PidProportional, for the differential coefficient.
            get { return Reader?.Settings.PidDifferentialCoeff.Value.ToString("G5") ?? "0"; }
            set
            {
                if (!isANumber(value))     
                    return;
                float newVal = float.Parse(value, CultureInfo.InvariantCulture);
                if (newVal == Reader.Settings.PidDifferentialCoeff.Value)
                    return;
                Reader.Settings.PidDifferentialCoeff.Value = newVal;
                RaisePropertyChangedEvent("PidDifferential");
            }
        }


        public short BangBangInput
        {
            // Raw measurement source for on/off control. Unlike PidInput, a write here does not
            // refresh the units.
            get { return Reader?.Settings.BangBangMeasSource.Value ?? 0; }
            set
            {
                if (Reader != null)
                {
                    Reader.Settings.BangBangMeasSource.Value = value;
                }
            }
        }
        public string BangBangUpperDrivemW
        {
            get { return Reader?.Settings.BangBangUpperPowerMilliwatts.Value.ToString("G5") ?? "0"; }
            set
            {
                // Unlike the neighbouring setters, this one has no equality check. Every valid
                // number is written, and the change event fires even for rejected text, so the
                // view re-reads the board value.
                if (isANumber(value))
                {
                    Reader.Settings.BangBangUpperPowerMilliwatts.Value = float.Parse(value, CultureInfo.InvariantCulture);
                }
                RaisePropertyChangedEvent("BangBangUpperDrivemW");
            }
        }

        public string BangBangLowerDrivemW
        {
            get { return Reader?.Settings.BangBangLowerPowerMilliwatts.Value.ToString("G5") ?? "0"; }
            set
            {
                if (!isANumber(value))
                    return;
                // Parsed and compared like the PID coefficients. An equal value causes no write
                // and no event.
                float newVal = float.Parse(value, CultureInfo.InvariantCulture);
                if (newVal == Reader.Settings.BangBangLowerPowerMilliwatts.Value)
                    return;
                Reader.Settings.BangBangLowerPowerMilliwatts.Value = newVal;
                RaisePropertyChangedEvent("BangBangLowerDrivemW");
            }
        }

        public string BangBangUpperThreshold
        {
            get { return Reader?.Settings.BangBangUpperThresh.Value.ToString("G5") ?? "0"; }
            set
            {
                if (!isANumber(value))
                    return;
                // Same parse, compare and write steps, for the upper switching threshold.
                float newVal = float.Parse(value, CultureInfo.InvariantCulture);
                if (newVal == Reader.Settings.BangBangUpperThresh.Value)
                    return;
                Reader.Settings.BangBangUpperThresh.Value = newVal;
                RaisePropertyChangedEvent("BangBangUpperThreshold");
            }
        }

        public string BangBangLowerThreshold
        {
            get { return Reader?.Settings.BangBangLowerThresh.Value.ToString("G5") ?? "0"; }
            set
            {
                if (!isANumber(value))
                    return;
                // Same parse, compare and write steps, for the lower switching threshold.
                float newVal = float.Parse(value, CultureInfo.InvariantCulture);
                if (newVal == Reader.Settings.BangBangLowerThresh.Value)
                    return;
                Reader.Settings.BangBangLowerThresh.Value = newVal;
                RaisePropertyChangedEvent("BangBangLowerThreshold");
            }
        }

        /// <summary>
        /// Text form of the set value. connectToComPort fills it from the board with G5 formatting.
        /// After a successful set it keeps the text exactly as typed.
        /// </summary>
        private string setVal;
        public string SetVal
        {
            get
            {
                return setVal;
            }
            set
            {
                if (!isANumber(value))
                    return;
                float newVal = float.Parse(value, CultureInfo.InvariantCulture);
                // Compared against the board value, not the cached text. "5" and "5.0" therefore
                // count as the same set value.
                if (Reader.Settings.SetVal.Value == newVal)
                    return;
                Reader.Settings.SetVal.Value = newVal;
                setVal = value;
                RaisePropertyChangedEvent("SetVal");
            }
        }

        /// <summary>
        /// Built in connectToComPort from each analog channel's offset and gain registers, so it
        /// stays null until the first connect. NewStreamVals writes each sample's value into it.
        /// </summary>
        public AnalogSource PotSource { get; set; }

        public AnalogSource PressureSource { get; set; }

        public AnalogSource AnalogInSource { get; set; }

        /// <summary>
        /// Places point n at n / 62.5 seconds, the board's stream rate. For example, sample 125
        /// plots at 2 s. Y is the value itself.
        /// </summary>
        public CartesianMapper<double> ChartMapper { get; private set; }


        /// <summary>
        /// One visibility flag per series. The constructor turns on only the power series.
        /// </summary>
        private bool powerVisible;
        public bool PowerVisible { get { return powerVisible; } set { powerVisible = value; RaisePropertyChangedEvent("PowerVisible"); } }

        private bool voltageVisible;
        public bool VoltageVisible { get { return voltageVisible; } set { voltageVisible = value; RaisePropertyChangedEvent("VoltageVisible"); } }

        private bool currentVisible;
        public bool CurrentVisible { get { return currentVisible; } set { currentVisible = value; RaisePropertyChangedEvent("CurrentVisible"); } }

        private bool frequencyVisible;
        public bool FrequencyVisible { get { return frequencyVisible; } set { frequencyVisible = value; RaisePropertyChangedEvent("FrequencyVisible"); } }

        private bool potentiometerVisible;
        public bool PotentiometerVisible { get { return potentiometerVisible; } set { potentiometerVisible = value; RaisePropertyChangedEvent("PotentiometerVisible"); } }

        private bool pressureVisible;
        public bool PressureVisible { get { return pressureVisible; } set { pressureVisible = value; RaisePropertyChangedEvent("PressureVisible"); } }

        /// <summary>
        /// Formatted with the current pressure unit. The PressureUnit setter raises its change so
        /// the legend follows the unit.
        /// </summary>
        public string PressureSeriesTitle { get { return string.Format(Properties.Resources.PressureSeries, PressureUnit); } }

        private bool analogVisible;
        public bool AnalogVisible { get { return analogVisible; } set { analogVisible = value; RaisePropertyChangedEvent("AnalogVisible"); } }

        private bool flowVisible;
        public bool FlowVisible { get { return flowVisible; } set { flowVisible = value; RaisePropertyChangedEvent("FlowVisible"); } }


        /// <summary>
        /// When false, batches are still taken from the buffer but not plotted, so samples streamed
        /// during a pause never reach the plots. Logging does not depend on this flag.
        /// </summary>
        private bool plotEnabled = true;
        public bool PlotEnabled { get { return plotEnabled; } set { plotEnabled = value; RaisePropertyChangedEvent("PlotEnabled"); } }

        /// <summary>
        /// Number of points each series keeps: 10 seconds at 62.5 samples a second, which is 625.
        /// </summary>
        private int plotSamples = (int) (10*62.5);
        
        public ComboBoxItem PlotTimeSelection
        {
            set
            {
                if (value != null)
                    plotSamples = (int) (int.Parse(value.Tag.ToString()) *62.5);
            }
        }

        /// <summary>
        /// Every streamed sample received while loggingEnabled is true, in arrival order. It is
        /// emptied only after a successful save.
        /// </summary>
        public ObservableCollection<StreamValuesReceivedArgs> LoggedPoints { get; set; }
        public bool loggingEnabled = false;

        /// <summary>
        /// Set by logging all pumps at once: the log is then saved into SaveFolder without a dialog.
        /// </summary>
        public string SaveFolder { get; set; } = "";
        /// <summary>
        /// Cleared after one automatic save, so a later stop asks for a file again unless the flag
        /// is set anew.
        /// </summary>
        public bool SaveFolderSelected { get; set; }

        /// <summary>
        /// Plot time in seconds for every pump at once, as PlotTimeSelection's Tag.
        /// </summary>
        public int PlotTimeSelectionBroadcast
        {
            // Same seconds-to-samples conversion as PlotTimeSelection, without the ComboBoxItem.
            set { plotSamples = (int)(value * 62.5); }
        }

        public bool PlotEnabledBroadcast
        {
            set { PlotEnabled = value; }
        }

        /// <summary>
        /// Fires every 1000 ms. Only the numbered constructor starts it, and its Elapsed handler
        /// runs on a thread-pool thread.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer(1000);

        /// <summary>
        /// Runs the parameterless constructor first, so the series, commands and timer handler
        /// exist before the timer starts.
        /// </summary>
        public AdvancedControlViewModel(int id) : this()
        {
            ID = id;
            timer.Start();
        }

        public AdvancedControlViewModel()
        {
            PowerPlot = new GearedValues<double>();
            VoltagePlot = new GearedValues<double>();
            CurrentPlot = new GearedValues<double>();
            DriveFrequency = new GearedValues<double>();
            PotentiometerPlot = new GearedValues<double>();
            PressurePlot = new GearedValues<double>();
            AnalogInPlot = new GearedValues<double>();
            FlowPlot = new GearedValues<double>();

            PowerVisible = true;
            // X comes from the point's index, not from the received time.
            ChartMapper = Mappers.Xy<double>()
                .X((value, index) => index/62.5)
                .Y(value => value);
            
            StartStopPump = new DelegateCommand(startStopPump);
            Connect = new DelegateCommand(connectToComPort);
            StoreSettings = new DelegateCommand(storeSettings);
            RestoreDefaults = new DelegateCommand(restoreDefaults);
            ZeroPressure = new DelegateCommand(zeroPressure);
            StartLogging = new DelegateCommand(startLogging);
            StopAndSaveLoggedData = new DelegateCommand(stopAndSaveLoggedValues);
            SaveSettingsFile = new DelegateCommand(saveSettingsFile);
            LoadSettingsFile = new DelegateCommand(loadSettingsFile);

            LoggedPoints = new ObservableCollection<StreamValuesReceivedArgs>();

            // Refreshes the list of port names on every tick, whether or not the pump is
            // connected.
            timer.Elapsed += (s, e) =>
            {
                var ports = ReaderHandler.GetPorts().Select(x => x.name).ToArray();
                Application.Current.Dispatcher.Invoke(new Action(() => { ComPorts = ports; }), DispatcherPriority.Background);
                
                // Stream mode is written again every second while a board is connected, with the
                // connection's own mode (1 serial, 2 I2C). Reading the error code fires the
                // SettingRead handler that connectToComPort attaches.
                ConnectionHandler? reader = Reader;
                // Reader is read once into a local, so both calls below use the same connection
                // even if comID changes meanwhile on the UI thread.
                if (reader != null)
                {
                    reader.Settings.EnableStreamMode.Value = reader.Settings.EnableStreamMode.DefaultValue;
                    reader.TriggerRead(reader.Settings.ErrorCode);
                }
            };
        }

        /// <summary>
        /// Collects samples until six are held, so the plots are updated once every six samples,
        /// about every 96 ms at 62.5 Hz, instead of on each one.
        /// </summary>
        private List<StreamValuesReceivedArgs> streamValsBuffer = new List<StreamValuesReceivedArgs>();

        /// <summary>
        /// Handles one released sample. It sets the enabled field directly rather than through
        /// Enabled, so the board's reported state is shown without being written back to the board.
        /// </summary>
        private void NewStreamVals(object sender, StreamValuesReceivedArgs e)
        {
            PotSource.Value = e.analogPot;
            PressureSource.Value = e.pressure;
            AnalogInSource.Value = e.analogIn;
            enabled = e.enabled;
            RaisePropertyChangedEvent("Enabled");
            if (loggingEnabled)
            {
                LoggedPoints.Add(e);
            }
            streamValsBuffer.Add(e);
            // On the sixth sample, all eight series get the six values, the oldest points are
            // dropped, and the buffer starts over.
            if (streamValsBuffer.Count >= 6)
            {
                if (PlotEnabled)
                {
                    PowerPlot.AddRange(streamValsBuffer.Select(x => x.milliWatts));
                    VoltagePlot.AddRange(streamValsBuffer.Select(x => x.volts));
                    CurrentPlot.AddRange(streamValsBuffer.Select(x => x.milliAmps));
                    DriveFrequency.AddRange(streamValsBuffer.Select(x => x.driveFrequencyHz));
                    PotentiometerPlot.AddRange(streamValsBuffer.Select(x => x.analogPot));
                    PressurePlot.AddRange(streamValsBuffer.Select(x => x.pressure));
                    AnalogInPlot.AddRange(streamValsBuffer.Select(x => x.analogIn));
                    FlowPlot.AddRange(streamValsBuffer.Select(x => x.flowMlPerMin));
                    

                    TrimPlotValues(PowerPlot);
                    TrimPlotValues(VoltagePlot);
                    TrimPlotValues(CurrentPlot);
                    TrimPlotValues(DriveFrequency);
                    TrimPlotValues(PotentiometerPlot);
                    TrimPlotValues(PressurePlot);
                    TrimPlotValues(AnalogInPlot);
                    TrimPlotValues(FlowPlot);
                }
                streamValsBuffer.Clear();
            }
            
        }

        /// <summary>
        /// Drops points from the front until at most plotSamples remain. After the window is
        /// shortened, the next call removes the whole surplus at once.
        /// </summary>
        private void TrimPlotValues<T>(GearedValues<T> plotValues)
        {
            while (plotValues.Count() > plotSamples)
            {
                plotValues.RemoveAt(0);
            }
        }

        private void startStopPump(Object dummy)
        {
            // With no board the Enabled setter leaves the state unchanged, so the pump stays off.
            Enabled = !Enabled;
        }

        /// <summary>
        /// Connects the selected port and loads the board into the view. It reads every register,
        /// applies the board type's defaults, builds the analog sources, caches the set value,
        /// hooks the error code, and finally raises a change for every property.
        /// </summary>
        private void connectToComPort(Object dummy)
        {
            if (SelectedComPort == null)
                return;
           
            // Any earlier connection of this pump is closed before the new one is made, so it
            // holds only one port.
            if (comID >= 0)
                ReaderHandler.Close_Connection(comID);
            // Values from the reader first go into the connection's jitter buffer. Only the items
            // it releases reach NewStreamVals, which updates the plots and the log.
            int id = ReaderHandler.Request_Connection(ReaderHandler.GetConnectionFromName(SelectedComPort), NewStreamVals, stop_this, connectionClosed);
            if (id < 0)
            {
                // A negative slot means failure: -1 for a port already connected, -3 for refused
                // access, and any other negative value for a general failure.
                MessageBox.Show(id == -1 ? "This port is already connected!" : id == -3 ? "Access to the port was refused!" : "The connection failed!");
                return;
            }
            comID = id;
            TabName = SelectedComPort;
            Reader.ReadAll();
            // I2C reads are only queued by ReadAll, so they are done here before the values are
            // read back.
            (Reader as I2C_Handler)?.Do_All_Reads();
            // The defaults for the board type are applied after reading, so they overwrite the
            // values just read from the board.
            if (Reader.Settings.FirmwareType.BoardType == BoardTypeSetting.BoardTypes.costOptimised)
                Reader.Settings.SetToGPDefault();
            else if (Reader.Settings.FirmwareType.BoardType == BoardTypeSetting.BoardTypes.singlePumpModule)
                Reader.Settings.SetToSPMDefault();

            PotSource = new AnalogSource(Reader.Settings.Ana1Offset, Reader.Settings.Ana1Gain);
            PressureSource = new AnalogSource(Reader.Settings.Ana2Offset, Reader.Settings.Ana2Gain);
            AnalogInSource = new AnalogSource(Reader.Settings.Ana3Offset, Reader.Settings.Ana3Gain);
            setVal = Reader.Settings.SetVal.Value.ToString("G5");
            // Attached to this connection's ErrorCode setting. The handler looks Reader up when it
            // runs, and the timer's TriggerRead is what fires it.
            Reader.Settings.ErrorCode.SettingRead += (s, e) =>
            {
                BoardErrorCodeSetting.BoardErrorCode err = Reader.Settings.ErrorCode.ErrorCode;
                if (err == BoardErrorCodeSetting.BoardErrorCode.NO_ERROR)
                {
                    DriveError = "";
                } else
                {
                    DriveError = err.ToString();
                }
            };

            // Reflection raises a change for every public property, so every binding re-reads the
            // newly connected board.
            foreach (PropertyInfo p in GetType().GetProperties())
            {
                RaisePropertyChangedEvent(p.Name);
            }
            // Runs last, because it reads ControlMode, PidInput and PressureUnit from the board
            // just loaded.
            updateManualUnits();
        }

        /// <summary>
        /// Called by the connection as it closes: the pump has no reader from then on.
        /// </summary>
        private void connectionClosed()
        {
            // After this, Reader is null, so the board-backed properties return their fallbacks.
            comID = -1;
            TabName = "New Tab";
        }

        /// <summary>
        /// Switches the pump off, as Stop All does for every pump.
        /// </summary>
        public void stop_this()
        {
            // Does nothing while not connected.
            if (Reader != null)
                Enabled = false;
        }

        /// <summary>
        /// The pump's comID, -1 when not connected.
        /// </summary>
        public int get_reader()
        {
            // Read by callers outside this class that need the pump's slot.
            return comID;
        }

        private void storeSettings(Object dummy)
        {
            if (Reader == null)
                return;
            MessageBoxResult result = MessageBox.Show(Properties.Resources.OverwriteSettingsWarning,
                Properties.Resources.OverwriteSettingsQuestion, MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (result == MessageBoxResult.Yes)
            {
                // Writing 1 to this register asks the board to store its current settings. It
                // happens only after the user confirms the overwrite.
                Reader.Settings.StoreCurrentSettings.Value = 1;
            }
        }

        private void updateManualUnits()
        {
            // Mode 1 takes its unit from the PID input. Inputs 2 and 5 use the pressure unit, 4
            // uses mL/min, and 0, 1 and 3 show no unit. Any other input leaves ManualUnits as it
            // was. Every other mode shows milliwatts.
            if (ControlMode == 1)
            {
                switch (PidInput)
                {
                    case 0:
                        ManualUnits = "";
                        break;
                    case 1:
                        ManualUnits = "";
                        break;
                    case 2:
                        ManualUnits = PressureUnit;
                        break;
                    case 3:
                        ManualUnits = "";
                        break;
                    case 4:
                        ManualUnits = Properties.Resources.MlPerMinute;
                        break;
                    case 5:
                        ManualUnits = PressureUnit;
                        break;
                }
            }
            else
            {
                ManualUnits = Properties.Resources.Milliwatts;
            }
        }

        private void restoreDefaults(Object dummy)
        {
            if (Reader == null)
                return;
            // The board's defaults are restored, then every binding is refreshed, as after
            // connecting.
            Reader.Settings.RestoreDefaults();
            foreach (PropertyInfo p in GetType().GetProperties())
            {
                RaisePropertyChangedEvent(p.Name);
            }
        }
        private void saveSettingsFile(Object dummy)
        {
            if (Reader == null)
                return;
            var sfd = new SaveFileDialog();
            // Only .csv files are offered. A cancelled dialog writes nothing.
            sfd.Filter = "Settings File (*.csv)|*.csv";
            if (sfd.ShowDialog() == true)
                Reader.Settings.SaveToFile(sfd.FileName);
        }

        private void loadSettingsFile(Object dummy)
        {
            if (Reader == null)
                return;
            var ofd = new OpenFileDialog();
            ofd.Filter = "Settings File (*.csv)|*.csv";
            if (ofd.ShowDialog() != true)
                return;
            // Loading changes many registers at once, so every property is refreshed afterwards.
            Reader.Settings.LoadFromFile(ofd.FileName);
            foreach (PropertyInfo p in GetType().GetProperties())
            {
                RaisePropertyChangedEvent(p.Name);
            }
        }

        private void zeroPressure(Object dummy)
        {

            Console.WriteLine("zeroed...");
            if (Reader != null)
            {
                // Zeroing subtracts the current pressure reading from the offset. Boards other
                // than the single pump module use analog channel 2's offset, and the single pump
                // module uses its digital pressure offset. For example, an offset of 40 with a
                // reading of 3 becomes 37.
                if (!(Reader.Settings.FirmwareType.BoardType == BoardTypeSetting.BoardTypes.singlePumpModule))
                {
                    Reader.Settings.Ana2Offset.Value -= PressureSource.Value;
                } else {
                    Reader.Settings.DigitalPressureOffset.Value -= PressureSource.Value;
                }
            }
            
        }

        public void startLogging(Object? dummy = null)
        {
            // From now on, NewStreamVals adds each sample to LoggedPoints.
            loggingEnabled = true;
        }
        public void stopAndSaveLoggedValues(Object? dummy = null)
        {
            // Logging stops before the file is chosen, so no points are added while the file is
            // written.
            loggingEnabled = false;
            string? fileName = null;
            if (SaveFolderSelected)
            {
                // Saved without a dialog as "Pump" + ID + "_" + the current time in
                // yyyy-MM-dd_HH-mm-ss form + ".csv", inside SaveFolder.
                fileName = Path.Combine(SaveFolder, "Pump" + ID + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".csv");
                SaveFolderSelected = false;
            }
            else
            {
                var sfd = new SaveFileDialog();
                sfd.Filter = "CSV File (*.csv)|*.csv";
                if (sfd.ShowDialog() == true)
                    fileName = sfd.FileName;
            }
            if (fileName != null)
            {
                var strBuff = new StringBuilder();
                // The header names the pressure unit, since the pressure column is stored in that
                // unit.
                strBuff.Append(string.Format(Properties.Resources.LogFileHeader, Reader.Settings.PressureConfiguration.PressureUnit.ToString()));
                strBuff.Append('\n');
                // Seconds since the first logged point, taken from the nominal stream rate rather
                // than from receivedTime.
                double fakeTimestamp = 0;
                foreach (StreamValuesReceivedArgs point in LoggedPoints)
                {
                    //Force excel not to convert date format
                    
                    strBuff.Append(string.Format("\"=\"\"{0}\"\"\",", point.receivedTime.ToString("dd/MM/yyyy HH:mm:ss.fff")));
                    // Columns after the time: relative seconds, mW, V, mA, drive Hz, pot,
                    // pressure, analog in, and flow in mL/min. The relative seconds run 0, 0.016,
                    // 0.032 and so on.
                    strBuff.Append(string.Format("{0},", fakeTimestamp.ToString(CultureInfo.InvariantCulture)));
                    // Invariant culture keeps "." as the decimal mark whatever the PC's locale, so
                    // commas only ever separate columns.
                    strBuff.Append(string.Format("{0},", point.milliWatts.ToString(CultureInfo.InvariantCulture)));
                    strBuff.Append(string.Format("{0},", point.volts.ToString(CultureInfo.InvariantCulture)));
                    strBuff.Append(string.Format("{0},", point.milliAmps.ToString(CultureInfo.InvariantCulture)));
                    strBuff.Append(string.Format("{0},", point.driveFrequencyHz.ToString(CultureInfo.InvariantCulture)));
                    strBuff.Append(string.Format("{0},", point.analogPot.ToString(CultureInfo.InvariantCulture)));
                    strBuff.Append(string.Format("{0},", point.pressure.ToString(CultureInfo.InvariantCulture)));
                    strBuff.Append(string.Format("{0},", point.analogIn.ToString(CultureInfo.InvariantCulture)));
                    strBuff.Append(string.Format("{0}\n", point.flowMlPerMin.ToString(CultureInfo.InvariantCulture)));
                    //every 16ms, since the board streams at 62.5Hz
                    fakeTimestamp += 0.016;
                }
                try
                {
                    // Overwrites any existing file at that path with the whole log in one write.
                    File.WriteAllText(fileName, strBuff.ToString());
                    // The log is cleared only once it is written. If the dialog is cancelled or the
                    // write fails, the points are kept but logging stays off.
                    LoggedPoints.Clear();
                } catch (Exception)
                {
                    // On failure the points are kept, so the user can stop and save again.
                    MessageBox.Show(Properties.Resources.FailedToOverwriteLogFileWarning, Properties.Resources.FailedToOverwriteLogFileTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
           
        }
        /// <summary>
        /// Checked before each float.Parse in the setters. TryParse uses Float with AllowThousands,
        /// the same styles float.Parse uses by default, so any text that passes here also parses
        /// there. For example, "1e3" passes both checks, and "abc" fails the digit match.
        /// </summary>
        private bool isANumber(string s)
        {
            // Succeeds when the string contains a digit and parses as a number.
            Match m = Regex.Match(s, @"(\d+\.?\d*)");
            return m.Success && float.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out _);
        } 

    }
}
