/*
 * Defines the flow units as numbered enum values and a shared list of combo box entries whose text
 * labels each unit. The list follows value order, so entry i holds unit i, and Unit casts to the
 * short that BoardFlowUnits keeps.
 */
using System.Windows.Controls;

namespace I2CEvalKit2.model
{
    public static class FlowUnitUtility
    {
        public enum Units
        {
            Lmin = 0,
            mLmin = 1,
            uLmin = 2,
            nLmin = 3,
        }

        public static System.Collections.ObjectModel.ObservableCollection<FlowUnitOption> FlowUnitOptions
            = new System.Collections.ObjectModel.ObservableCollection<FlowUnitOption>()
            {
                new FlowUnitOption("L/min",Units.Lmin),
                new FlowUnitOption("mL/min",Units.mLmin),
                new FlowUnitOption("uL/min",Units.uLmin),
                new FlowUnitOption("nl/min",Units.nLmin)
            };
    }
    public class FlowUnitOption : ComboBoxItem
    {
        public FlowUnitUtility.Units Unit { get; private set; }
        public FlowUnitOption(string diplaytext, FlowUnitUtility.Units unit)
        {
            Content = diplaytext;
            Unit = unit;
        }
    }
}
