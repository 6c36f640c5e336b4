/*
 * Runs DataManager against module servers on loopback, one per Host, each under its own connection
 * ID. Host subscribes to DataManager's shared static Event and Response and keeps only what
 * carries its ID in two queues. On Dispose it disconnects, unsubscribes and stops its module. Next
 * waits on a queue for a given command and data. The tests cover connect results, the object list,
 * alarm triggers, alarm-output commands and reports, link loss with reconnect, and disconnect.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using AdamModule;
using DataManAdam.DataStructure;
using DataManAdam.Enumerations;
using DataManAdam.EventArgs;
using DataManLibAdam;
using Xunit;

namespace DataManAdam.Tests
{
    /// <summary>
    /// Each test covers one thing a host asks or hears through DataManager, with its own
    /// connection ID and module stand-in.
    /// </summary>
    public class DataManagerTests
    {
        /// <summary>
        /// A host's view of one connection ID: what DataManager raises for it.
        /// </summary>
        private sealed class Host : IDisposable
        {
            public readonly int ID;
            public readonly ModuleServer Module;
            /// <summary>
            /// Events holds what DataManager raises on its own (triggers, output reports, link
            /// changes); Responses holds answers to calls such as Connect.
            /// </summary>
            public readonly BlockingCollection<DeviceEventArgs> Events = new BlockingCollection<DeviceEventArgs>();
            public readonly BlockingCollection<DeviceEventArgs> Responses = new BlockingCollection<DeviceEventArgs>();

            public Host(int id, string model = "ADAM-6050")
            {
                ID = id;
                // Port 0 makes the server bind any free port; after Start, Module.Port holds the
                // bound one, so later restarts listen on that same port.
                Module = new ModuleServer(model, 0);
                Module.Start();
                // Every host sees every connection's traffic, so the handlers below drop what is
                // for another ID; several hosts can share one test.
                DataManager.Event += OnEvent;
                DataManager.Response += OnResponse;
            }

            private void OnEvent(int id, DeviceEventArgs e)
            {
                if (id == ID) Events.Add(e);
            }

            private void OnResponse(int id, DeviceEventArgs e)
            {
                if (id == ID) Responses.Add(e);
            }

            public ADAM_RES_CODE Connect(string model = "ADAM-6050", uint bReconnect = 0)
            {
                DataManager.DM.Connect(ID, model, "127.0.0.1", Module.Port, "user", "password", bReconnect);
                // Waits up to the default 12 s for the DEVICE_CONNECT response and casts its data;
                // if none comes, Next gives null and this line throws.
                return (ADAM_RES_CODE)Next(Responses, ADAM_COMMAND.DEVICE_CONNECT).Data;
            }

            public void Dispose()
            {
                // Disconnects before unsubscribing; Stop afterwards closes any sockets the server
                // still holds.
                DataManager.DM.Disconnect(ID);
                DataManager.Event -= OnEvent;
                DataManager.Response -= OnResponse;
                Module.Stop();
            }
        }

        /// <summary>
        /// The first of the queue's items with this command (and data, if given) within the wait,
        /// or null.
        /// </summary>
        private static DeviceEventArgs Next(BlockingCollection<DeviceEventArgs> queue, ADAM_COMMAND command, object data = null, int milliseconds = 12000)
        {
            // Each TryTake gets only the time left of the whole wait, so a stream of non-matching
            // items cannot stretch it; those items are taken from the queue and lost.
            Stopwatch watch = Stopwatch.StartNew();
            DeviceEventArgs e;
            while (queue.TryTake(out e, Math.Max(0, milliseconds - (int)watch.ElapsedMilliseconds)))
            {
                // data.Equals compares boxed values: 3 matches an int 3, and ADAM_RES_CODE.NOERR
                // matches only that same enum value.
                if (e.Command == (uint)command && (data == null || data.Equals(e.Data)))
                {
                    return e;
                }
            }
            return null;
        }

        [Fact]
        public void Connect_AnswersNoErrOrWhyNot()
        {
            using (Host host = new Host(1))
            using (Host closed = new Host(2))
            using (Host other = new Host(3, "ADAM-6060"))
            using (Host unknown = new Host(4, "ADAM-6017"))
            {
                // Stopping this server before connecting leaves a closed port, hence ERR_NETWORK.
                closed.Module.Stop();
                Assert.Equal(ADAM_RES_CODE.NOERR, host.Connect());
                Assert.Equal(ADAM_RES_CODE.ERR_NETWORK, closed.Connect());
                // The ADAM-6060 server reports 0x6060 while the host connects as ADAM-6050, so the
                // name check fails.
                Assert.Equal(ADAM_RES_CODE.ERR_DEVICE_MODEL_MISMATCH, other.Connect());
                // The server reports 0x6017 here, so the names agree, but ADAM-6017 has no entry
                // in the model channel table, and that alone gives the mismatch.
                Assert.Equal(ADAM_RES_CODE.ERR_DEVICE_MODEL_MISMATCH, unknown.Connect("ADAM-6017"));
            }
        }

        [Fact]
        public void GetAdamDevice_AnswersTheModelsObjectList()
        {
            using (Host host = new Host(11))
            using (Host unknown = new Host(12))
            {
                host.Connect();
                DataManager.DM.GetAdamDevice(11);
                AdamInfo info = (AdamInfo)Next(host.Responses, ADAM_COMMAND.OBJECT_LIST).Data;
                Assert.Equal("ADAM-6050", info.ModelName);
                Assert.Equal("127.0.0.1", info.IpAddress);
                Assert.Equal(host.Module.Port, info.Port);
                Assert.Equal(12, info.AlarmInCount);
                Assert.Equal(6, info.AlarmOutCount);
                // 19 objects for this model, which has 12 inputs and 6 outputs.
                Assert.Equal(19, info.GetObjectCount());

                DataManager.DM.GetAdamDevice(12);
                // Connection 12 was never connected, and no response for it is queued when this is
                // checked, right after the call.
                Assert.Empty(unknown.Responses);
            }
        }

        [Fact]
        public void AlarmIn_TriggersOnOpenOrInvertedInputs()
        {
            using (Host host = new Host(21))
            {
                host.Connect();
                DataManager.DM.GetAdamDevice(21);
                // Every server input starts on, a closed loop, so nothing triggers within 600 ms.
                Assert.Null(Next(host.Events, ADAM_COMMAND.ALARM_TRIGGER, null, 600));

                host.Module.SetInput(3, false);
                // Opening input 3 raises a trigger whose data is the input number.
                Assert.NotNull(Next(host.Events, ADAM_COMMAND.ALARM_TRIGGER, 3));
                host.Module.SetInput(3, true);
                // Input 3 is closed again first, so the next trigger can only come from input 5,
                // still on but now flagged inverted by bit 0x80 at register 40305.
                host.Module.SetInverted(5, true);
                Assert.NotNull(Next(host.Events, ADAM_COMMAND.ALARM_TRIGGER, 5));
            }
        }

        [Fact]
        public void AlarmOutControl_SwitchesTheCoilOrAnswersErrNetwork()
        {
            using (Host host = new Host(31))
            {
                host.Connect();
                DataManager.DM.AlarmOutControl(31, new AlarmOutControl { Channel = 2, Action = true });
                Assert.Equal(ADAM_RES_CODE.NOERR, ((AlarmOutControl)Next(host.Responses, ADAM_COMMAND.ALARMOUT_CONTROL).Data).ResCode);
                // Channel 2 is coil 18: outputs start at coil 17, so channel N is coil 16 + N.
                Assert.True(host.Module.Coil(18));

                // The ADAM-6050 has 6 outputs; channel 17 is past them and is still answered
                // through Responses, with ERR_NETWORK as its code.
                DataManager.DM.AlarmOutControl(31, new AlarmOutControl { Channel = 17, Action = true });
                Assert.Equal(ADAM_RES_CODE.ERR_NETWORK, ((AlarmOutControl)Next(host.Responses, ADAM_COMMAND.ALARMOUT_CONTROL).Data).ResCode);
            }
        }

        [Fact]
        public void AlarmOutReport_IsRaisedOncePerChange()
        {
            using (Host host = new Host(41))
            {
                host.Connect();
                DataManager.DM.GetAdamDevice(41);
                DataManager.DM.AlarmOutControl(41, new AlarmOutControl { Channel = 3, Action = true });

                // The report comes through Events, apart from the command's own answer on
                // Responses.
                AlarmOutControl report = (AlarmOutControl)Next(host.Events, ADAM_COMMAND.ALARMOUT_CONTROL).Data;
                Assert.Equal(3, report.Channel);
                Assert.True(report.Action);
                // No second report comes within a further second, though the output stays on.
                Assert.Null(Next(host.Events, ADAM_COMMAND.ALARMOUT_CONTROL, null, 1000));
            }
        }

        [Fact]
        public void LinkLoss_IsReportedAndReconnected()
        {
            using (Host host = new Host(51))
            {
                // A device with no Event subscriber goes on polling through an open input, and
                // still hands a lost link to the reconnect timer.
                AdamDevice alone = new AdamDevice(52);
                // Connect calls the response handler without a null check, so one is attached
                // here; Event is left without a handler.
                alone.Response += delegate { };
                alone.Connect("ADAM-6050", "127.0.0.1", host.Module.Port, "user", "password", 0);
                host.Module.SetInput(4, false);
                alone.GetObject();
                // Gives the polling time to run with input 4 open before the link is cut.
                Thread.Sleep(600);
                host.Module.Stop();
                Stopwatch watch = Stopwatch.StartNew();
                // Waits up to 12 s for the device to notice the lost link and create its reconnect
                // timer.
                while (alone.connectTimer == null && watch.ElapsedMilliseconds < 12000)
                {
                    Thread.Sleep(20);
                }
                Assert.NotNull(alone.connectTimer);
                alone.Dispose();

                // With the module stopped and bReconnect 1, the first connect fails but starts the
                // retry timer.
                Assert.Equal(ADAM_RES_CODE.ERR_NETWORK, host.Connect("ADAM-6050", 1));
                host.Module.Start();
                // The success after a retry arrives as an Event, not a Response, once the
                // restarted server listens on its old port.
                Assert.NotNull(Next(host.Events, ADAM_COMMAND.DEVICE_CONNECT, ADAM_RES_CODE.NOERR));

                DataManager.DM.GetAdamDevice(51);
                host.Module.SetInput(4, false);
                Assert.NotNull(Next(host.Events, ADAM_COMMAND.ALARM_TRIGGER, 4));
                host.Module.Stop();
                // Stopping the module while the device is connected is reported as
                // DEVICE_DISCONNECT.
                Assert.NotNull(Next(host.Events, ADAM_COMMAND.DEVICE_DISCONNECT));
                host.Module.Start();
                Assert.NotNull(Next(host.Events, ADAM_COMMAND.DEVICE_CONNECT, ADAM_RES_CODE.NOERR));

                DataManager.DM.GetAdamDevice(51);
                // The server's coils outlive Stop and Start, so input 4 is still open and triggers
                // again after the new object-list request.
                Assert.NotNull(Next(host.Events, ADAM_COMMAND.ALARM_TRIGGER, 4));
            }
        }

        [Fact]
        public void Disconnect_StopsEventsClosesTheSocketAndFreesTheID()
        {
            using (Host host = new Host(61))
            {
                host.Connect();
                DataManager.DM.GetAdamDevice(61);
                host.Module.SetInput(1, false);
                Assert.NotNull(Next(host.Events, ADAM_COMMAND.ALARM_TRIGGER, 1));

                DataManager.DM.Disconnect(61);
                // Drains triggers queued before Disconnect, so only later ones are counted.
                while (host.Events.TryTake(out _)) { }
                Assert.Null(Next(host.Events, ADAM_COMMAND.ALARM_TRIGGER, null, 600));
                Stopwatch watch = Stopwatch.StartNew();
                // Serve drops a client only once its read fails, so this polls up to 5 s for the
                // count to fall.
                while (host.Module.ClientCount > 0 && watch.ElapsedMilliseconds < 5000)
                {
                    Thread.Sleep(20);
                }
                Assert.Equal(0, host.Module.ClientCount);

                // Connecting again under the same ID succeeds, so Disconnect freed it.
                Assert.Equal(ADAM_RES_CODE.NOERR, host.Connect());
            }
        }
    }
}
