using System;

namespace GalviNix.model
{
    /// <summary>
    /// Represents board setting of floats for displaying etc
    /// </summary>
    public class BoardFloatSetting : BoardSetting
    {
        private double val = 0;
        /// <summary>
        /// Any assignment marks the setting unwritten, even when the value is unchanged.
        /// </summary>
        public Double Value { get { return val; } set { val = value; Written = false; } }

        public Double DefaultValue { get; private set; }
        public BoardFloatSetting(double value, int index)
        {
            DefaultValue = value;
            val = value;
            Index = index;
            // The constructor value is both the current and default value.
            Written = true; // No point saving a setting that we've just read...
        }
    }
}
