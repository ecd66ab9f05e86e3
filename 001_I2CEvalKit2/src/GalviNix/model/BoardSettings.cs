/*
 * Holds the host's copy of every value the board exposes, each as a typed setting object built
 * with a starting value and an index number. The constructor creates them, gathers them in
 * AllSettings and builds PressureConfiguration from three of them. SerialReader walks AllSettings
 * for three things: to send each setting not yet written as a #W command, to request each one with
 * #R, and to find the setting an #R reply names by its Index. That list is therefore the only path
 * between these objects and the board. RestoreDefaults resets int and float settings in place, and
 * BoardTypeSetting turns the firmware type number into an enum and a display name.
 */
using LiveCharts;
using GalviNix.model;

// !!IMPORTANT: If these are changed then the manual must instruct users how to update their boards with the original settings !!

namespace GalviNix.model
{
    /// <summary>
    /// Each property is set once in the constructor and has a private setter, so code elsewhere
    /// keeps working with these same instances and changes them through their Value and Written
    /// members.
    /// </summary>
    public class BoardSettings
    {
        // BoardSetting's regardless of mode
        // int settings:
        public BoardIntSetting Enabled { get; private set; } // 0: Pump turned off, 1: Pump turned on
        public BoardIntSetting PowerLimitMilliwatts { get; private set; }
        public BoardIntSetting EnableStreamMode { get; private set; }   // Enables regular updates of both settings and values
        public BoardIntSetting Mode { get; private set; } // 0: Manual, 1: PID (PID control of external value), 2: BangBang (Bang Bang control of external value)

        // BoardSetting's for manual mode
        public BoardSourceSetting ManualModeSource { get; private set; }

        // BoardSetting's for PID mode
        public BoardSourceSetting PidModeSetpointSource { get; private set; }
        public BoardSourceSetting PidModeMeasSource { get; private set; }
        public BoardFloatSetting PidProportionalCoeff { get; private set; }
        public BoardFloatSetting PidIntegralCoeff { get; private set; }
        public BoardFloatSetting PidIntegralLimitCoeff { get; private set; }
        public BoardFloatSetting PidDifferentialCoeff { get; private set; }

        // BoardSetting's for BangBang mode
        public BoardSourceSetting BangBangMeasSource { get; private set; }
        public BoardFloatSetting BangBangLowerThresh { get; private set; }
        public BoardFloatSetting BangBangUpperThresh { get; private set; }
        public BoardFloatSetting BangBangLowerPowerMilliwatts { get; private set; }
        public BoardFloatSetting BangBangUpperPowerMilliwatts { get; private set; }


        // Min & Max settings used for manual source and PID setpoint
        public BoardFloatSetting SetVal { get; private set; }

        // Analog path settings
        public BoardFloatSetting Ana1Offset { get; private set; }
        public BoardFloatSetting Ana1Gain { get; private set; }
        public BoardFloatSetting Ana2Offset { get; private set; }
        public BoardFloatSetting Ana2Gain { get; private set; }
        public BoardFloatSetting Ana3Offset { get; private set; }
        public BoardFloatSetting Ana3Gain { get; private set; }

        public BoardIntSetting StoreCurrentSettings { get; private set; } // 1 : Store all current settings into flash
        public BoardErrorCodeSetting ErrorCode { get; private set; }   // Bitwise error code - cleared after reading or writing setting 31

        public BoardIntSetting ResetPidAtTurnon { get; private set; } // 0 : Don't reset controller on turn on, 1 : Reset controller on turn on

        public BoardIntSetting FirmwareVersion { get; private set; } // i.e.: 13
        public BoardTypeSetting FirmwareType { get; private set; } // i.e.: (int)BoardTypeSetting.BoardTypes.fastResponse (1 = fastResponse, 2 = costOptimised)
        public BoardIntSetting FirmwareVersionMinor { get; private set; } // i.e.: 2
        public BoardFloatSetting DigitalPressure { get; private set; } // Digital pressure reading (mBar)
        public BoardFloatSetting DigitalPressureOffset { get; private set; } // Digital pressure offset (mBar)

        public BoardFloatSetting DrivePhase { get; private set; } // Estimated oscillation phase (radians)

