namespace I2CEvalKit2.model
{
    /// <summary>
    /// Flow unit stored on the board as a short holding the enum number.
    /// </summary>
    public class BoardFlowUnits : BoardIntSetting
    {
        public FlowUnitUtility.Units Unit
        {
            get => (FlowUnitUtility.Units)Value;
            set => Value = (short)value;
        }
        public BoardFlowUnits(short value, int index, string Name, bool ReadOnly) : base(value, index, Name, ReadOnly)
        {
            // An empty handler keeps raising SettingRead from failing when nothing else is
            // subscribed.
            SettingRead += delegate { };//due to being read only, setting will never be read!
        }
    }
}
