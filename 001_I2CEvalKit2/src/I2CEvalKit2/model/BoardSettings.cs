/*
 * Builds the board's full register map, each register with its index, name and default. It
 * collects them in AllSettings, which drives restoring defaults, saving and loading. The type
 * links the analog B gain, the analog B offset and the board type into a
 * BoardPressureConfiguration. Files are plain text: two version lines, a header line, then one
 * "index, value" line per setting.
 */
using System.IO;
using System.Reflection;
using System.Windows;

namespace I2CEvalKit2.model;

public class BoardSettings
{
  public BoardIntSetting Enabled { get; private set; }
  public BoardIntSetting PowerLimitMilliwatts { get; private set; }
  public BoardIntSetting EnableStreamMode { get; private set; }
  public BoardIntSetting Mode { get; private set; }
  public BoardSourceSetting ManualModeSource { get; private set; }

  public BoardSourceSetting PidModeSetpointSource { get; private set; }
  public BoardSourceSetting PidModeMeasSource { get; private set; }
  public BoardFloatSetting PidProportionalCoeff { get; private set; }
  public BoardFloatSetting PidIntegralCoeff { get; private set; }
  public BoardFloatSetting PidIntegralLimitCoeff { get; private set; }
  public BoardFloatSetting PidDifferentialCoeff { get; private set; }

  public BoardSourceSetting BangBangMeasSource { get; private set; }
  public BoardFloatSetting BangBangLowerThresh { get; private set; }
  public BoardFloatSetting BangBangUpperThresh { get; private set; }
  public BoardFloatSetting BangBangLowerPowerMilliwatts { get; private set; }
  public BoardFloatSetting BangBangUpperPowerMilliwatts { get; private set; }

  public BoardFloatSetting SetVal { get; private set; }

  public BoardFloatSetting Ana1Offset { get; private set; }
  public BoardFloatSetting Ana1Gain { get; private set; }

  public BoardFloatSetting Ana2Offset { get; private set; }
  public BoardFloatSetting Ana2Gain { get; private set; }

  public BoardFloatSetting Ana3Offset { get; private set; }
  public BoardFloatSetting Ana3Gain { get; private set; }

  public BoardIntSetting StoreCurrentSettings { get; private set; }

  public BoardErrorCodeSetting ErrorCode { get; private set; }

  public BoardIntSetting UseFreqTrack { get; private set; }
  public BoardIntSetting ManualDriveFrequency { get; private set; }
  public BoardIntSetting ResetPidAtTurnon { get; private set; }

  public BoardIntSetting FirmwareVersion { get; private set; }

  public BoardTypeSetting FirmwareType { get; private set; }

  public BoardIntSetting FirmwareVersionMinor { get; private set; }

  public BoardFloatSetting DigitalPressure { get; private set; }
  public BoardFloatSetting DigitalPressureOffset { get; private set; }

  public BoardIntSetting I2CAddress { get; private set; }

  public BoardIntSetting CommModeSelect { get; private set; }

  public BoardIntSetting pinModeGPIOA { get; private set; }
  public BoardIntSetting pinStateGPIOA { get; private set; }
  public BoardIntSetting pinPulseDurationGPIOA { get; private set; }
  public BoardIntSetting pinPulsePeriodGPIOA { get; private set; }
  public BoardIntSetting pinModeGPIOB { get; private set; }
  public BoardIntSetting pinStateGPIOB { get; private set; }
  public BoardIntSetting pinPulseDurationGPIOB { get; private set; }
  public BoardIntSetting pinPulsePeriodGPIOB { get; private set; }
  public BoardIntSetting pinModeGPIOC { get; private set; }
  public BoardIntSetting pinStateGPIOC { get; private set; }
  public BoardIntSetting pinPulseDurationGPIOC { get; private set; }
  public BoardIntSetting pinPulsePeriodGPIOC { get; private set; }

  public BoardIntSetting IdLedColour { get; private set; }

  public BoardDigitalPressureUnits PressureScaling { get; private set; }
  public BoardFlowUnits FlowScaling { get; private set; }

  public BoardPressureConfiguration PressureConfiguration { get; private set; }

