/*
 * Checks BoardSettings, its pressure configuration, AnalogSource, a pump view model and
 * ReaderHandler with no board attached, driving them only through their values, text lines and
 * read events. The expectations fix the default values, the "index, value" line format, which
 * settings a save writes, and how the gain that is read picks the pressure unit. Some tests run
 * the matching GalviNix classes next to the I2CEvalKit2 ones, and the two are expected to handle
 * bad text differently. ReaderHandler's lists are static, so its test changes state that lasts for
 * the rest of the run.
 */
using System.Globalization;
using I2CEvalKit2.model;
using I2CEvalKit2.viewmodel;
using Xunit;

namespace I2CEvalKit2.Tests;

public class BoardSettingsTests
{
    [Fact]
    public void SaveToFileWritesVersionsHeaderAndEverySettingButDigitalPressure()
    {
        var settings = new BoardSettings(false);
        settings.SetVal.Value = 12.5;
        string file = Path.GetTempFileName();
        try
        {
            settings.SaveToFile(file);
            string[] lines = File.ReadAllLines(file);
            Assert.StartsWith("SW : ", lines[0]);
            // With no board read, the version line holds -1 twice.
            Assert.Equal("SW : -1 : -1", lines[1]);
            Assert.Equal("Reg ID, Value", lines[2]);
            // After the header, each setting's line follows in AllSettings order, except the one
            // for index 39.
            Assert.Equal(settings.AllSettings.Select(s => s.ToString()).Where(l => !l.StartsWith("39,")), lines.Skip(3));
            // SetVal's line: register index 23, a comma and a space, then the value.
            Assert.Contains("23, 12.5", lines);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void RestoreDefaultsPutsChangedSettingsBackButKeepsReadOnlyValuesAsRead()
    {
        var settings = new BoardSettings(false);
        settings.SetVal.Value = 5;
        settings.Mode.Value = 2;
        settings.Enabled.Value = 1;
        settings.FirmwareVersion.Value = 7;
        settings.RestoreDefaults();
        Assert.Equal(0, settings.Enabled.Value);
        // Changed settings return to their defaults, while FirmwareVersion keeps the value it was
        // given.
        Assert.Equal(250, settings.SetVal.Value);
        Assert.Equal(0, settings.Mode.Value);
        Assert.Equal(7, settings.FirmwareVersion.Value);
    }

    [Fact]
    public void BoardDefaultsChangeOnlyTheDefaultsUntilRestored()
    {
        var settings = new BoardSettings(false);
        settings.SetToSPMDefault();
        // Right after SetToSPMDefault, the value is still unchanged; only RestoreDefaults applies
        // the new defaults.
        Assert.Equal(1, settings.ManualModeSource.Value);
        Assert.Equal(3, settings.PidModeSetpointSource.DefaultValue);
        settings.RestoreDefaults();
        Assert.Equal(BoardSourceSetting.Sources.AnalogIn, settings.ManualModeSource.Source);
        settings.SetToGPDefault();
        settings.RestoreDefaults();
        Assert.Equal(BoardSourceSetting.Sources.Dial, settings.PidModeSetpointSource.Source);
    }

    [Fact]
    public void FromStringTakesOnlyItsOwnIndex()
    {
        var settings = new BoardSettings(false);
        // A line whose index is not the setting's own is refused and leaves the value as it was
        // (PowerLimitMilliwatts is index 1, SetVal is index 23).
        Assert.False(settings.PowerLimitMilliwatts.FromString("23, 900"));
        Assert.False(settings.SetVal.FromString("1, 900"));
        Assert.Equal(1000, settings.PowerLimitMilliwatts.Value);
        Assert.Equal(250, settings.SetVal.Value);

        Assert.True(settings.PowerLimitMilliwatts.FromString("1, 900"));
        Assert.True(settings.SetVal.FromString("23, 12.25"));
        Assert.Equal(900, settings.PowerLimitMilliwatts.Value);
        Assert.Equal(12.25, settings.SetVal.Value);
        // A value loaded from text is not marked as written to the board.
        Assert.False(settings.SetVal.Written);
    }

    [Fact]
    public void AFloatLineReadsBackTheSameWhereTheDecimalSeparatorIsAComma()
    {
        var settings = new BoardSettings(false);
        settings.SetVal.Value = 12.5;
        var comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        comma.NumberFormat.NumberDecimalSeparator = ",";
        CultureInfo before = CultureInfo.CurrentCulture;
        // CurrentCulture is put back in the finally block because it stays set on the thread for
        // any test that runs later.
        CultureInfo.CurrentCulture = comma;
        try
        {
            string line = settings.SetVal.ToString();
            settings.SetVal.Value = 0;
            Assert.True(settings.SetVal.FromString(line));
            Assert.Equal(12.5, settings.SetVal.Value);
        }
        finally { CultureInfo.CurrentCulture = before; }
    }
}

public class BoardPressureConfigurationTests
{
    /// <summary>
    /// Raises SettingRead on gain, offset and firmware type, as if the board had just been read.
    /// </summary>
    static void ReadAll(BoardSettings settings)
    {
        settings.Ana2Gain.CallSettingRead();
        settings.Ana2Offset.CallSettingRead();
        settings.FirmwareType.CallSettingRead();
    }

    [Fact]
    public void UnitIsFoundFromTheReadGainAndAChangeRescalesGainAndOffset()
    {
        var settings = new BoardSettings(false);
        var config = settings.PressureConfiguration;
        config.PressureUnit = AnalogPressureUtility.PressureUnits.PSI;
        // Before any read, asking for PSI leaves the unit at mmHg and the gain at its default of
        // 2130.
        Assert.Equal(AnalogPressureUtility.PressureUnits.mmHg, config.PressureUnit);
        Assert.Equal(2130, settings.Ana2Gain.Value);

        settings.FirmwareType.Value = (short)BoardTypeSetting.BoardTypes.fastResponse;
        settings.Ana2Gain.Value = 1612 * 1.33322;
        settings.Ana2Offset.Value = -100;
        ReadAll(settings);
        // On a fastResponse board, a gain of 1612 × 1.33322 is read as mBar.
        Assert.Equal(AnalogPressureUtility.PressureUnits.mBar, config.PressureUnit);

        config.PressureUnit = AnalogPressureUtility.PressureUnits.mmHg;
        Assert.Equal(AnalogPressureUtility.PressureUnits.mmHg, config.PressureUnit);
        Assert.Equal(1612, settings.Ana2Gain.Value, 6);
        // Switching to mmHg divides both gain and offset by 1.33322: 1612 for the gain and about
        // −75.006 for the offset.
        Assert.Equal(-100 / 1.33322, settings.Ana2Offset.Value, 6);
    }

    [Fact]
    public void SinglePumpModuleStaysInMbar()
    {
        var settings = new BoardSettings(false);
        settings.FirmwareType.Value = (short)BoardTypeSetting.BoardTypes.singlePumpModule;
        ReadAll(settings);
        settings.PressureConfiguration.PressureUnit = AnalogPressureUtility.PressureUnits.mmHg;
        // A singlePumpModule board stays in mBar whatever unit is asked for.
        Assert.Equal(AnalogPressureUtility.PressureUnits.mBar, settings.PressureConfiguration.PressureUnit);
        Assert.Equal(2130, settings.Ana2Gain.Value);
    }

    [Fact]
    public void AnUnlistedBoardTypeIsNamedUnknownAndScaledAsAnUnknownBoard()
    {
        var settings = new BoardSettings(false);
        // Type 0 is not a listed board type.
        settings.FirmwareType.Value = 0;
        Assert.Equal("Unknown", settings.FirmwareType.Name);
        ReadAll(settings);
        Assert.Equal(AnalogPressureUtility.PressureUnits.mBar, settings.PressureConfiguration.PressureUnit);
    }
}

public class AnalogSourceTests
{
    [Fact]
    public void OffsetAndGainTakeNumbersOnlyAndScaleTheValue()
    {
        var offset = new BoardFloatSetting(1, 24, "Offset", false);
        var gain = new BoardFloatSetting(4, 25, "Gain", false);
        var source = new AnalogSource(offset, gain);

        source.Offset = "none";
        source.Gain = "";
        source.Offset = "1a";
        // "none", "" and "1a" are not numbers, so offset and gain keep 1 and 4.
        Assert.Equal(1, offset.Value);
        Assert.Equal(4, gain.Value);

        source.Gain = "8";
        source.Offset = "2";
        Assert.Equal(8, gain.Value);
        source.Value = 6;
        // Offset 2 and gain 8 give 0.5 for 6, which fits (6 − 2) / 8.
        Assert.Equal(0.5, source.ValueScaled);

        var older = new GalviNix.viewmodel.AnalogSource(new GalviNix.model.BoardFloatSetting(1, 24), new GalviNix.model.BoardFloatSetting(4, 25));
        older.Gain = "4x";
        // The GalviNix version strips the letters from "4x" rather than refusing the text.
        Assert.Equal("4", older.Gain);
    }
}

public class PumpViewModelTests
{
    [Fact]
    public void WithoutABoardCommandsDoNothingAndTextThatIsNoNumberIsRefused()
    {
        var pump = new AdvancedControlViewModel();
        pump.StartStopPump.Execute(null);
        pump.RestoreDefaults.Execute(null);
        Assert.False(pump.Enabled);
        pump.PidProportional = "5 mW";
        // With no board attached, text that is not a number leaves the proportional term at "0".
        Assert.Equal("0", pump.PidProportional);

        var older = new GalviNix.viewmodel.SimplePlotViewModel();
        older.StartStopPump.Execute(null);
        older.SetTargetPowerFromString.Execute(null);
        Assert.Null(older.TargetPowerString);
    }
}

public class ReaderHandlerTests
{
    [Fact]
    public void AConnectedNameIsRefusedAndLeftOutOfThePortList()
    {
        ReaderHandler.COM_Ports = new List<COM_Connection> { new("/dev/ttyA"), new("/dev/ttyB") };
        // The pump count is taken after this entry, so the test can show that a refused request
        // adds no pump.
        ReaderHandler.Pumps.Add(null);
        ReaderHandler.Connected_Ports.Add("/dev/ttyA");
        int pumps = ReaderHandler.Pumps.Count;

        // A request for a name already in Connected_Ports returns -1.
        Assert.Equal(-1, ReaderHandler.Request_Connection(new COM_Connection("/dev/ttyA"), (s, e) => { }, () => { }, () => { }));
        Assert.Equal(pumps, ReaderHandler.Pumps.Count);
        Assert.Equal(new[] { "/dev/ttyB" }, ReaderHandler.GetPorts().Select(p => p.name));
    }
}
