/*
 * Holds one 16-bit integer board register: its current value, its default and its "index, value"
 * text form, which is used for display and for settings files.
 */
using I2CEvalKit2.viewmodel;

namespace I2CEvalKit2.model;

public class BoardIntSetting : BoardSetting
{
  private short val;
  public short Value
  {
    get
    {
      return val;
    }
    set
    {
      // Any assignment, even of the same number, marks the setting as not yet written and
      // refreshes bindings to Data.
      val = value;
      Written = false;
      RaisePropertyChangedEvent("Data");
      // For a read-only register the board's reported value becomes the default, so
      // RestoreDefaults gives it back unchanged.
      if (ReadOnly)
      {
        DefaultValue = val;
      }
    }
  }

  public void changeDefualt(short val)
  {
    DefaultValue = val;
  }


  public override string Data
  {
    get
    {
      return Value.ToString();
    }
    set
    {
      // short.Parse throws on text that is not a number or is outside -32768..32767, for example
      // "40000".
      Value = short.Parse(value);
    }
  }

  public short DefaultValue { get; private set; }

  public BoardIntSetting(short value, int index, string Name, bool ReadOnly)
  {
    this.ReadOnly = ReadOnly;
    name = Name;
    DefaultValue = value;
    val = value;
    Index = index;
    Written = true;
  }

  public override string ToString()
  {
    return $"{Index}, {Value}";
  }

  public override bool FromString(string input)
  {
    // For the line "23, 250", the index part 23 is compared with Index; int.Parse and short.Parse
    // accept the space after the comma.
    string[] split = input.Split(',');
    if (Index == int.Parse(split[0]))
    {
      Value = short.Parse(split[1]);
      return true;
    }
    return false;
  }

}
