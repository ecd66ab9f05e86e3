/*
 * Defines the pressure units as numbered enum values and a shared list of combo box entries
 * pairing each unit's label with its value. The list is in value order, so entry i holds unit i,
 * and an entry's Unit casts straight to the short that BoardDigitalPressureUnits stores.
 */
using System.Windows.Controls;

namespace I2CEvalKit2.model
{
    public static class DigitalPressureUtility
    {
        public enum Units
        {
            /// <summary>
            /// These numbers are the stored setting values, so renumbering changes how existing
            /// shorts are read.
            /// </summary>
            mBar = 0,
            mmHg = 1,
            PSI = 2,
            kPa = 3,
            inHg = 4,
            inH20 = 5,
            cmH20 = 6
        }

        public static System.Collections.ObjectModel.ObservableCollection<DigitalPressureOption> DigitalPressureOptions
            = new System.Collections.ObjectModel.ObservableCollection<DigitalPressureOption>()
            {
                new DigitalPressureOption("mBar",Units.mBar),
                new DigitalPressureOption("mmHg",Units.mmHg),
                new DigitalPressureOption("PSI",Units.PSI),
                new DigitalPressureOption("kPa",Units.kPa),
                new DigitalPressureOption("inHg",Units.inHg),
                new DigitalPressureOption("inH20",Units.inH20),
                new DigitalPressureOption("cmH20",Units.cmH20)
            };
    }
    public class DigitalPressureOption : ComboBoxItem
    {
        public DigitalPressureUtility.Units Unit { get; private set; }
        public DigitalPressureOption(string diplaytext, DigitalPressureUtility.Units unit)
        {
             Content =diplaytext ;
            Unit = unit;
        }
    }
}