  /// <summary>
  /// Holds all 50 settings. Enabled comes last, so RestoreDefaults, SaveToFile and LoadFromFile
  /// handle it after every other setting.
  /// </summary>
  public List<BoardSetting> AllSettings { get; private set; }


  /// <summary>
  /// Builds every register with its index and default; startEnabled sets the default of index 0
  /// and streaming_mode that of index 2.
  /// </summary>
  public BoardSettings(bool startEnabled, short streaming_mode = 1)
  {
    Enabled = new BoardIntSetting((short)(startEnabled ? 1 : 0), 0, "Pump Enabled", false);
    PowerLimitMilliwatts = new BoardIntSetting(1000, 1, "Power Limit", false);
    EnableStreamMode = new BoardIntSetting(streaming_mode, 2, "Enable Streaming Mode", false);
    // Unlike the other settings, which start marked as written, the streaming-mode setting starts
    // marked as not written.
    EnableStreamMode.Written = false;
    Mode = new BoardIntSetting(0, 10, "Control Mode", false);
    ManualModeSource = new BoardSourceSetting(1, 11, "Manual Mode Source", false);
    PidModeSetpointSource = new BoardSourceSetting(1, 12, "PID Setpoint Source", false);
    PidModeMeasSource = new BoardSourceSetting(5, 13, "PID Input Source", false);
    PidProportionalCoeff = new BoardFloatSetting(5, 14, "PID Proportional Coefficient", false);
    PidIntegralCoeff = new BoardFloatSetting(10, 15, "PID Integral Coefficient", false);
    PidIntegralLimitCoeff = new BoardFloatSetting(1400, 16, "PID Integral Limit Coeff", false);
    PidDifferentialCoeff = new BoardFloatSetting(0, 17, "PID Differential Coefficient", false);
    BangBangMeasSource = new BoardSourceSetting(5, 18, "Bang Bang Input Source", false);
    BangBangLowerThresh = new BoardFloatSetting(10, 19, "Bang Bang Lower Threshold", false);
    BangBangUpperThresh = new BoardFloatSetting(50, 20, "Bang Bang Upper Threshold", false);
    BangBangLowerPowerMilliwatts = new BoardFloatSetting(1000, 21, "Bang Bang Lower Power mW", false);
    BangBangUpperPowerMilliwatts = new BoardFloatSetting(0, 22, "Bang Bang Upper Power mW", false);
    SetVal = new BoardFloatSetting(250, 23, "Set Value", false);
    Ana1Offset = new BoardFloatSetting(0, 24, "Analog A Offset", false);
    Ana1Gain = new BoardFloatSetting(1000, 25, "Analog A Gain", false);
    Ana2Offset = new BoardFloatSetting(-821, 26, "Analog B Offset", false);
    Ana2Gain = new BoardFloatSetting(2130, 27, "Analog B Gain", false);
    Ana3Offset = new BoardFloatSetting(0, 28, "Analog C Offset", false);
    Ana3Gain = new BoardFloatSetting(1000, 29, "Analog C Gain", false);
    StoreCurrentSettings = new BoardIntSetting(0, 30, "Store Current Settings", false);
    ErrorCode = new BoardErrorCodeSetting(0, 31);
    UseFreqTrack = new BoardIntSetting(1, 34, "Use Frequency Tracking", false);
    ManualDriveFrequency = new BoardIntSetting(21000, 35, "Manual Drive Frequency", false);
    // Indices are not contiguous (3 to 9, 32, 41 and 56 are unused) and need not be built in
    // order; each index must stay unique, because LoadFromFile matches lines by index.
    ResetPidAtTurnon = new BoardIntSetting(1, 33, "Reset PID on Turn On", false);
    // The read-only version registers start at -1 until the board reports its own values.
    FirmwareVersion = new BoardIntSetting(-1, 36, "Major Firmware Version", true);
    FirmwareType = new BoardTypeSetting(BoardTypeSetting.BoardTypes.unknown, 37, "Firmware / Device Type", true);
    FirmwareVersionMinor = new BoardIntSetting(-1, 38, "Minor Firmware Version", true);
    DigitalPressure = new BoardFloatSetting(-1, 39, "Digital Pressure", true);
    DigitalPressureOffset = new BoardFloatSetting(0, 40, "Digital Pressure Offset", false);
    I2CAddress = new BoardIntSetting(37, 42, "I2C Address", false);
    CommModeSelect = new BoardIntSetting(1849, 43, "I2C / UART Selection", false);
    pinModeGPIOA = new BoardIntSetting(5, 44, "Pin Mode GPIOA", false);
    pinStateGPIOA = new BoardIntSetting(0, 45, "Pin State GPIOA", false);
    pinPulseDurationGPIOA = new BoardIntSetting(0, 46, "Pulse Duration GPIOA", false);
    pinPulsePeriodGPIOA = new BoardIntSetting(0, 47, "Pulse Period GPIOA", false);
    pinModeGPIOB = new BoardIntSetting(1, 48, "Pin Mode GPIOB", false);
    pinStateGPIOB = new BoardIntSetting(0, 49, "Pin State GPIOB", false);
    pinPulseDurationGPIOB = new BoardIntSetting(0, 50, "Pulse Duration GPIOB", false);
    pinPulsePeriodGPIOB = new BoardIntSetting(0, 51, "Pulse Period GPIOB", false);
    pinModeGPIOC = new BoardIntSetting(3, 52, "Pin Mode GPIOC", false);
    pinStateGPIOC = new BoardIntSetting(0, 53, "Pin State GPIOC", false);
    pinPulseDurationGPIOC = new BoardIntSetting(0, 54, "Pulse Duration GPIOC", false);
    pinPulsePeriodGPIOC = new BoardIntSetting(0, 55, "Pulse Period GPIOC", false);
    IdLedColour = new BoardIntSetting(992, 57, "LED Colour", false);
    PressureScaling = new BoardDigitalPressureUnits(0, 58, "Pressure Scaling", false);
    FlowScaling = new BoardFlowUnits(1, 59, "Flow Scaling", false);

    AllSettings = new List<BoardSetting>
    {
      PowerLimitMilliwatts,
      EnableStreamMode,
      Mode,
      ManualModeSource,
      PidModeSetpointSource,
      PidModeMeasSource,
      PidProportionalCoeff,
      PidIntegralCoeff,
      PidIntegralLimitCoeff,
      PidDifferentialCoeff,
      BangBangMeasSource,
      BangBangLowerThresh,
      BangBangUpperThresh,
      BangBangLowerPowerMilliwatts,
      BangBangUpperPowerMilliwatts,
      SetVal,
      Ana1Offset,
      Ana1Gain,
      Ana2Offset,
      Ana2Gain,
      Ana3Offset,
      Ana3Gain,
      StoreCurrentSettings,
      ErrorCode,
      ResetPidAtTurnon,
      UseFreqTrack,
      ManualDriveFrequency,
      FirmwareVersion,
      FirmwareType,
      FirmwareVersionMinor,
      DigitalPressure,
      DigitalPressureOffset,
      I2CAddress,
      CommModeSelect,
      pinModeGPIOA,
      pinStateGPIOA,
      pinPulseDurationGPIOA,
      pinPulsePeriodGPIOA,
      pinModeGPIOB,
      pinStateGPIOB,
      pinPulseDurationGPIOB,
      pinPulsePeriodGPIOB,
      pinModeGPIOC,
      pinStateGPIOC,
      pinPulseDurationGPIOC,
      pinPulsePeriodGPIOC,
      IdLedColour,
      PressureScaling,
      FlowScaling,
      Enabled
    };

    // Built last because it subscribes to SettingRead on Ana2Gain, Ana2Offset and FirmwareType,
    // which must already exist.
    PressureConfiguration = new BoardPressureConfiguration(Ana2Gain, Ana2Offset, FirmwareType);
  }

