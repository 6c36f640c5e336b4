/*
 * Keeps a list of AdamDevice objects keyed by connection ID and passes calls from outside to the
 * matching device. Each device's Event and Response are subscribed to OnEvent and OnResponse,
 * which re-raise them on DataMan's own events. Handlers run on the caller's thread, so
 * polling-thread events reach subscribers on that thread. A connect with an ID already present
 * does nothing; unknown IDs are ignored by the other operations.
 */
using System;
using System.Collections.Generic;
using DataManAdam.EventArgs;
using DataManAdam.DataStructure;

namespace DataManAdam
{
    /// <summary>
    /// The list is read and changed with no lock.
    /// </summary>
    public sealed class DataMan
    {
        /// <summary>
        /// Same signature as AdamDevice.DeviceEventSink, so device events pass through unchanged.
        /// </summary>
        public delegate void DeviceEventSink(int serverGroupID, DeviceEventArgs e);
        // event publisher
        private DeviceEventSink _Event;

        /// <summary>
        /// Thread event method
        /// </summary>
        public event DeviceEventSink Event
        {
            // Compare-and-swap loop: retries until no other thread replaced _Event between the
            // read and the store.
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




        private List<AdamDevice> deviceList = new List<AdamDevice>();

        public DataMan()
        {

        }

        
        /// <summary>
        /// fire event
        /// </summary>
        /// <param name="serverGroupID"></param>
        /// <param name="e"></param>
        public void OnEvent(int serverGroupID, DeviceEventArgs e)
        {
            // Copy to a local so an unsubscribe on another thread between the check and the call
            // cannot pass null on.
            DeviceEventSink handler = _Event;
            if (handler == null)
                return;

            // Runs the handlers synchronously despite the method's name.
            BeginFireDeviceEvent(handler, serverGroupID, e);
        }

        /// <summary>
        /// fire event
        /// </summary>
        /// <param name="serverGroupID"></param>
        /// <param name="e"></param>
        public void OnResponse(int serverGroupID, DeviceEventArgs e)
        {
            // Copied to a local for the same reason as in OnEvent.
            DeviceEventSink handler = _Response;
            if (handler == null)
                return;

            BeginFireDeviceEvent(handler, serverGroupID, e);
        }

        private void BeginFireDeviceEvent(DeviceEventSink dels, int serverGroupID, DeviceEventArgs e)
        {
            dels.Invoke(serverGroupID, e);
        }
        /// <summary>
        /// Completion callback for a delegate started with BeginInvoke: it takes the delegate back
        /// from the remoting AsyncResult, calls EndInvoke and swallows any exception the handler
        /// threw.
        /// </summary>
        private void EndFireDeviceEvent(IAsyncResult ar)
        {
            try
            {
                DeviceEventSink dels = (DeviceEventSink)(((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate);
                dels.EndInvoke(ar);
            }
            catch (Exception)
            {
            }
        }


        public void Connect(int CnxID, string modelName, string address, int port, string userID, string password,uint bReconnect)
        {
            // Find is a linear search, and each ID maps to at most one device because duplicates
            // return early below.
            AdamDevice dev = deviceList.Find(item => item.connectionID == CnxID);

            // TO LIST
            if (dev == null)
            {
                dev = new AdamDevice(CnxID);
                dev.Event += new AdamDevice.DeviceEventSink(OnEvent);
                dev.Response += new AdamDevice.DeviceEventSink(OnResponse);
                deviceList.Add(dev);
            }
            else
                return;

            // Subscribing happens before the device connects, so no event raised while connecting
            // is lost.
            dev.Connect(modelName, address, port, userID, password, bReconnect);
        }

        public void Disconnect(int CnxID)
        {
            AdamDevice dev = deviceList.Find(item => item.connectionID == CnxID);
            if (dev != null)
            {
                // A new delegate on the same target and method compares equal, so this removes the
                // handlers added in Connect. Detaching first means the final events from the
                // stopping thread go nowhere.
                dev.Event -= new AdamDevice.DeviceEventSink(OnEvent);
                dev.Response -= new AdamDevice.DeviceEventSink(OnResponse);

                // Stops the polling thread and closes the socket before the device is dropped and
                // disposed.
                dev.Disconnect();
                deviceList.Remove(dev);
                dev.Dispose();
                dev = null;
            }
        }


        public void GetAdamDevice(int CnxID)
        {
            AdamDevice dev = deviceList.Find(item => item.connectionID == CnxID);
            if (dev != null)
            {
                // Publishes the device data through Response and starts polling.
                dev.GetObject();
            }
        }

        public void AlarmOutControl(int CnxID, AlarmOutControl alarmoutControl)
        {
            AdamDevice dev = deviceList.Find(item => item.connectionID == CnxID);
            if (dev != null)
            {
                // The reply, with ResCode filled in, arrives through Response.
                dev.AlarmOutControl(alarmoutControl);
            }
        }

    }
}
