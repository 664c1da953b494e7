// Stand-in for the stack's request items and replies, with the fields the test tool reads. Each
// reply class reads its own part of a reply's payload.
using System;
using System.Collections.Generic;
using System.Globalization;
using DorreviaRpcStack;

namespace RPCCommunication
{
    /// <summary>
    /// What every reply carries. A reply that did not come keeps msec_elapsed at 0.
    /// </summary>
    public class RPCResponse
    {
        public long msec_elapsed;
        public sbyte generalErrorId;

        internal virtual void ReadPayload(PayloadReader payload)
        {
        }

        internal static string FormatTime(uint seconds, string format)
        {
            return DateTime.UnixEpoch.AddSeconds(seconds).ToString(format, CultureInfo.InvariantCulture);
        }
    }

    public class BasicEKCAuthorizationResponse : RPCResponse
    {
        public ushort session;

        internal override void ReadPayload(PayloadReader payload)
        {
            session = payload.ReadUInt16();
        }
    }

    public class ReadInterfaceVersionResponse : RPCResponse
    {
        public byte numInterfaces;
        public List<InterfaceIdRecord> interfaces = new List<InterfaceIdRecord>();
        public uint hwId;
        public uint commModuleId;
        public uint bootloaderId;
        public uint applicationId;
        public uint swVersion;
        public byte cdfFormat;
        public ushort cdfVersion;
        public string cdfId;

        public class InterfaceIdRecord
        {
            public ushort interfaceId;
            public ushort version;
        }

        internal override void ReadPayload(PayloadReader payload)
        {
            numInterfaces = payload.ReadByte();
            for (int i = 0; i < numInterfaces; i++)
            {
                interfaces.Add(new InterfaceIdRecord { interfaceId = payload.ReadUInt16(), version = payload.ReadUInt16() });
            }
            hwId = payload.ReadUInt32();
            commModuleId = payload.ReadUInt32();
            bootloaderId = payload.ReadUInt32();
            applicationId = payload.ReadUInt32();
            swVersion = payload.ReadUInt32();
            cdfFormat = payload.ReadByte();
            cdfVersion = payload.ReadUInt16();
            cdfId = payload.ReadCString();
        }
    }

    public class ReadStatusInfoResponse : RPCResponse
    {
        public uint configurationTag;
        public uint settingTag;
        public uint runtimeTag;
        public uint alarmHistoryTag;
        public uint eventHistoryTag;
        public byte overallAlarmStatus;

        internal override void ReadPayload(PayloadReader payload)
        {
            configurationTag = payload.ReadUInt32();
            settingTag = payload.ReadUInt32();
            runtimeTag = payload.ReadUInt32();
            alarmHistoryTag = payload.ReadUInt32();
            eventHistoryTag = payload.ReadUInt32();
            overallAlarmStatus = payload.ReadByte();
        }
    }

    public class GetDeviceIdResponse : RPCResponse
    {
        public ushort deviceId;
        public byte state;

        internal override void ReadPayload(PayloadReader payload)
        {
            deviceId = payload.ReadUInt16();
            state = payload.ReadByte();
        }
    }

    /// <summary>
    /// The reply of a command that answers with its state alone.
    /// </summary>
    public class StateResponse : RPCResponse
    {
        public byte state;

        internal override void ReadPayload(PayloadReader payload)
        {
            state = payload.ReadByte();
        }
    }

    public class SetDeviceIdResponse : StateResponse
    {
    }

    public class TimeSyncResponse : StateResponse
    {
    }

    public class WinkResponse : StateResponse
    {
    }

    public class TestServiceResponse : RPCResponse
    {
        public byte[] echoedMessage;

        internal override void ReadPayload(PayloadReader payload)
        {
            echoedMessage = payload.ReadRest();
        }
    }

    public class ReadParameterValueRequestItem
    {
        public uint id;
    }

    public class ReadParameterValuesResponseItem : RPCResponse
    {
        public uint id;
        public byte status;
        public byte dataType;
        public string value;

        internal override void ReadPayload(PayloadReader payload)
        {
            id = payload.ReadUInt32();
            status = payload.ReadByte();
            dataType = payload.ReadByte();
            value = payload.ReadCString();
        }
    }

    public class WriteParameterValueRequestItem
    {
        public uint id;
        public byte dataType;
        public string value;
    }

    public class WriteParameterValuesResponseItem : RPCResponse
    {
        public uint id;
        public byte status;

        internal override void ReadPayload(PayloadReader payload)
        {
            id = payload.ReadUInt32();
            status = payload.ReadByte();
        }
    }

    public class ReadAlarmHistoryResponse : RPCResponse
    {
        public uint id;
        public ushort alarmId;
        public byte group;
        public byte priority;
        public byte type;
        public string timeStamp;
        public string timeStampOff;
        public byte nr_properties;
        public List<AlarmProperty> properties = new List<AlarmProperty>();

        public class AlarmProperty
        {
            public uint id;
            public byte dataType;
            public string value;
        }

        internal override void ReadPayload(PayloadReader payload)
        {
            id = payload.ReadUInt32();
            if (id == 0)
            {
                return; // no event matched
            }
            alarmId = payload.ReadUInt16();
            group = payload.ReadByte();
            priority = payload.ReadByte();
            type = payload.ReadByte();
            timeStamp = FormatTime(payload.ReadUInt32(), "yyyy-MM-ddTHH:mm:ssZ");
            timeStampOff = FormatTime(payload.ReadUInt32(), "yyyy-MM-ddTHH:mm:ssZ");
            nr_properties = payload.ReadByte();
            for (int i = 0; i < nr_properties; i++)
            {
                properties.Add(new AlarmProperty { id = payload.ReadUInt32(), dataType = payload.ReadByte(), value = payload.ReadCString() });
            }
        }
    }

    public class ReadDirectoryContentResponse : RPCResponse
    {
        public byte[] data;
        public string errorMsg;
    }

    public class ReadFileResponse : RPCResponse
    {
        public byte[] data;
        public uint errorCode;
        public string errorMsg;
        public uint fileSize;
        public byte[] hashValue;
    }

    public class WriteFileResponse : RPCResponse
    {
        public uint errorCode;
        public string errorMsg;
    }

    public class ReadLogItemsResponsePoint : RPCResponse
    {
        public uint logId;
        public uint parameterId;
        public byte type;
        public uint rate;

        internal override void ReadPayload(PayloadReader payload)
        {
            logId = payload.ReadByte();
            parameterId = payload.ReadUInt32();
            type = payload.ReadByte();
            rate = payload.ReadUInt32();
        }
    }

    public class ReadLogDataResponse : RPCResponse
    {
        public int errorNumber;
        public byte dataType;
        public List<HistoryPoint> points = new List<HistoryPoint>();

        public class HistoryPoint
        {
            public string time;
            public string value;
        }

        internal override void ReadPayload(PayloadReader payload)
        {
            errorNumber = payload.ReadByte();
            dataType = payload.ReadByte();
            for (int count = payload.ReadUInt16(); points.Count < count; )
            {
                points.Add(new HistoryPoint { time = FormatTime(payload.ReadUInt32(), "yyyy-MM-ddTHH:mm:ss.fffZ"), value = payload.ReadCString() });
            }
        }
    }
}
