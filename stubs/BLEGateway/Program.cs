// Stand-in for the BLE gateway (BLEGateway.exe). It serves the serial port the test tool opens (by
// default COM7, a TCP port on this machine: TESTTOOL_COM7_PORT) and relays each connection to the
// device's BLE side (TESTTOOL_BLE_PORT), holding each direction to the BLE link's pace: 20-byte
// packets, one each 7.5 ms.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using DorreviaRpcStack;

namespace BLEGateway
{
    public static class Program
    {
        private const int PacketBytes = 20;
        private const double PacketIntervalMs = 7.5;

        public static void Main(string[] args)
        {
            string portName = args.Length > 0 ? args[0] : "COM7";
            Loopback.Serve(Loopback.SerialPort(portName), serial =>
            {
                Stream device = Loopback.Connect(Loopback.DeviceBlePort);
                Relay(serial, device);
                Relay(device, serial);
            });
        }

        private static void Relay(Stream from, Stream to)
        {
            new Thread(() =>
            {
                byte[] packet = new byte[PacketBytes];
                Stopwatch clock = Stopwatch.StartNew();
                double sentAt = 0;
                try
                {
                    for (int length = from.Read(packet, 0, PacketBytes); length > 0; length = from.Read(packet, 0, PacketBytes))
                    {
                        sentAt = Math.Max(sentAt, clock.Elapsed.TotalMilliseconds) + PacketIntervalMs;
                        Thread.Sleep(TimeSpan.FromMilliseconds(Math.Max(0, sentAt - clock.Elapsed.TotalMilliseconds)));
                        to.Write(packet, 0, length);
                    }
                }
                catch (IOException)
                {
                    // one side closed the connection
                }
                from.Dispose();
                to.Dispose();
            }) { IsBackground = true }.Start();
        }
    }
}
