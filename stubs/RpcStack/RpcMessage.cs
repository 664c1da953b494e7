// Stand-in for the RPC stack's message layer: the layout of a request and of its reply, shared by
// the stack stand-in and the device stand-in (SIMULATOR.EXE). Numbers are little-endian, strings
// end with a NUL.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DorreviaRpcStack
{
    /// <summary>
    /// Service types, the request codes within them, and the general errors of a reply.
    /// </summary>
    public static class RpcService
    {
        public const byte Authentication = 1;
        public const byte Device = 2;
        public const byte Parameter = 3;
        public const byte Alarm = 4;
        public const byte File = 5;
        public const byte Log = 6;
        public const byte Test = 7;

        // Authentication
        public const byte BasicAuthentication = 0;
        // Device
        public const byte ReadInterfaceVersion = 0;
        public const byte ReadStatusInfo = 1;
        public const byte GetDeviceId = 2;
        public const byte SetDeviceId = 3;
        public const byte TimeSync = 4;
        public const byte Wink = 5;
        // Parameter
        public const byte ReadParameterValues = 0;
        public const byte WriteParameterValues = 1;
        // Alarm
        public const byte ReadAlarmHistory = 0;
        // File
        public const byte ReadDirectoryContent = 0;
        public const byte ReadFile = 1;
        public const byte WriteFileStart = 2;
        public const byte WriteFileData = 3;
        // Log
        public const byte ReadLogItems = 0;
        public const byte ReadLogData = 1;
        // Test
        public const byte Echo = 0;

        // General errors
        public const sbyte NoError = -1;
        public const sbyte UnknownServiceType = 5;
        public const sbyte UnknownRequestCode = 6;

        // File errors, the first byte of every file service reply
        public const byte FileOk = 0;
        public const byte FileNotFound = 1;
        public const byte FileReadOnly = 2;
        public const byte FileHashMismatch = 3;
        public const byte FileBadOffset = 4;
        public const byte FileNoAnswer = 255;

        public static string FileErrorMessage(uint errorCode)
        {
            switch (errorCode)
            {
                case FileOk: return "";
                case FileNotFound: return "File not found";
                case FileReadOnly: return "File is read-only";
                case FileHashMismatch: return "SHA-256 of the data does not match the one sent";
                case FileBadOffset: return "Data does not follow the part already written";
                default: return "No answer from the device";
            }
        }
    }

    /// <summary>
    /// A request: service type, request code, device id, the caller's transaction byte, session,
    /// payload.
    /// </summary>
    public class RpcRequest
    {
        public byte serviceType;
        public byte requestCode;
        public ushort deviceId;
        public byte transactionId;
        public ushort session;
        public byte[] payload = new byte[0];

        public byte[] Encode()
        {
            PayloadWriter writer = new PayloadWriter();
            writer.Write(serviceType);
            writer.Write(requestCode);
            writer.Write(deviceId);
            writer.Write(transactionId);
            writer.Write(session);
            writer.Write(payload);
            return writer.ToArray();
        }

        public static RpcRequest Decode(byte[] message)
        {
            PayloadReader reader = new PayloadReader(message);
            return new RpcRequest
            {
                serviceType = reader.ReadByte(),
                requestCode = reader.ReadByte(),
                deviceId = reader.ReadUInt16(),
                transactionId = reader.ReadByte(),
                session = reader.ReadUInt16(),
                payload = reader.ReadRest()
            };
        }
    }

    /// <summary>
    /// A reply: the request's service type, request code and transaction byte, a general error
    /// (NoError when served) and the payload.
    /// </summary>
    public class RpcReply
    {
        public byte serviceType;
        public byte requestCode;
        public byte transactionId;
        public sbyte generalErrorId;
        public byte[] payload = new byte[0];

        public byte[] Encode()
        {
            PayloadWriter writer = new PayloadWriter();
            writer.Write(serviceType);
            writer.Write(requestCode);
            writer.Write(transactionId);
            writer.Write(generalErrorId);
            writer.Write(payload);
            return writer.ToArray();
        }

        public static RpcReply Decode(byte[] message)
        {
            PayloadReader reader = new PayloadReader(message);
            return new RpcReply
            {
                serviceType = reader.ReadByte(),
                requestCode = reader.ReadByte(),
                transactionId = reader.ReadByte(),
                generalErrorId = reader.ReadSByte(),
                payload = reader.ReadRest()
            };
        }
    }

    public class PayloadWriter : BinaryWriter
    {
        public PayloadWriter() : base(new MemoryStream())
        {
        }

        public void WriteCString(string value)
        {
            Write(Encoding.UTF8.GetBytes(value));
            Write((byte)0);
        }

        public byte[] ToArray()
        {
            return ((MemoryStream)BaseStream).ToArray();
        }
    }

    public class PayloadReader : BinaryReader
    {
        public PayloadReader(byte[] payload) : base(new MemoryStream(payload))
        {
        }

        public string ReadCString()
        {
            List<byte> bytes = new List<byte>();
            for (byte b = ReadByte(); b != 0; b = ReadByte())
            {
                bytes.Add(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        public byte[] ReadRest()
        {
            return ReadBytes((int)(BaseStream.Length - BaseStream.Position));
        }
    }
}
