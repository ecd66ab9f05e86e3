namespace GalviNix.model
{
    /// <summary>
    /// Represents board setting of integer for displaying etc
    /// </summary>
    public class BoardIntSetting : BoardSetting
    {
        private short val = 0;
        /// <summary>
        /// Any assignment marks the setting unwritten, even when the value is unchanged.
        /// </summary>
        public short Value { get { return val; } set { val = value; Written = false; } }

        public short DefaultValue { get; private set; }

        public BoardIntSetting(short value, int index)
        {
            DefaultValue = value;
            val = value;
            Index = index;
            // The constructor value is both the current and default value.
            Written = true; // No point saving a setting that we've just read...
        }
    }
}
