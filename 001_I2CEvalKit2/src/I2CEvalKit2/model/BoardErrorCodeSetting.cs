/*
 * Read-only integer setting labelled "Board Error Code" whose stored short is read back as a
 * BoardErrorCode; numbers outside 0–3 cast unchanged.
 */
namespace I2CEvalKit2.model
{
    public class BoardErrorCodeSetting : BoardIntSetting
    {
        public enum BoardErrorCode
        {
            NO_ERROR = 0, SHORT_ERR = 1, OVER_FREQ_ERR = 2, UNDER_FREQ_ERR = 3
        }
        public BoardErrorCode ErrorCode { get { return (BoardErrorCode)Value; } }
        public BoardErrorCodeSetting(short value, int index) : base(value, index, "Board Error Code", true) { }
    }
}
