/*
 * Keeps analog channel B's gain and offset in a pressure unit the user chooses. It waits until the
 * gain, the offset and the board type have each reported a read or a timeout, then infers the
 * current unit by finding which unit's factor times the nominal gain lies closest to the gain.
 * After that, setting PressureUnit rescales gain and offset by the ratio of the two units'
 * factors. On a single pump module the unit is fixed to mBar and cannot be changed.
 */
using System.Runtime.CompilerServices;

namespace I2CEvalKit2.model
{
  public class BoardPressureConfiguration
  {
    /// <summary>
    /// Size of one mmHg in each unit: for example 1 mmHg = 1.33322 mBar = 0.133322 kPa.
    /// </summary>
    private static Dictionary<AnalogPressureUtility.PressureUnits, double> scalingFactor = new Dictionary<AnalogPressureUtility.PressureUnits, double>()
    {
      { AnalogPressureUtility.PressureUnits.mBar, 1.33322},
      { AnalogPressureUtility.PressureUnits.mmHg, 1 },
      { AnalogPressureUtility.PressureUnits.PSI, 0.0193368 },
      { AnalogPressureUtility.PressureUnits.kPa, 0.133322 },
      { AnalogPressureUtility.PressureUnits.inHg, 0.0393701 },
      { AnalogPressureUtility.PressureUnits.inH20, 0.535776 },
      { AnalogPressureUtility.PressureUnits.cmH20, 1.35951 }
    };

    /// <summary>
    /// Expected gain in mmHg per board type. Types missing from this table fall back to the unknown
    /// entry.
    /// </summary>
    private static Dictionary<BoardTypeSetting.BoardTypes, double> nominalGainAtmmHg = new Dictionary<BoardTypeSetting.BoardTypes, double>()
    {
      { BoardTypeSetting.BoardTypes.unknown, 1612 },
      { BoardTypeSetting.BoardTypes.fastResponse, 1612 },
      { BoardTypeSetting.BoardTypes.costOptimised, 1612 },
      { BoardTypeSetting.BoardTypes.singlePumpModule, 1 },
      { BoardTypeSetting.BoardTypes.softDriver, 1612 },
    };

    private BoardFloatSetting gain;
    private BoardFloatSetting offset;
    private BoardTypeSetting type;

    private bool canSetUnit;

    public AnalogPressureUtility.PressureUnits PressureUnit
    {
      get { return pressureUnit; }
      set
      {
        // Changes are ignored until settingRead has inferred the unit, and they are never allowed
        // on a single pump module.
        if (value == pressureUnit || !canSetUnit) return;

        // For example, going from mmHg to kPa turns a gain of 1612 into 1612 * 0.133322 / 1 ≈
        // 214.9. The offset is scaled the same way.
        gain.Value = gain.Value * scalingFactor[value] / scalingFactor[pressureUnit];
        offset.Value = offset.Value * scalingFactor[value] / scalingFactor[pressureUnit];
        pressureUnit = value;
      }
    }

    private AnalogPressureUtility.PressureUnits pressureUnit = AnalogPressureUtility.PressureUnits.mmHg;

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

    /// <summary>
    /// Called once per setting, by a read or by its timeout; the handler detaches so each setting
    /// counts only once. Reads and timeouts come on different threads, so calls run one at a time.
    /// </summary>
    [MethodImpl(MethodImplOptions.Synchronized)]
    private void settingRead(object? sender, EventArgs e)
    {
      BoardSetting setting = (BoardSetting)sender!;
      setting.SettingRead -= settingRead;
      liveSettings.Add(setting);
      // The HashSet holds each of the three settings once, so detection runs only after the gain,
      // the offset and the type have all reported, whether each read succeeded or timed out.
      if (liveSettings.Count() >= 3)
      {
        double nomGain = nominalGainAtmmHg.GetValueOrDefault(type.BoardType, nominalGainAtmmHg[BoardTypeSetting.BoardTypes.unknown]);
        if(type.BoardType == BoardTypeSetting.BoardTypes.singlePumpModule)
        {
          pressureUnit = AnalogPressureUtility.PressureUnits.mBar;
          return;
        }
        // With the default gain of 2130 and a nominal gain of 1612, mBar gives |2130 - 2149.2| ≈
        // 19, cmH20 gives about 61.5 and mmHg gives 518, so mBar is chosen.
        var closestUnit = scalingFactor.OrderBy(sf =>
        {
          return Math.Abs(gain.Value - sf.Value * nomGain);
        }).First();
        pressureUnit = closestUnit.Key;
        canSetUnit = true;
      }
    }
  }
}
