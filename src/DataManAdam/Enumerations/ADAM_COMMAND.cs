/*
 * Command codes placed in DeviceEventArgs.Command to tell receivers what Data holds.
 */
namespace DataManAdam.Enumerations
{
    public enum ADAM_COMMAND : uint
    {
        NONE = 0,
        DEVICE_CONNECT = 1,
        DEVICE_DISCONNECT = 2,
        OBJECT_LIST = 3,
        ALARM_TRIGGER = 4,
        ALARMOUT_CONTROL = 5,
    }
}
