using System.Threading;
using System.Collections.Generic;
using DataManAdam.EventArgs;
using DataManAdam.Enumerations;
using System.Diagnostics;

namespace DataManAdam
{
    public partial class AdamDevice
    {
        /// <summary>
        /// Alarm in and alarm out counts of the models whose inputs start at coil 1 and outputs at
        /// coil 17.
        /// </summary>
        private static readonly Dictionary<string, int[]> modelChannels = new Dictionary<string, int[]>
        {
            { "ADAM-6050", new int[] { 12, 6 } },
            { "ADAM-6052", new int[] { 8, 8 } },
            { "ADAM-6060", new int[] { 6, 6 } },
            { "ADAM-6066", new int[] { 6, 6 } },
        };

        #region CONNECT
        /// <summary>
        /// Answers DEVICE_CONNECT with an ADAM_RES_CODE. The Modbus/TCP port has no login, so
        /// userID and password are only kept.
        /// </summary>
        public void Connect(string modelName, string address, int port, string userID, string password, uint bReconnect)
        {
            this.ipAddress = address;
            this.port = port;
            this.userID = userID;
            this.password = password;

            int[] channels;
            adamInfo.IpAddress = address;
            adamInfo.Port = port;
            adamInfo.ModelName = modelName;
            if (modelChannels.TryGetValue(modelName, out channels))
            {
                adamInfo.AlarmInCount = channels[0];
                adamInfo.AlarmOutCount = channels[1];
            }
            adamInfo.alarmOutStatus = new bool[adamInfo.AlarmOutCount];

            ADAM_RES_CODE resCode = OpenSocket();
            DeviceEventArgs deva = new DeviceEventArgs();
            deva.Command = (uint)ADAM_COMMAND.DEVICE_CONNECT;
            deva.Data = resCode;
            _Response(connectionID, deva);

            if (resCode != ADAM_RES_CODE.NOERR && bReconnect != 0)
            {
                StartTimer();
            }
        }

        /// <summary>
        /// (Re)opens the socket and checks the module name at holding register 40211, which holds
        /// the model number in hex digits, e.g. 0x6050 for an ADAM-6050.
        /// </summary>
        private ADAM_RES_CODE OpenSocket()
        {
            int[] moduleName;
            lock (deviceSocket)
            {
                if (!deviceSocket.Connect(ipAddress, port) || !deviceSocket.Modbus().ReadHoldingRegs(211, 1, out moduleName))
                {
                    Trace.WriteLine("[ADAM_SP] Connect - No answer from " + ipAddress + ":" + port);
                    return ADAM_RES_CODE.ERR_NETWORK;
                }
            }
            if (!modelChannels.ContainsKey(adamInfo.ModelName) || adamInfo.ModelName != "ADAM-" + moduleName[0].ToString("X4"))
            {
                Trace.WriteLine("[ADAM_SP] Connect - Module is not " + adamInfo.ModelName);
                return ADAM_RES_CODE.ERR_DEVICE_MODEL_MISMATCH;
            }
            return ADAM_RES_CODE.NOERR;
        }
        #endregion

        #region TIMER EVENT METHOD
        /// <summary>
        /// Reconnects every 5 seconds while the link is lost. After a success the timer is held
        /// until GetObject ends it, so the host hears DEVICE_CONNECT once.
        /// </summary>
        private void ConnectTimer(object state)
        {
            if (OpenSocket() != ADAM_RES_CODE.NOERR)
            {
                Trace.WriteLine("[ADAM_SP] ConnectTimer - Reconnect Fail");
                return;
            }
            connectTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            DeviceEventArgs deva = new DeviceEventArgs();
            deva.Command = (uint)ADAM_COMMAND.DEVICE_CONNECT;
            deva.Data = ADAM_RES_CODE.NOERR;
            _Event?.Invoke(connectionID, deva);
        }
        #endregion
    }
}
