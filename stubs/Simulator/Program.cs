// Stand-in for the device (SIMULATOR.EXE). It is node 1 on its CAN side and on its BLE side, each a
// TCP port on this machine (TESTTOOL_CAN_PORT, TESTTOOL_BLE_PORT), and answers the RPC requests
// addressed to it. It runs until it is ended.
using System.Threading;
using DorreviaRpcStack;

namespace Simulator
{
    public static class Program
    {
        private const byte NodeId = 1;

        public static void Main()
        {
            Device device = new Device();
            Listen(Loopback.CanPort, true, device);
            Listen(Loopback.DeviceBlePort, false, device);
            while (true)
            {
                device.SampleLogs();
                Thread.Sleep(100);
            }
        }

        private static void Listen(int port, bool canBusTiming, Device device)
        {
            Loopback.Serve(port, stream =>
            {
                MessageLink link = new MessageLink(stream, canBusTiming);
                link.Received += (target, source, message) =>
                {
                    if (target == NodeId)
                    {
                        link.Send(source, NodeId, device.Handle(message));
                    }
                };
                link.Start();
            });
        }
    }
}
