namespace GalviNix.model
{
    /// <summary>
    /// Represents control source setting for displaying etc
    /// </summary>
    public class BoardSourceSetting : BoardIntSetting
    {
        public enum Sources {Manual, Dial, Pressure, AnalogIn, ExternalFlow}
        public Sources Source {
            get
            {
                return (Sources)Value;
            }
            set
            {
                // Writes through Value, so setting a source also marks it unwritten.
                Value = (short)value;
            }
        }
        public BoardSourceSetting(short value, int index) : base(value, index) {
            // An empty handler keeps SettingRead non-null.
            SettingRead += (s, e) => { }; // nothing for now...
        }
    }
}
