/*
 * Connects one module as connection 1 and prints every event and response DataManager raises. It
 * turns typed lines of the form "N on" or "N off" into alarm-output commands until input ends or
 * "quit" is typed, then disconnects. Both handlers share Print, which asks for the module's object
 * list whenever a connect succeeds.
 */
using System;
using DataManAdam.DataStructure;
using DataManAdam.Enumerations;
using DataManAdam.EventArgs;
using DataManLibAdam;

namespace DataManExample
{
    /// <summary>
    /// Example host: drives one module as connection 1 through DataManager, prints what comes back
    /// and switches alarm outputs from typed lines.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Arguments: model, address, port and bReconnect (0 or 1).
        /// </summary>
        static void Main(string[] args)
        {
            // The handlers are attached before Connect so that its DEVICE_CONNECT answer is not
            // missed.
            DataManager.Event += (id, e) => Print("event", id, e);
            DataManager.Response += (id, e) => Print("response", id, e);
            // The two empty strings take the user ID and password places, and a non-zero fourth
            // argument asks for reconnect retries when the first connect fails.
            DataManager.DM.Connect(1, args[0], args[1], int.Parse(args[2]), "", "", uint.Parse(args[3]));

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                int channel;
                // The channel is not range-checked here; in the tests channel 2 switches coil 18,
                // and a channel past the outputs is answered with ERR_NETWORK.
                if (words.Length == 2 && int.TryParse(words[0], out channel) && (words[1] == "on" || words[1] == "off"))
                {
                    DataManager.DM.AlarmOutControl(1, new AlarmOutControl { Channel = channel, Action = words[1] == "on" });
                }
                else
                {
                    Console.WriteLine("not understood: " + line + " (N on, N off, quit)");
                }
            }
            DataManager.DM.Disconnect(1);
        }

        static void Print(string kind, int id, DeviceEventArgs e)
        {
            ADAM_COMMAND command = (ADAM_COMMAND)e.Command;
            AdamInfo info = e.Data as AdamInfo;
            AlarmOutControl control = e.Data as AlarmOutControl;
            // This is the fallback text; for ALARM_TRIGGER the data is the input number, so input
            // 3 prints as "channel 3".
            string data = Convert.ToString(e.Data);
            if (info != null)
            {
                data = info.ModelName + " " + info.IpAddress + ":" + info.Port + " inputs " + info.AlarmInCount +
                    " outputs " + info.AlarmOutCount + " objects " + info.GetObjectCount();
            }
            else if (control != null)
            {
                data = "channel " + control.Channel + " " + (control.Action ? "on " : "off ") + control.ResCode;
            }
            else if (command == ADAM_COMMAND.ALARM_TRIGGER)
            {
                data = "channel " + data;
            }
            Console.WriteLine(kind + " " + id + " " + command + " " + data);

            // The && limits the cast to DEVICE_CONNECT, whose data is a result code; a reconnect
            // reported as an event also leads to a new object-list request.
            if (command == ADAM_COMMAND.DEVICE_CONNECT && (ADAM_RES_CODE)e.Data == ADAM_RES_CODE.NOERR)
            {
                DataManager.DM.GetAdamDevice(1);
            }
        }
    }
}
