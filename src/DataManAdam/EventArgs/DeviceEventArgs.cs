using System;

namespace DataManAdam.EventArgs
{
    /// <summary>
    /// Command holds an ADAM_COMMAND value; Data's type depends on it: ADAM_RES_CODE, channel
    /// int, AdamInfo or AlarmOutControl.
    /// </summary>
    public class DeviceEventArgs : System.EventArgs
    {

        public object Data { get; set; }
        public uint Command { get; set; }
    }
}
