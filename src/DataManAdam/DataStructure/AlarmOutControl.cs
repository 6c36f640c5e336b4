/*
 * Carries one alarm-out request in and its outcome back out: Channel and Action are set by the
 * caller, and AdamDevice sets ResCode and sends the same object in its Response. The polling
 * thread also uses it to report an output change.
 */
using DataManAdam.Enumerations;

namespace DataManAdam.DataStructure
{
    /// <summary>
    /// Alarm Out Channel
    /// </summary>
    public class AlarmOutControl
    {
        int channel;

        /// <summary>
        /// 1-based channel number.
        /// </summary>
        public int Channel
        {
            get { return channel; }
            set { channel = value; }
        }
        bool action;

        /// <summary>
        /// True sets the coil, false clears it.
        /// </summary>
        public bool Action
        {
            get { return action; }
            set { action = value; }
        }
        ADAM_RES_CODE resCode;

        public ADAM_RES_CODE ResCode
        {
            get { return resCode; }
            set { resCode = value; }
        }
    }
}
