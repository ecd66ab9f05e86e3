using System;
using System.Linq;
using System.Collections.Generic;

namespace GalviNix.model
{
    /// <summary>
    /// Tracks which user pressure unit the board gain and offset are expressed in, and rescales
    /// both when the unit changes.
    /// </summary>
    public class BoardPressureConfiguration
    {
        public enum PressureUnits { mBar, mmHg, PSI, kPa, inHg, inH2O };

        // We need a bool to ensure that we don't try to set the units until we've got the type, boardGain and offset
        bool canSetUnit = false;

        BoardFloatSetting gain;
        BoardFloatSetting offset;
        BoardTypeSetting type;

        public PressureUnits PressureUnit
        {
            get { return pressureUnit; }
            set
            {
                // Ignored until all three settings are read on a non single-pump board; before
                // then only the default unit is held.
                if (value != pressureUnit && canSetUnit)
                {
                    // E.g. If board gain = 1.6 (mbar/V), and existing units scaling = mBar (1.0), and we want to convert to mmHg (750.3)
                    // Need to multiply the gain by (existing scaling/new scaling) =  1/750.3
                    gain.Value = gain.Value * scalingFactor[value] / scalingFactor[pressureUnit];
                    offset.Value = offset.Value * scalingFactor[value] / scalingFactor[pressureUnit];

                    pressureUnit = value;
                }
            }
        }

        private PressureUnits pressureUnit = PressureUnits.mmHg; // default

        /// <summary>
        /// Companion class to board float settings that applies scaling and units to the pressure related settings
        /// </summary>
        /// <param name="pressureGain">Board gain</param>
        /// <param name="pressureOffset">Board offset</param>
        /// <param name="firmwareType">Board type</param>
        /// 

        private HashSet<BoardSetting> liveSettings = new HashSet<BoardSetting>();

        public BoardPressureConfiguration(BoardFloatSetting pressureGain, BoardFloatSetting pressureOffset, BoardTypeSetting firmwareType) 
        {
            gain = pressureGain;
            offset = pressureOffset;
            type = firmwareType;

            gain.SettingRead += settingRead;
            offset.SettingRead += settingRead;
            type.SettingRead += settingRead;
        }


        private void settingRead(object sender, EventArgs e)
        {
            // Need these to be available before we can convert between units
            var boardSetting = (BoardSetting)sender;
            // Unsubscribes so each setting counts once, whether its read succeeded or timed out.
            boardSetting.SettingRead -= settingRead;
            // The set also guards against counting the same setting twice.
            liveSettings.Add(boardSetting);

            // We wait until we have all three
            if (liveSettings.Count() == 3)
            {
                // Determing nominal gain for unit calc = if the board gain is 1.0, then the units are mBar, otherwise
                // presume the board type's nominal gain (e.g. 1612) to get the scaling
                double nomGain = nominalGainAtmmHg[type.BoardType];

                // This board type leaves unit changes disabled, so PressureUnit stays mBar.
                if (type.BoardType == BoardTypeSetting.BoardTypes.singlePumpModule)
                {
                    // We dont' need to do any calculations here because the boardgain/offset will be in mBAr with this
                    // board
                    pressureUnit = PressureUnits.mBar;
                    // Can't set as we don't have access to a serial port commenad - just a firmware type

                }
                else
                {
                    // Work out which unit scalingFactor best matches the gain setting
                    var closestUnit = scalingFactor.OrderBy(sf => Math.Abs(gain.Value - sf.Value * nomGain)).First();

                    pressureUnit = closestUnit.Key;
                    canSetUnit = true;
                }
            }
        }

        /// <summary>
        /// Dictionary - user unit, eg. Pascal, against scaling factor, that when multiplied by nominal board gain at mmHg
        /// gives the correct board gain for the user unit
        /// E.g. the nominal board gain at mmHg = 1612 mbar, so multiply user unit against 1612 to 
        /// make the correct pressure settings
        /// </summary>
        static Dictionary<PressureUnits, double> scalingFactor = new Dictionary<PressureUnits, double>()
        {
            {PressureUnits.mBar, 1.33322 }, // 1.333
            {PressureUnits.mmHg, 1 }, // 1.000
            {PressureUnits.PSI, 0.0193368 }, // 0.0193
            {PressureUnits.kPa, 0.133322 }, // 0.1333
            {PressureUnits.inHg, 0.0393701 }, // 0.0394
            {PressureUnits.inH2O, 0.535776 } // 0.5358
        };

        /// <summary>
        /// Lookup table for nominal gains of different board types in mmHg
        /// </summary>
        static Dictionary<BoardTypeSetting.BoardTypes, double> nominalGainAtmmHg = new Dictionary<BoardTypeSetting.BoardTypes, double>()
        {
            { BoardTypeSetting.BoardTypes.unknown, 1612},
            { BoardTypeSetting.BoardTypes.fastResponse, 1612},
            { BoardTypeSetting.BoardTypes.costOptimised, 1612},
            { BoardTypeSetting.BoardTypes.singlePumpModule, 1},
            { BoardTypeSetting.BoardTypes.softDriver , 1612},
        };
    }
}
