// Stand-in replacement for Advantech's AdamSocket library, which no registry serves: a small
// Modbus/TCP client with only the members that DataManAdam calls.
using System;
using System.Net.Sockets;

namespace Advantech.Adam
{
    /// <summary>
    /// One Modbus/TCP connection to a module. Coils and registers are numbered from 1 as the
    /// callers use them: coil N is Modbus address N-1, register 40211 of the 4X table is 211.
    /// </summary>
    public class AdamSocket
    {
        /// <summary>
        /// Connect, send and receive give up after this many milliseconds, so a silent module
        /// counts as lost.
        /// </summary>
        private const int timeout = 2000;

        private TcpClient tcpClient;
        private ushort transactionID;

        public bool Connect(string address, int port)
        {
            Disconnect();
            tcpClient = new TcpClient();
            tcpClient.SendTimeout = timeout;
            tcpClient.ReceiveTimeout = timeout;
            try
            {
                if (tcpClient.ConnectAsync(address, port).Wait(timeout))
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            Disconnect();
            return false;
        }

        /// <summary>
        /// Safe to call twice and before any connect.
        /// </summary>
        public void Disconnect()
        {
            if (tcpClient != null)
            {
                tcpClient.Close();
                tcpClient = null;
            }
        }

        public Modbus Modbus()
        {
            return new Modbus(this);
        }

        public DigitalInput DigitalInput()
        {
            return new DigitalInput(this);
        }

        /// <summary>
        /// Sends one request of the shape that functions 01, 03 and 05 share (address and one
        /// 16-bit value) behind the 7-byte MBAP header, and returns the reply's PDU; null on a
        /// socket error, a time-out, an exception reply or a reply to another request.
        /// </summary>
        internal byte[] Request(byte function, int address, int value)
        {
            if (tcpClient == null)
            {
                return null;
            }
            try
            {
                NetworkStream stream = tcpClient.GetStream();
                transactionID++;
                byte[] frame = { (byte)(transactionID >> 8), (byte)transactionID, 0, 0, 0, 6, 1,
                    function, (byte)(address >> 8), (byte)address, (byte)(value >> 8), (byte)value };
                stream.Write(frame, 0, frame.Length);

                byte[] header = ReadExactly(stream, 7);
                if (header == null || header[0] != frame[0] || header[1] != frame[1])
                {
                    return null;
                }
                byte[] pdu = ReadExactly(stream, ((header[4] << 8) | header[5]) - 1);
                // An exception reply carries the function code with bit 0x80 set.
                if (pdu == null || pdu.Length < 2 || pdu[0] != function)
                {
                    return null;
                }
                return pdu;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[Math.Max(count, 0)];
            int read = 0;
            while (read < buffer.Length)
            {
                int n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }
    }

    public class Modbus
    {
        private AdamSocket socket;

        internal Modbus(AdamSocket socket)
        {
            this.socket = socket;
        }

        /// <summary>
        /// Function 01.
        /// </summary>
        public bool ReadCoilStatus(int start, int count, out bool[] status)
        {
            status = null;
            byte[] pdu = socket.Request(1, start - 1, count);
            if (pdu == null || pdu.Length < 2 + (count + 7) / 8)
            {
                return false;
            }
            status = new bool[count];
            for (int i = 0; i < count; i++)
            {
                status[i] = (pdu[2 + i / 8] & (1 << (i % 8))) != 0;
            }
            return true;
        }

        /// <summary>
        /// Function 05.
        /// </summary>
        public bool ForceSingleCoil(int coil, bool on)
        {
            return socket.Request(5, coil - 1, on ? 0xFF00 : 0) != null;
        }

        /// <summary>
        /// Function 03; start is the register's number in the 4X table, e.g. 211 for 40211.
        /// </summary>
        public bool ReadHoldingRegs(int start, int count, out int[] data)
        {
            data = null;
            byte[] pdu = socket.Request(3, start - 1, count);
            if (pdu == null || pdu.Length < 2 + 2 * count)
            {
                return false;
            }
            data = new int[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = (pdu[2 + 2 * i] << 8) | pdu[3 + 2 * i];
            }
            return true;
        }
    }

    public class DigitalInput
    {
        private AdamSocket socket;

        internal DigitalInput(AdamSocket socket)
        {
            this.socket = socket;
        }

        /// <summary>
        /// The input configuration block: holding registers 40301 to 40316, one for each input
        /// coil 1 to 16; the low byte of each is that input's config byte (bit 0x80 = inverted).
        /// </summary>
        public bool GetIOConfig(out byte[] config)
        {
            int[] registers;
            config = null;
            if (!socket.Modbus().ReadHoldingRegs(301, 16, out registers))
            {
                return false;
            }
            config = new byte[registers.Length];
            for (int i = 0; i < registers.Length; i++)
            {
                config[i] = (byte)registers[i];
            }
            return true;
        }
    }
}
