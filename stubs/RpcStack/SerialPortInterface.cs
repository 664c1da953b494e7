// Stand-in for the serial port that reaches the BLE gateway: the port name stands for a TCP port on
// this machine (Loopback.SerialPort), on which BLEGateway.exe listens.
using System.IO;
using DorreviaRpcStack;

namespace SerialPortBLE
{
    public class SerialPortInterface
    {
        public int BaudRate { get; set; }
        public string PortName { get; set; }
        public int ReadBufferSize { get; set; }
        public Stream BaseStream { get; private set; }

        public void Open()
        {
            BaseStream = Loopback.Connect(Loopback.SerialPort(PortName));
        }
    }
}
