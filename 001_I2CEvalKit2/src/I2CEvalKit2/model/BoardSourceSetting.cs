namespace I2CEvalKit2.model
{
  /// <summary>
  /// Integer setting whose value selects the input source of a control mode.
  /// </summary>
  public class BoardSourceSetting : BoardIntSetting
  {
    public Sources Source
    {
      // Values outside the enum still cast, so Source may hold an unnamed number.
      get { return (Sources)Value; }
      set { Value = (short)value; }
    }

    public BoardSourceSetting(short value, int index, string Name, bool ReadOnly) : base(value, index,Name,ReadOnly)
    {
      this.SettingRead += (s, e) =>
      {
      };
    }

    public enum Sources
    {
      Manual = 0,                           //!< Set value is taken as the point to drive towards.
      Dial = 1,                             //!< Set value is adjusted by the level of the potentiometer.
      Pressure = 2,                         //!< Set value is automatically calculated to maintain constant pressure.
      AnalogIn = 3,                         //!< Analog input level 1 is used as the set value level.
      ExternalFlow = 4,                     //!< External flow measurement is used to drive the pump.
      DigitalPressure = 5                   //!< MPP / MPS / MPRLS Sensor
    }
  }

}
