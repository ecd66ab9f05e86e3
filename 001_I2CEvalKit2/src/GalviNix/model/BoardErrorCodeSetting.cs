namespace GalviNix.model
{
    /// <summary>
    /// Represents board error code for displaying etc
    /// </summary>
    public class BoardErrorCodeSetting : BoardIntSetting
    {
        /// <summary>
        /// Order matters: the board's integer value is cast directly, so 0 is NO_ERROR and 3 is
        /// UNDER_FREQ_ERR.
        /// </summary>
        public enum BoardErrorCode {NO_ERROR, SHORT_ERR, OVER_FREQ_ERR, UNDER_FREQ_ERR};
        public BoardErrorCode ErrorCode { get { return (BoardErrorCode)Value; } }
        public BoardErrorCodeSetting(short value, int index) : base(value, index) { }
    }
}