  /// <summary>
  /// Only the defaults change, to 1 (Dial); current values stay until RestoreDefaults runs.
  /// </summary>
  public void SetToGPDefault()
  {
    ManualModeSource.changeDefualt(1);
    PidModeSetpointSource.changeDefualt(1);
  }

  /// <summary>
  /// Only the defaults change, to 3 (AnalogIn); current values stay until RestoreDefaults runs.
  /// </summary>
  public void SetToSPMDefault()
  {
    ManualModeSource.changeDefualt(3);
    PidModeSetpointSource.changeDefualt(3);
  }

  /// <summary>
  /// Source and type settings are covered because they derive from BoardIntSetting. Read-only int
  /// settings get back their last reported value, because their default follows each read. Settings
  /// of neither type are skipped.
  /// </summary>
  public void RestoreDefaults()
  {
    foreach (BoardSetting setting in AllSettings)
    {
      if (setting is BoardIntSetting)
      {
        var intSetting = (BoardIntSetting)setting;
        intSetting.Value = intSetting.DefaultValue;
      }
      else if(setting is BoardFloatSetting)
      {
        var floatSetting = (BoardFloatSetting)setting;
        floatSetting.Value = floatSetting.DefaultValue;
      }
      // Sleeps 10 ms for each of the 50 settings, so the calling thread blocks for at least half a
      // second.
      Thread.Sleep(10);
    }
  }

