/*
 * A static entry point that owns a single DataMan and re-raises its Event and Response on static
 * events. The static constructor creates the instance and subscribes it on first use of the class.
 * Callers reach devices through DM.
 */
using DataManAdam;
using DataManAdam.EventArgs;

namespace DataManLibAdam
{
    public static class DataManager
    {
        // Event Method
        public delegate void DeviceEventSink(int serverGroupID, DeviceEventArgs e);

        // event publisher
        private static DeviceEventSink _Event;

        /// <summary>
        /// Thread event method
        /// </summary>
        public static event DeviceEventSink Event
        {
            // Lock-free subscribe: retries until no other thread replaced _Event between the read
            // and the store.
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
        private static DeviceEventSink _Response;

        public static event DeviceEventSink Response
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

        static DataMan dm;
        public static DataMan DM
        {
            get { return dm; }
        }

        /// <summary>
        /// Runs once before the first use of DataManager, so DM is never null when read.
        /// </summary>
        static DataManager()
        {
            dm = new DataMan();
            dm.Event += new DataMan.DeviceEventSink(dm_Event);
            dm.Response += new DataMan.DeviceEventSink(dm_Response);
        }

        private static void dm_Response(int serverGroupID, DeviceEventArgs e)
        {
            // Copied to a local so a concurrent unsubscribe cannot leave a null between the check
            // and the call.
            DeviceEventSink handler = _Response;
            if (handler != null)
                handler(serverGroupID, e);
        }

        private static void dm_Event(int serverGroupID, DeviceEventArgs e)
        {
            DeviceEventSink handler = _Event;
            if (handler != null)
                handler(serverGroupID, e);
        }

    }
}
