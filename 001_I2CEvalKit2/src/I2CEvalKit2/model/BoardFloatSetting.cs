/*
 * Holds one double-valued board setting with its index, a default and two text forms: Data
 * round-trips through the current culture, while ToString and FromString use "index, value" with
 * invariant formatting.
 */
using System;
using System.Globalization;

namespace I2CEvalKit2.model
{
    public class BoardFloatSetting : BoardSetting
    {
        private double val;
        public double Value { get { return val; }
            // Every assignment clears Written and notifies Data; for a read-only setting the
            // default follows each new value.
            set { val = value; Written = false; RaisePropertyChangedEvent(nameof(Data)); if (ReadOnly) { DefaultValue = val; } } }
        public void changeDefualt(double val)
        {
            DefaultValue = val;
        }
        public override string Data
        {
            get => Value.ToString();
            set => Value = double.Parse(value);
        }

        public double DefaultValue { get; private set; }

        public BoardFloatSetting(double value, int index, string Name, bool ReadOnly)
        {
            this.ReadOnly = ReadOnly;
            name = Name;
            DefaultValue = value;
            val = value;
            Index = index;
            // A newly built setting counts as written until Value is first assigned.
            Written = true;
        }
        public override string ToString() { return Index.ToString() + ", " + Value.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Expects "index, value" with a decimal point, as ToString writes it whatever the culture;
        /// returns false if the index differs and throws on malformed text.
        /// </summary>
        public override bool FromString(string input)
        {
            var components = input.Split(',');
            if (Index == int.Parse(components[0]))
            {
                // components[1] keeps the space after the comma, as in " 1.5" from "3, 1.5", and
                // the default number style accepts it.
                Value = double.Parse(components[1], CultureInfo.InvariantCulture);
                return true;
            }
            return false;
        }
    }
}