  public void SaveToFile(string filename)
  {
    using (StreamWriter sw = new StreamWriter(filename))
    {
      // Writes, for example, "SW : 2 : 0". Version.MinorRevision is the low 16 bits of Revision,
      // and LoadFromFile compares with the same field.
      sw.WriteLine("SW : " + Assembly.GetEntryAssembly()!.GetName()!.Version!.Major + " : " + Assembly.GetEntryAssembly()!.GetName()!.Version!.MinorRevision);
      // Also labelled "SW", but it carries the board's firmware major and minor numbers, which are
      // -1 if never read.
      sw.WriteLine("SW : " + FirmwareVersion.Value + " : " + FirmwareVersionMinor.Value);
      sw.WriteLine("Reg ID, Value");
      foreach (BoardSetting setting in AllSettings)
      {
        // Matched by display name, so renaming that setting would put it back in the file.
        if (setting.name == "Digital Pressure") continue; // skip the digital pressure read only value
        sw.WriteLine(setting.ToString());
      }
    }
  }

  /// <summary>
  /// Expects the layout SaveToFile writes. int.Parse accepts the spaces around each number. A file
  /// with fewer than two lines, or without two colons per version line, throws before any setting
  /// changes.
  /// </summary>
  public void LoadFromFile(string filename)
  {
    using (StreamReader sr = new StreamReader(filename))
    {
      string? line = sr.ReadLine();
      string[] splitSW = line!.Split(':');
      int filesoftwareMajorVer = int.Parse(splitSW[1]);
      int filesoftwareMinorVer = int.Parse(splitSW[2]);
      line = sr.ReadLine();
      string[] splitFW = line!.Split(':');
      int filefirmwareMajorVer = int.Parse(splitFW[1]);
      int filefirmwareMinorVer = int.Parse(splitFW[2]);

      // On a version mismatch the user is asked; answering No returns with nothing applied.
      if ((Assembly.GetEntryAssembly()!.GetName()!.Version!.Major != filesoftwareMajorVer) ||
        (Assembly.GetEntryAssembly()!.GetName()!.Version!.MinorRevision != filesoftwareMinorVer))
      {
        if (MessageBox.Show("Settings file software vesion differes from the Current software.\nThis may cause Issues.\n\nProceed?", "App Verison Mismatch", MessageBoxButton.YesNo) == MessageBoxResult.No)
        {
          return;
        }
      }

      // Until the board's versions are read they are -1, so any saved file triggers this question.
      if ((FirmwareVersion.Value != filefirmwareMajorVer) ||
        (FirmwareVersionMinor.Value != filefirmwareMinorVer))
      {
        if (MessageBox.Show("Settings file firmware vesion differes from the Current firmware.\nThis may cause Issues.\n\nProceed?", "Firmware Verison Mismatch", MessageBoxButton.YesNo) == MessageBoxResult.No)
        {
          return;
        }
      }

      // Discards the "Reg ID, Value" line.
      line = sr.ReadLine(); // consume that header...


      // Each line is applied to the first writable setting with a matching index; lines with an
      // unknown or read-only index are ignored, so the board's own readings stay.
      while ((line = sr.ReadLine()) != null)
      {
        // Read-only settings are skipped before FromString runs, so their values never come from
        // the file. For other settings, a non-matching index returns false and leaves the setting
        // unchanged.
        foreach (BoardSetting setting in AllSettings)
        {
          if (!setting.ReadOnly && setting.FromString(line))
          {
            break;
          }
        }
      }
    }
  }

}