        public BoardPressureConfiguration PressureConfiguration { get; private set; }

        /// <summary>
        /// A setting missing from this list is never sent by SerialReader's writer thread, never
        /// requested by ReadAll, never updated by an #R reply and never reset by RestoreDefaults.
        /// </summary>
        public System.Collections.Generic.List<BoardSetting> AllSettings { get; private set; }

        /// <summary>
        /// startEnabled only decides the starting value of Enabled; SerialReader passes false.
        /// </summary>
        public BoardSettings(bool startEnabled)
        {
            Enabled = new BoardIntSetting((short)(startEnabled ? 1 : 0), 0);
            PowerLimitMilliwatts = new BoardIntSetting(1000, 1);
            // Written is forced to false right after construction so SerialReader's writer thread
            // sends this value of 1 on its first sweep; ReadAll never requests this setting, so
            // its reads do not replace the value with the board's.
            EnableStreamMode = new BoardIntSetting(1, 2);
            EnableStreamMode.Written = false; // Ensure EnableStreamMode setting from the board isn't used
            Mode = new BoardIntSetting(0, 10);

            ManualModeSource = new BoardSourceSetting(1, 11);

            PidModeSetpointSource = new BoardSourceSetting(1, 12);
            PidModeMeasSource = new BoardSourceSetting(2, 13);
            PidProportionalCoeff = new BoardFloatSetting(100, 14);
            PidIntegralCoeff = new BoardFloatSetting(100, 15);
            PidIntegralLimitCoeff = new BoardFloatSetting(55000, 16);
            PidDifferentialCoeff = new BoardFloatSetting(0, 17);

            BangBangMeasSource = new BoardSourceSetting(2, 18);
            BangBangLowerThresh = new BoardFloatSetting(10, 19);
            BangBangUpperThresh = new BoardFloatSetting(50, 20);
            BangBangLowerPowerMilliwatts = new BoardFloatSetting(1000, 21);
            BangBangUpperPowerMilliwatts = new BoardFloatSetting(0, 22);


            // These start at -1, and the type at BoardTypes.unknown (also -1), so until an #R
            // reply stores a board value FirmwareType.Name reports "Unknown".
            FirmwareVersion = new BoardIntSetting(-1, 36);
            FirmwareType = new BoardTypeSetting(BoardTypeSetting.BoardTypes.unknown, 37);
            FirmwareVersionMinor = new BoardIntSetting(-1, 38);

            // Construction order here does not matter; the order of the Add calls below decides
            // the order of SerialReader's sweeps.
            SetVal = new BoardFloatSetting(1000, 23);
            Ana1Offset = new BoardFloatSetting(0, 24);
            Ana1Gain = new BoardFloatSetting(1000, 25);
            // Calibration for device 254
            // 0.4V = 10 mBar
            // 4.5V = 500 mBar
            Ana2Offset = new BoardFloatSetting(-723, 26);
            Ana2Gain = new BoardFloatSetting(1612, 27);
            Ana3Offset = new BoardFloatSetting(0, 28);
            Ana3Gain = new BoardFloatSetting(100, 29);
            StoreCurrentSettings = new BoardIntSetting(0, 30);
            ErrorCode = new BoardErrorCodeSetting(0, 31);

            ResetPidAtTurnon = new BoardIntSetting(1, 33);

            // These start at -1 until a read reply from the board replaces them.
            DigitalPressure = new BoardFloatSetting(-1, 39);
            DigitalPressureOffset = new BoardFloatSetting(-1, 40);
            DrivePhase = new BoardFloatSetting(-1, 41);

            // Settings are added in ascending Index order, but the indices skip numbers (3 to 9,
            // 32, 34 and 35 are unused), so a setting's list position is not its Index and
            // SerialReader looks settings up by Index. Of the 32 entries, ReadAll requests 31,
            // leaving out EnableStreamMode.
            AllSettings = new System.Collections.Generic.List<BoardSetting>();
            AllSettings.Add(Enabled);
            AllSettings.Add(PowerLimitMilliwatts);
            AllSettings.Add(EnableStreamMode);
            AllSettings.Add(Mode);
            AllSettings.Add(ManualModeSource);
            AllSettings.Add(PidModeSetpointSource);
            AllSettings.Add(PidModeMeasSource);
            AllSettings.Add(PidProportionalCoeff);
            AllSettings.Add(PidIntegralCoeff);
            AllSettings.Add(PidIntegralLimitCoeff);
            AllSettings.Add(PidDifferentialCoeff);
            AllSettings.Add(BangBangMeasSource);
            AllSettings.Add(BangBangLowerThresh);
            AllSettings.Add(BangBangUpperThresh);
            AllSettings.Add(BangBangLowerPowerMilliwatts);
            AllSettings.Add(BangBangUpperPowerMilliwatts);
            AllSettings.Add(SetVal);
            AllSettings.Add(Ana1Offset);
            AllSettings.Add(Ana1Gain);
            AllSettings.Add(Ana2Offset);
            AllSettings.Add(Ana2Gain);
            AllSettings.Add(Ana3Offset);
            AllSettings.Add(Ana3Gain);
            AllSettings.Add(StoreCurrentSettings);
            AllSettings.Add(ErrorCode);
            AllSettings.Add(ResetPidAtTurnon);
            AllSettings.Add(FirmwareVersion);
            AllSettings.Add(FirmwareType);
            AllSettings.Add(FirmwareVersionMinor);
            AllSettings.Add(DigitalPressure);
            AllSettings.Add(DigitalPressureOffset);
            AllSettings.Add(DrivePhase);

            // The same Ana2Gain, Ana2Offset and FirmwareType objects that are in AllSettings are
            // passed here, which is why this is built last, after they exist.
            PressureConfiguration = new BoardPressureConfiguration(Ana2Gain, Ana2Offset, FirmwareType);
        }

