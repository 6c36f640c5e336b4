/*
 * Keeps one connection to an Advantech ADAM module through AdamSocket, polls its alarm input and
 * output coils on a background thread, and reports what it finds through two events. Event carries
 * polling results: alarm triggers, alarm-out changes and a disconnect notice. Response carries
 * replies to GetObject and AlarmOutControl. GetObject stops the reconnect timer, publishes
 * adamInfo and then starts polling. A failed input read stops the loop, raises DEVICE_DISCONNECT
 * and starts a 5-second timer that calls ConnectTimer. Every Modbus exchange locks deviceSocket,
 * so polling and output writes never interleave on the socket.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using Advantech.Adam;
using DataManAdam.EventArgs;
using DataManAdam.Enumerations;
using DataManAdam.DataStructure;
using System.Diagnostics;

namespace DataManAdam
{
    public partial class AdamDevice : IDisposable
    {
        /// <summary>
        /// serverGroupID receives connectionID in every raise shown here.
        /// </summary>
        public delegate void DeviceEventSink(int serverGroupID, DeviceEventArgs e);
        // event publisher
        private DeviceEventSink _Event;

        /// <summary>
        /// Thread event method
        /// </summary>
        public event DeviceEventSink Event
        {
            // Lock-free subscribe: the combined delegate is stored only if _Event still holds the
            // value read, otherwise another thread changed it and the loop retries with the new
            // list.
            add
            {
                DeviceEventSink next;
                DeviceEventSink comparand;

                do
                {
                    comparand = _Event;
                    next = (DeviceEventSink)System.Delegate.Combine(comparand, value);
                }
                while (System.Threading.Interlocked.CompareExchange<DeviceEventSink>(ref _Event, next, comparand) != comparand);
            }
            // Same retry loop; removing a handler that is not subscribed leaves the list
            // unchanged.
            remove
            {
                DeviceEventSink next;
                DeviceEventSink comparand;

                do
                {
                    comparand = _Event;
                    next = (DeviceEventSink)System.Delegate.Remove(comparand, value);
                }
                while (System.Threading.Interlocked.CompareExchange<DeviceEventSink>(ref _Event, next, comparand) != comparand);
            }
        }

        // event publisher
        private DeviceEventSink _Response;

        public event DeviceEventSink Response
        {
            add
            {
                DeviceEventSink next;
                DeviceEventSink comparand;

                do
                {
                    comparand = _Response;
                    next = (DeviceEventSink)System.Delegate.Combine(comparand, value);
                }
                while (System.Threading.Interlocked.CompareExchange<DeviceEventSink>(ref _Response, next, comparand) != comparand);
            }
            remove
            {
                DeviceEventSink next;
                DeviceEventSink comparand;

                do
                {
                    comparand = _Response;
                    next = (DeviceEventSink)System.Delegate.Remove(comparand, value);
                }
                while (System.Threading.Interlocked.CompareExchange<DeviceEventSink>(ref _Response, next, comparand) != comparand);
            }
        }


        /// <summary>
        /// Key by which DataMan finds this device, and the first argument of every raised event.
        /// </summary>
        public int connectionID;
        public AdamSocket deviceSocket;
        /// <summary>
        /// AlarmInCount, AlarmOutCount and alarmOutStatus must be filled in before StartThread,
        /// since the polling loop reads them on every pass.
        /// </summary>
        public AdamInfo adamInfo;


        public Thread connectionSensorThread;
        /// <summary>
        /// Loop flag, cleared by EndThread, by Disconnect, or by the thread itself when reading the
        /// alarm inputs fails.
        /// </summary>
        public bool bConnectionSensorThread;
        public Timer connectTimer;

        public string ipAddress;
        public int port;
        public string userID;
        public string password;

        public AdamDevice(int CnxID)
        {
            connectionID = CnxID;
            deviceSocket = new AdamSocket();
            adamInfo = new AdamInfo();
            bConnectionSensorThread = false;
        }

        public void Dispose()
        {
            EndTimer();
            EndThread();

            if (deviceSocket != null)
            {
                deviceSocket.Disconnect();
                deviceSocket = null;
            }
        }

        #region THREAD
        /// <summary>
        /// Sets the flag before starting so the loop's first test passes; every call creates a new
        /// thread.
        /// </summary>
        public void StartThread()
        {
            bConnectionSensorThread = true;
            this.connectionSensorThread = new Thread(this.Thread_ConnectionSensorChecker);
            this.connectionSensorThread.Name = "SensorChecker";
            this.connectionSensorThread.Start();

        }

        public void EndThread()
        {
            bConnectionSensorThread = false;
        }

        #region THREAD EVENT METHOD
        private void Thread_ConnectionSensorChecker()
        {
            // One pass reads all coils and the input configuration, raises events, then sleeps 250
            // ms.
            while (bConnectionSensorThread == true)
            {
                // Coils are 1-based: alarm inputs start at coil 1, alarm outputs at coil 17.
                int ain_start = 1;
                int aout_start = 17;

                bool[] aInStatus;
                bool[] aOutStatus;
                byte[] ioConfig;

                bool aInRes;
                bool aOutRes;

                lock (deviceSocket)
                {
                    aInRes = deviceSocket.Modbus().ReadCoilStatus(ain_start, adamInfo.AlarmInCount, out aInStatus);
                    aOutRes = deviceSocket.Modbus().ReadCoilStatus(aout_start, adamInfo.AlarmOutCount, out aOutStatus);
                    deviceSocket.DigitalInput().GetIOConfig(out ioConfig);
                }
                if (aInRes)
                {
                    for (int i = 0; i < aInStatus.Length; i++)
                    {
                        // Without a configuration byte for every input channel, no trigger is
                        // raised on this pass.
                        if (ioConfig != null && ioConfig.Length >= aInStatus.Length)
                        {
                            // Fires when the coil state equals bit 0x80 of that channel's
                            // configuration byte. For example, i = 2 reading false with
                            // ioConfig[2] = 0x00 raises ALARM_TRIGGER with Data 3. The event
                            // repeats on every pass while the condition holds, not only on a
                            // change.
                            if ((!aInStatus[i] && (ioConfig[i] & 0x80) != 0x80) ||
                                    (aInStatus[i] && (ioConfig[i] & 0x80) == 0x80))
                            {
                                DeviceEventArgs deva = new DeviceEventArgs();
                                deva.Command = (uint)ADAM_COMMAND.ALARM_TRIGGER;
                                deva.Data = i + 1;//channelid
                                // Skipped once DataMan.Disconnect has detached the handlers, which
                                // it does before it stops this thread.
                                _Event?.Invoke(connectionID, deva);
                            }
                        }
                    }
                }
                else
                {
                    Trace.WriteLine("[ADAM_SP] ReadCoilStatus - AlarmIn Fail");

                    // Clears the flag before raising the event and returning, so the thread ends,
                    // and the timer is left to handle reconnecting.
                    bConnectionSensorThread = false;
                    // Alarm In Connection Fail
                    DeviceEventArgs deva2 = new DeviceEventArgs();
                    deva2.Command = (uint)ADAM_COMMAND.DEVICE_DISCONNECT;
                    _Event?.Invoke(connectionID, deva2);
                    StartTimer();
                    return;
                }

                if (aOutRes)
                {

                    for (int i = 0; i < aOutStatus.Length; i++)
                    {
                        // Compares against the cached state so each output change is reported
                        // once; alarmOutStatus must hold at least AlarmOutCount entries.
                        if (adamInfo.alarmOutStatus[i] != aOutStatus[i])
                        {
                            DeviceEventArgs deva = new DeviceEventArgs();
                            AlarmOutControl an = new AlarmOutControl();
                            deva.Command = (uint)ADAM_COMMAND.ALARMOUT_CONTROL;
                            an.Channel = i + 1;
                            an.Action = aOutStatus[i];
                            deva.Data = an;
                            _Event?.Invoke(connectionID, deva);

                            adamInfo.alarmOutStatus[i] = aOutStatus[i];
                        }
                    }

                }
                else
                {
                    // A failed output read is only traced; polling continues.
                    Trace.WriteLine("[ADAM_SP] ReadCoilStatus - AlarmOut Fail");
                }
                Thread.Sleep(250);
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Waits up to 5 s, enough for one pass plus its 250 ms sleep, before aborting the thread,
        /// so the socket is closed only after the loop has stopped using it.
        /// </summary>
        public void Disconnect()
        {
            bConnectionSensorThread = false;

            if (connectionSensorThread != null && !connectionSensorThread.Join(5000))
            {
                if (connectionSensorThread.IsAlive)
                {
                    connectionSensorThread.Abort();
                    connectionSensorThread.Join();
                }

            }
            deviceSocket.Disconnect();
        }

        /// <summary>
        /// Stops the reconnect timer first so its callbacks stop before polling begins.
        /// </summary>
        public void GetObject()
        {
            EndTimer();
            DeviceEventArgs deva = new DeviceEventArgs();
            deva.Data = adamInfo;
            deva.Command = (uint)ADAM_COMMAND.OBJECT_LIST;
            _Response(connectionID, deva);

            // AFTER GETTING DATASETup, BEGIN SENSOR THREAD
            StartThread();
        }

        public void AlarmOutControl( AlarmOutControl alarmOutControl)
        {
            DeviceEventArgs deva = new DeviceEventArgs();
            deva.Command = (uint)ADAM_COMMAND.ALARMOUT_CONTROL;


            // Channel 1 maps to coil 17, channel 4 to coil 20.
            int aout_coil = 17 + alarmOutControl.Channel - 1;
            lock (deviceSocket)
            {
                if (deviceSocket.Modbus().ForceSingleCoil(aout_coil, alarmOutControl.Action))
                {
                    alarmOutControl.ResCode = ADAM_RES_CODE.NOERR;
                }
                else
                {
                    alarmOutControl.ResCode = ADAM_RES_CODE.ERR_NETWORK;
                }
            }
            // The caller's object comes back with ResCode set. The cache is not updated here, so
            // the next poll also raises ALARMOUT_CONTROL on Event for the new state.
            deva.Data = alarmOutControl;

            _Response(connectionID, deva);

        }

        #region TIMER
        public void StartTimer()
        {
            if (connectTimer == null)
            {
                // First callback after 5 s, then every 5 s; a second call while the timer exists
                // does nothing.
                connectTimer = new Timer(new TimerCallback(ConnectTimer), this, 5000, 5000);
            }


        }
        public void EndTimer()
        {
            if (connectTimer != null)
            {
                // Dispose signals the handle once pending callbacks finish. The wait is capped at
                // 5 s, and the field is cleared first so StartTimer can create a fresh timer.
                WaitHandle waitHandle = new AutoResetEvent(false);
                connectTimer.Dispose(waitHandle);
                connectTimer = null;
                waitHandle.WaitOne(5000, false);
                waitHandle.Close();
                waitHandle = null;
            }
        }
        #endregion


    }
}
