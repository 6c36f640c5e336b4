/*
 * Holds one ADAM module's network and model details plus its alarm channel counts and a cache of
 * the last alarm-out coil states. The polling thread in AdamDevice uses the counts to size each
 * coil read and compares each new output read against alarmOutStatus.
 */
namespace DataManAdam.DataStructure
{
    public class AdamInfo
    {
        string ipAddress;

        public string IpAddress
        {
            get { return ipAddress; }
            set { ipAddress = value; }
        }
        int port;

        public int Port
        {
            get { return port; }
            set { port = value; }
        }
        string macAddress;

        public string MacAddress
        {
            get { return macAddress; }
            set { macAddress = value; }
        }
        string subnet;

        public string Subnet
        {
            get { return subnet; }
            set { subnet = value; }
        }
        string gateway;

        public string Gateway
        {
            get { return gateway; }
            set { gateway = value; }
        }
        string deviceName;

        public string DeviceName
        {
            get { return deviceName; }
            set { deviceName = value; }
        }
        string description;

        public string Description
        {
            get { return description; }
            set { description = value; }
        }
        string modelName;

        public string ModelName
        {
            get { return modelName; }
            set { modelName = value; }
        }
        string modelType;

        public string ModelType
        {
            get { return modelType; }
            set { modelType = value; }
        }



        int alarmInCount;

        public int AlarmInCount
        {
            get { return alarmInCount; }
            set { alarmInCount = value; }
        }
        int alarmOutCount;

        public int AlarmOutCount
        {
            get { return alarmOutCount; }
            set { alarmOutCount = value; }
        }
        /// <summary>
        /// Indexed by zero-based channel; holds the last reported state of each output coil.
        /// </summary>
        public bool[] alarmOutStatus;

        /// <summary>
        /// Counts the device itself plus each channel: 4 inputs and 4 outputs give 9.
        /// </summary>
        public int GetObjectCount()
        {
            return 1 + AlarmInCount + AlarmOutCount;
        }
    }
}
