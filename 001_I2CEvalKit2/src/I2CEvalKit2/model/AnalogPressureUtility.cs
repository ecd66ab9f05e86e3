/*
 * Lists the pressure units an analog input can be shown in. It also keeps one shared list of
 * combo-box entries, each pairing a unit's display text with its enum value, so a selection
 * control can bind to the list and read the chosen unit back from the selected entry.
 */
using I2CEvalKit2.viewmodel;
using System.Collections.ObjectModel;
using System.Windows.Controls;

namespace I2CEvalKit2.model
{
  public static class AnalogPressureUtility
  {
    public enum PressureUnits
    {
      mBar,                                  //!< Output in mBar
      mmHg,                                 //!< Output in mmHg
      PSI,                                  //!< Output in Psi
      kPa,                                  //!< Output in kPa
      inHg,                                 //!< Output in inHg
      inH20,                                //!< Output in inH20
      cmH20                                 //!< Output in cmH20
    }

    /// <summary>
    /// Static and shared by every user, with one entry per PressureUnits member in enum order. Each
    /// entry is a WPF ComboBoxItem, so it belongs to the thread that first touches this class.
    /// </summary>
    public static ObservableCollection<AnalogPressureOption> AnalogPressureOptions = new ObservableCollection<AnalogPressureOption>()
    {
      new AnalogPressureOption("mBar", PressureUnits.mBar ),
      new AnalogPressureOption("mmHg", PressureUnits.mmHg),
      new AnalogPressureOption("PSI", PressureUnits.PSI),
      new AnalogPressureOption("kPa", PressureUnits.kPa),
      new AnalogPressureOption("inHg", PressureUnits.inHg),
      new AnalogPressureOption("inH20", PressureUnits.inH20),
      new AnalogPressureOption("cmH20", PressureUnits.cmH20)
    };
  }

  public class AnalogPressureOption : ComboBoxItem
  {
    public AnalogPressureUtility.PressureUnits Unit { get; private set; }


    public AnalogPressureOption(string diplaytext, AnalogPressureUtility.PressureUnits unit)
    {
      // Content is what the combo box shows; Unit is what callers read after a selection.
      Content = diplaytext;
      Unit = unit;
    }
  }
}
