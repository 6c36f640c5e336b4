// Stand-in for an ADAM-6000 Ethernet I/O module, which these machines lack: a Modbus/TCP server
// on 127.0.0.1 holding its coils, its module name and its input configuration.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace AdamModule
{
    /// <summary>
    /// Coils 1 to 16 are inputs, set only here; coils 17 to 32 are outputs, written by function 05.
    /// </summary>
    public class ModuleServer
    {
        /// <summary>
        /// Holding register 40211: the model number in hex digits, e.g. 0x6050.
        /// </summary>
        private const int moduleNameAddress = 210;

        /// <summary>
        /// Holding registers 40301 to 40316: one config per input, bit 0x80 = inverted.
        /// </summary>
        private const int ioConfigAddress = 300;

        private readonly bool[] coils = new bool[32];
        private readonly int[] ioConfig = new int[16];
        private readonly int moduleName;
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private TcpListener listener;

        public int Port { get; private set; }

        /// <summary>
        /// Every input starts on: a closed alarm loop. Port 0 takes any free port.
        /// </summary>
        public ModuleServer(string model, int port)
        {
            moduleName = Convert.ToInt32(model.Substring(model.Length - 4), 16);
            Port = port;
            for (int i = 0; i < 16; i++)
            {
                coils[i] = true;
            }
        }

        public int ClientCount
        {
            get { lock (clients) return clients.Count; }
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Loopback, Port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start(listener);
        }

        /// <summary>
        /// Closes the listener and every client connection, as an unplugged module would.
        /// </summary>
        public void Stop()
        {
            listener.Stop();
            lock (clients)
            {
                foreach (TcpClient client in clients)
                {
                    client.Close();
                }
                clients.Clear();
            }
        }

        public void SetInput(int input, bool on)
        {
            lock (coils) coils[input - 1] = on;
        }

        public void SetInverted(int input, bool on)
        {
            lock (coils) ioConfig[input - 1] = on ? ioConfig[input - 1] | 0x80 : ioConfig[input - 1] & ~0x80;
        }

        public bool Coil(int coil)
        {
            lock (coils) return coils[coil - 1];
        }

        private void Accept(object state)
        {
            TcpListener own = (TcpListener)state;
            try
            {
                while (true)
                {
                    TcpClient client = own.AcceptTcpClient();
                    lock (clients) clients.Add(client);
                    new Thread(Serve) { IsBackground = true }.Start(client);
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(object state)
        {
            TcpClient client = (TcpClient)state;
            try
            {
                NetworkStream stream = client.GetStream();
                byte[] header = new byte[7];
                while (Fill(stream, header))
                {
                    byte[] pdu = new byte[Math.Max(((header[4] << 8) | header[5]) - 1, 1)];
                    if (!Fill(stream, pdu))
                    {
                        break;
                    }
                    byte[] reply = Answer(pdu);
                    byte[] frame = new byte[7 + reply.Length];
                    Array.Copy(header, frame, 7);
                    frame[4] = (byte)((reply.Length + 1) >> 8);
                    frame[5] = (byte)(reply.Length + 1);
                    Array.Copy(reply, 0, frame, 7, reply.Length);
                    stream.Write(frame, 0, frame.Length);
                }
            }
            catch (Exception)
            {
                // The client or Stop closed the connection.
            }
            client.Close();
            lock (clients) clients.Remove(client);
        }

        private static bool Fill(NetworkStream stream, byte[] buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    return false;
                }
                read += n;
            }
            return true;
        }

        /// <summary>
        /// Answers functions 01, 03 and 05; anything else, or an address not held, gets an
        /// exception reply (01 illegal function, 02 illegal data address).
        /// </summary>
        private byte[] Answer(byte[] pdu)
        {
            byte function = pdu[0];
            int address = pdu.Length == 5 ? (pdu[1] << 8) | pdu[2] : -1;
            int value = pdu.Length == 5 ? (pdu[3] << 8) | pdu[4] : 0;
            lock (coils)
            {
                if (function == 1 && address >= 0 && value > 0 && address + value <= coils.Length)
                {
                    byte[] reply = new byte[2 + (value + 7) / 8];
                    reply[0] = function;
                    reply[1] = (byte)(reply.Length - 2);
                    for (int i = 0; i < value; i++)
                    {
                        if (coils[address + i])
                        {
                            reply[2 + i / 8] |= (byte)(1 << (i % 8));
                        }
                    }
                    return reply;
                }
                if (function == 3 && value > 0)
                {
                    byte[] reply = new byte[2 + 2 * value];
                    reply[0] = function;
                    reply[1] = (byte)(2 * value);
                    int i = 0;
                    for (; i < value && Register(address + i) >= 0; i++)
                    {
                        reply[2 + 2 * i] = (byte)(Register(address + i) >> 8);
                        reply[3 + 2 * i] = (byte)Register(address + i);
                    }
                    if (i == value)
                    {
                        return reply;
                    }
                }
                if (function == 5 && address >= 16 && address < coils.Length && (value == 0xFF00 || value == 0))
                {
                    coils[address] = value == 0xFF00;
                    Console.WriteLine("out " + (address + 1) + (value == 0xFF00 ? " on" : " off"));
                    return pdu;
                }
            }
            // Every rejected request of functions 01, 03 or 05 gets code 02 here, including a zero
            // quantity or a function 05 value other than 0xFF00 or 0, which the Modbus
            // specification answers with 03, illegal data value.
            return new byte[] { (byte)(function | 0x80), (byte)(function == 1 || function == 3 || function == 5 ? 2 : 1) };
        }

        /// <summary>
        /// A held register's value, or -1 for an address not held.
        /// </summary>
        private int Register(int address)
        {
            if (address == moduleNameAddress)
            {
                return moduleName;
            }
            if (address >= ioConfigAddress && address < ioConfigAddress + ioConfig.Length)
            {
                return ioConfig[address - ioConfigAddress];
            }
            return -1;
        }
    }
}
