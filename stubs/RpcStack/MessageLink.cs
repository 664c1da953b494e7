// Stand-in for the links under the RPC stack. Every link is a TCP connection on this machine whose
// port is a setting (an environment variable with a default). A message travels as one frame:
// target node, source node, length (2 bytes), message. On the CAN link the sender holds each
// message for the time its CAN frames take on a 50 kbit/s bus.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DorreviaRpcStack
{
    public static class Loopback
    {
        /// <summary>The device's CAN side.</summary>
        public static int CanPort
        {
            get { return Setting("TESTTOOL_CAN_PORT", 47001); }
        }

        /// <summary>The device's BLE side, which the gateway relays to.</summary>
        public static int DeviceBlePort
        {
            get { return Setting("TESTTOOL_BLE_PORT", 47002); }
        }

        /// <summary>The port a serial port name stands for: TESTTOOL_COM7_PORT for "COM7", by
        /// default 47100 plus the port's number.</summary>
        public static int SerialPort(string portName)
        {
            int.TryParse(new string(portName.Where(char.IsDigit).ToArray()), out int number);
            return Setting("TESTTOOL_" + portName.ToUpperInvariant() + "_PORT", 47100 + number);
        }

        public static Stream Connect(int port)
        {
            TcpClient client = new TcpClient { NoDelay = true };
            client.Connect(IPAddress.Loopback, port);
            return client.GetStream();
        }

        /// <summary>Accepts connections on the port, on a thread of its own, and hands each on.</summary>
        public static void Serve(int port, Action<Stream> serve)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    client.NoDelay = true;
                    serve(client.GetStream());
                }
            }).Start();
        }

        private static int Setting(string name, int defaultPort)
        {
            string value = Environment.GetEnvironmentVariable(name);
            return string.IsNullOrEmpty(value) ? defaultPort : int.Parse(value);
        }
    }

    public class MessageLink
    {
        private const int CanFrameBytes = 7;
        private const double CanFrameMs = 2.2;

        private readonly Stream stream;
        private readonly bool canBusTiming;

        /// <summary>Target node, source node, message.</summary>
        public event Action<byte, byte, byte[]> Received;

        public MessageLink(Stream stream, bool canBusTiming)
        {
            this.stream = stream;
            this.canBusTiming = canBusTiming;
        }

        public void Start()
        {
            new Thread(ReceiveLoop) { IsBackground = true }.Start();
        }

        public void Send(byte targetNode, byte sourceNode, byte[] message)
        {
            if (canBusTiming)
            {
                int frames = (message.Length + CanFrameBytes - 1) / CanFrameBytes;
                Thread.Sleep((int)Math.Ceiling(frames * CanFrameMs));
            }
            byte[] frame = new byte[4 + message.Length];
            frame[0] = targetNode;
            frame[1] = sourceNode;
            BinaryPrimitives.WriteUInt16LittleEndian(new Span<byte>(frame, 2, 2), (ushort)message.Length);
            message.CopyTo(frame, 4);
            lock (stream)
            {
                stream.Write(frame, 0, frame.Length);
            }
        }

        public void Close()
        {
            stream.Dispose();
        }

        private void ReceiveLoop()
        {
            byte[] header = new byte[4];
            try
            {
                while (true)
                {
                    stream.ReadExactly(header);
                    byte[] message = new byte[BinaryPrimitives.ReadUInt16LittleEndian(new ReadOnlySpan<byte>(header, 2, 2))];
                    stream.ReadExactly(message);
                    Received?.Invoke(header[0], header[1], message);
                }
            }
            catch (IOException)
            {
                // the other end closed the link
            }
            catch (ObjectDisposedException)
            {
                // this end closed the link
            }
        }
    }
}
