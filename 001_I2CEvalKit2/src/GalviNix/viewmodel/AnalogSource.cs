/*
 * Exposes a measured value together with an offset and gain held in board float settings, for
 * binding. Min is the offset, Max is offset plus gain, and ValueScaled places Value within that
 * span. Offset and Gain are edited as text and parsed into the settings.
 */
using System;
using System.Text.RegularExpressions;

namespace GalviNix.viewmodel
{
    public class AnalogSource : ObservableObject
    {
        private double val;
        private model.BoardFloatSetting offset;
        private model.BoardFloatSetting gain;

        public AnalogSource(model.BoardFloatSetting offset, model.BoardFloatSetting gain)
        {
            this.offset = offset;
            this.gain = gain;
            notify();
        }

        public double Value
        {
            get { return val; }
            set
            {
                // ValueScaled and ValueStr are derived from Value, so they are raised along with
                // it.
                val = value; RaisePropertyChangedEvent("Value");
                RaisePropertyChangedEvent("ValueScaled");
                RaisePropertyChangedEvent("ValueStr");
            }
        }

        public double ValueScaled
        {
            get
            {
                // With offset 1, gain 4 and Value 3, this gives (3-1)/4 = 0.5. A zero gain divides
                // by zero in double, giving infinity or NaN rather than an exception.
                return (Value - Min) / Range;
            }
        }

        public string ValueStr
        {
            get { return Value.ToString("G4"); }
        }

        public string Offset
        {
            get { return offset.Value.ToString("G5"); }
            // notify runs even when the text is rejected, so a bound box re-reads and shows the
            // stored value again.
            set { if (isANumber(value)) { offset.Value = float.Parse(value); } notify(); }
        }

        public string Gain
        {
            get { return gain.Value.ToString("G5"); }
            set { if (isANumber(value)) { gain.Value = float.Parse(value); } notify(); }
        }

        public double Min
        {
            get
            {
                return offset.Value;
            }
        }

        public double Max
        {
            get { return Min + gain.Value; }
        }

        public double Range
        {
            // This equals the gain up to rounding.
            get { return Max - Min; }
        }

        /// <summary>
        /// Raises every property that depends on offset or gain.
        /// </summary>
        private void notify() { RaisePropertyChangedEvent("Offset"); RaisePropertyChangedEvent("Gain"); RaisePropertyChangedEvent("Min"); RaisePropertyChangedEvent("Max"); RaisePropertyChangedEvent("Range"); RaisePropertyChangedEvent("ValueScaled"); }

        private bool isANumber(string s)
        {
            // Succeeds if a run of digits appears in s and float.Parse takes it.
            Match m = Regex.Match(s, @"(\d+\.?\d*)");
            return m.Success && float.TryParse(s, out _);
        }
    }
}
