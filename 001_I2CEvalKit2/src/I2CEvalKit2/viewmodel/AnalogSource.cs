/*
 * Turns a live reading into a 0–1 position on a scale set by two float settings: offset gives Min
 * and gain gives the span, so offset 1, gain 4 and value 3 give Min 1, Max 5 and ValueScaled 0.5.
 * Offset and Gain are text for input boxes; valid text writes through to the setting, and every
 * setter re-announces the derived values.
 */
using System;
using LiveCharts;
using LiveCharts.Wpf;
using System.Windows;
using I2CEvalKit2.model;
using MCP2221IO;
using System.Windows.Controls;
using static System.Net.Mime.MediaTypeNames;
using System.Runtime.Intrinsics.X86;

namespace I2CEvalKit2.viewmodel
{
    public class AnalogSource : ObservableObject
    {

        public AnalogSource(BoardFloatSetting offset, BoardFloatSetting gain)
        {
            this.offset = offset;
            this.gain = gain;
            notify();
        }

        private double val = 0;
        private BoardFloatSetting offset;
        private BoardFloatSetting gain;

        public double Value
        {
            get => val;
            set { 
                val = value;
                RaisePropertyChangedEvent(nameof(Value));
                RaisePropertyChangedEvent(nameof(ValueScaled));
                RaisePropertyChangedEvent(nameof(ValueStr));
            }
        }

        /// <summary>
        /// With gain 0, Range is 0 and double division gives infinity or NaN rather than an
        /// exception.
        /// </summary>
        public double ValueScaled => ((Value) - Min)/Range;
        public string ValueStr => Value.ToString("G4");
        public string Offset { 
            get => offset.Value.ToString("G5"); 
            set{
                if(isANumber(value))
                    offset.Value = float.Parse(value);
                // Runs even when the text is rejected, so a bound box reads the stored value back.
                notify();
            } 
        }
        public string Gain
        {
            get => gain.Value.ToString("G5");
            set
            {
                if (isANumber(value))
                    gain.Value = float.Parse(value);
                notify();
            }
        }

        public double Min => offset.Value;
        public double Max => Min + gain.Value;
        public double Range => Max - Min;

        private void notify()
        {
            RaisePropertyChangedEvent("Offset");
            RaisePropertyChangedEvent("Gain");
            RaisePropertyChangedEvent("Min");
            RaisePropertyChangedEvent("Max");
            RaisePropertyChangedEvent("Range");
            RaisePropertyChangedEvent("ValueScaled");
        }

        /// <summary>
        /// The regex turns away text with no digit, such as "NaN" or "Infinity", which
        /// float.TryParse alone would accept.
        /// </summary>
        private bool isANumber(string s)
        {
            // A digit somewhere in the string, and text that float.Parse takes.
            return System.Text.RegularExpressions.Regex.Match(s, @"(\d+\.?\d*)").Success && float.TryParse(s, out _);
        }
    }
}