        /// <summary>
        /// Only BoardIntSetting and BoardFloatSetting values are reset; a setting of any other type
        /// is left as it is. BoardTypeSetting derives from BoardIntSetting, so FirmwareType takes
        /// the first branch.
        /// </summary>
        public void RestoreDefaults()
        {
            foreach (BoardSetting s in AllSettings)
            {
                if (s is BoardIntSetting)
                {
                    ((BoardIntSetting)s).Value = ((BoardIntSetting)s).DefaultValue;
                }
                else if (s is BoardFloatSetting)
                {
                    ((BoardFloatSetting)s).Value = ((BoardFloatSetting)s).DefaultValue;
                }
            }
        }

    }

    public class BoardTypeSetting : BoardIntSetting
    {
        /// <summary>
        /// A board may report a number with no member, such as 0 or 5; the cast in BoardType still
        /// yields that raw value rather than unknown.
        /// </summary>
        public enum BoardTypes { unknown = -1, fastResponse = 1, costOptimised = 2, singlePumpModule = 3, softDriver = 4 }
        /// <summary>
        /// Every BoardTypes member has an entry, so lookups for listed types never use the fallback
        /// in Name.
        /// </summary>
        private System.Collections.Generic.Dictionary<BoardTypes, string> BoardNames = new System.Collections.Generic.Dictionary<BoardTypes, string>()
        {
            { BoardTypes.unknown, "Unknown" }, { BoardTypes.fastResponse, "Fast Response" }, { BoardTypes.costOptimised, "Cost Optimised" }, { BoardTypes.singlePumpModule, "Single Pump Module" }, { BoardTypes.softDriver, "Soft Driver" }
        };

        /// <summary>
        /// A value that is not a listed type, for example 0 or 5 from a board, is named as unknown.
        /// </summary>
        public string Name { get { return BoardNames.GetValueOrDefault(BoardType, BoardNames[BoardTypes.unknown]); } }
        /// <summary>
        /// Unchecked cast of the stored short: a board value of 5 gives (BoardTypes)5, which equals
        /// no named member, while Name shows "Unknown".
        /// </summary>
        public BoardTypes BoardType { get { return (BoardTypes)Value; } }

        /// <summary>
        /// The enum value is stored as a short, so BoardTypes.unknown is held as -1 and
        /// fastResponse as 1.
        /// </summary>
        public BoardTypeSetting(BoardTypes defaultType, int index) : base((short)defaultType, index)
        { }
    }
}
