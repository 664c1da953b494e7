// Stand-in for the stack's channel between the RPC manager and the device: a CAN side (the default
// CANopen manager) and a serial side (SerialPortInterface, to the BLE gateway), both links of
// MessageLink.cs. It sends to the target node and hands on what that node sends to this one.
using System;
using System.Collections.Generic;
using DorreviaRpcStack;
using SerialPortBLE;

namespace RPCCommunication
{
    public class ChannelInterface
    {
        private readonly byte localNodeId;
        private readonly byte targetNodeId;
        private bool defaultCANOpenManager;
        private SerialPortInterface serialPort;
        private readonly List<MessageLink> links = new List<MessageLink>();

        internal event Action<byte[]> MessageReceived;

        public ChannelInterface(byte localNodeId, byte targetNodeId)
        {
            this.localNodeId = localNodeId;
            this.targetNodeId = targetNodeId;
        }

        public void AddDefaultCANOpenMng()
        {
            defaultCANOpenManager = true;
        }

        public void RemoveDefaultCANOpenMng()
        {
            defaultCANOpenManager = false;
        }

        public void AddSerialPort(SerialPortInterface serialPort)
        {
            this.serialPort = serialPort;
        }

        public void Open()
        {
            if (defaultCANOpenManager)
            {
                Attach(new MessageLink(Loopback.Connect(Loopback.CanPort), true));
            }
            if (serialPort != null)
            {
                serialPort.Open();
                Attach(new MessageLink(serialPort.BaseStream, false));
            }
        }

        public void Close()
        {
            foreach (MessageLink link in links)
            {
                link.Close();
            }
            links.Clear();
        }

        internal void Send(byte[] message)
        {
            foreach (MessageLink link in links)
            {
                link.Send(targetNodeId, localNodeId, message);
            }
        }

        private void Attach(MessageLink link)
        {
            link.Received += (target, source, message) =>
            {
                if (target == localNodeId && source == targetNodeId)
                {
                    MessageReceived?.Invoke(message);
                }
            };
            links.Add(link);
            link.Start();
        }
    }
}
