// Stand-in for the device's behaviour: its identity, clock, status tags, parameters, standby alarm,
// files and logs, and its answer to each request.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Enumeration;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DorreviaRpcStack;
using RPC;

namespace Simulator
{
    public class Device
    {
        // Parameters with a meaning of their own
        private const uint MainSwitch = 0x0010000A;
        private const uint EpochTime = 0x00100037;
        private const uint DaylightSavingTime = 0x00102006;

        private const byte StateOk = 0;
        private const byte StatusOk = 0;
        private const byte StatusUnknownParameter = 32;
        private const byte LogOk = 0;
        private const byte LogUnknown = 1;
        private const uint NotCleared = 0xffffffff;
        private const ushort StandbyAlarm = 1;
        private const byte StandbyAlarmGroup = 1;
        private const byte StandbyAlarmPriority = 2;
        // The daylight-saving value counts quarter hours.
        private const int DaylightSavingStep = 15 * 60;

        private readonly Dictionary<(byte, byte), Action<PayloadReader, PayloadWriter>> services;
        private readonly object sync = new object();
        private readonly Stopwatch uptime = Stopwatch.StartNew();
        private double clockAtStart;
        private sbyte daylightSaving;
        private ushort deviceId;
        private ushort lastSession;
        private readonly Tag configurationTag = new Tag();
        private readonly Tag settingTag = new Tag();
        private readonly Tag runtimeTag = new Tag();
        private readonly Tag alarmHistoryTag = new Tag();
        private readonly Tag eventHistoryTag = new Tag();
        private readonly Dictionary<uint, Parameter> parameters = new Dictionary<uint, Parameter>();
        private readonly List<AlarmEvent> alarms = new List<AlarmEvent>();
        private readonly List<DeviceFile> files = new List<DeviceFile>
        {
            Placeholder("DEVICE.CDF", 1536), Placeholder("FIRMWARE.BIN", 4096), Placeholder("PARAMDB.BIN", 1024),
            Placeholder("TESTFILE.BIN", 512), Placeholder("OEMSETPS.BIN", 640), Placeholder("ALMHIST.BIN", 768),
            Placeholder("LOGHIST.BIN", 1024), Placeholder("APP.PK", 2048), Placeholder("RO_FILE.BIN", 320, true)
        };
        private FileWrite fileWrite;
        private readonly List<Log> logs = new List<Log>
        {
            new Log { logId = 0, parameterId = 1053472, rate = 10 },
            new Log { logId = 1, parameterId = 1048672, rate = 30 },
            new Log { logId = 2, parameterId = MainSwitch, rate = 60 }
        };

        public Device()
        {
            // The clock counts seconds as the test tool computes them from the host clock: local
            // time taken as UTC, less the daylight-saving hour.
            DateTime now = DateTime.Now;
            daylightSaving = (sbyte)(now.IsDaylightSavingTime() ? 3600 / DaylightSavingStep : 0);
            clockAtStart = (now - DateTime.UnixEpoch).TotalSeconds - daylightSaving * DaylightSavingStep;

            AddParameters("Mainswitch", (MainSwitch, "0"));
            AddParameters("Percentage", (1054180, "25"), (1054181, "75"), (1056772, "40"));
            AddParameters("Temperature", (1053472, "2150"), (1048672, "1800"), (1056073, "2000"), (1048577, "1600"),
                          (1053499, "2400"), (1056771, "1950"), (1053671, "20"));
            AddParameters("Tempdiff", (1054315, "200"), (1053475, "300"), (1053476, "250"), (1053672, "500"),
                          (1054844, "100"), (1053554, "5"));
            AddParameters("Uint8", (1054421, "1"), (1048610, "21"), (1048581, "1"), (1054860, "0"), (1054926, "1"));
            AddParameters("Int8", (DaylightSavingTime, null));
            AddParameters("Uint16", (1048578, "0"), (1054224, "1234"));
            AddParameters("Int16", (1055706, "1500"), (1056767, "1200"));
            AddParameters("Uint32", (EpochTime, null), (1054361, "255"));
            UpdateStandbyAlarm();

            services = new Dictionary<(byte, byte), Action<PayloadReader, PayloadWriter>>
            {
                [(RpcService.Authentication, RpcService.BasicAuthentication)] = BasicAuthentication,
                [(RpcService.Device, RpcService.ReadInterfaceVersion)] = ReadInterfaceVersion,
                [(RpcService.Device, RpcService.ReadStatusInfo)] = ReadStatusInfo,
                [(RpcService.Device, RpcService.GetDeviceId)] = (args, answer) => { answer.Write(deviceId); answer.Write(StateOk); },
                [(RpcService.Device, RpcService.SetDeviceId)] = (args, answer) => { deviceId = args.ReadUInt16(); answer.Write(StateOk); },
                [(RpcService.Device, RpcService.TimeSync)] = TimeSync,
                [(RpcService.Device, RpcService.Wink)] = (args, answer) => answer.Write(StateOk),
                [(RpcService.Parameter, RpcService.ReadParameterValues)] = ReadParameterValues,
                [(RpcService.Parameter, RpcService.WriteParameterValues)] = WriteParameterValues,
                [(RpcService.Alarm, RpcService.ReadAlarmHistory)] = ReadAlarmHistory,
                [(RpcService.File, RpcService.ReadDirectoryContent)] = ReadDirectoryContent,
                [(RpcService.File, RpcService.ReadFile)] = ReadFile,
                [(RpcService.File, RpcService.WriteFileStart)] = WriteFileStart,
                [(RpcService.File, RpcService.WriteFileData)] = WriteFileData,
                [(RpcService.Log, RpcService.ReadLogItems)] = ReadLogItems,
                [(RpcService.Log, RpcService.ReadLogData)] = ReadLogData,
                [(RpcService.Test, RpcService.Echo)] = (args, answer) => answer.Write(args.ReadRest())
            };
        }

        private uint Clock
        {
            get { return (uint)(clockAtStart + uptime.Elapsed.TotalSeconds); }
        }

        /// <summary>
        /// The reply to a request, with general error UnknownServiceType or UnknownRequestCode
        /// where the device serves no such request.
        /// </summary>
        public byte[] Handle(byte[] message)
        {
            RpcRequest request = RpcRequest.Decode(message);
            RpcReply reply = new RpcReply
            {
                serviceType = request.serviceType,
                requestCode = request.requestCode,
                transactionId = request.transactionId,
                generalErrorId = RpcService.NoError
            };
            PayloadWriter answer = new PayloadWriter();
            if (services.TryGetValue((request.serviceType, request.requestCode), out Action<PayloadReader, PayloadWriter> serve))
            {
                lock (sync)
                {
                    serve(new PayloadReader(request.payload), answer);
                }
            }
            else
            {
                reply.generalErrorId = services.Keys.Any(key => key.Item1 == request.serviceType) ? RpcService.UnknownRequestCode : RpcService.UnknownServiceType;
            }
            reply.payload = answer.ToArray();
            return reply.Encode();
        }

        /// <summary>
        /// Takes each log's samples that are due: one every rate seconds since the device started.
        /// </summary>
        public void SampleLogs()
        {
            lock (sync)
            {
                foreach (Log log in logs)
                {
                    while (log.samples.Count * (double)log.rate <= uptime.Elapsed.TotalSeconds)
                    {
                        log.samples.Add((Clock, ReadValue(log.parameterId)));
                    }
                }
            }
        }

        private void BasicAuthentication(PayloadReader args, PayloadWriter answer)
        {
            // The device has no password: an empty one opens a new session.
            answer.Write(args.ReadCString() == "" ? ++lastSession : (ushort)0);
        }

        private void ReadInterfaceVersion(PayloadReader args, PayloadWriter answer)
        {
            answer.Write((byte)(RpcService.Test - RpcService.Authentication + 1));
            for (ushort service = RpcService.Authentication; service <= RpcService.Test; service++)
            {
                answer.Write(service);
                answer.Write((ushort)1);
            }
            answer.Write(0x00010001u); // hw id
            answer.Write(0x00020001u); // comm. module id
            answer.Write(0x00010003u); // bootloader id
            answer.Write(0x00030002u); // application id
            answer.Write(0x00010204u); // sw version
            answer.Write((byte)0);     // CDF format
            answer.Write((ushort)100); // CDF version
            answer.WriteCString("SIMULATOR-CDF-100");
        }

        private void ReadStatusInfo(PayloadReader args, PayloadWriter answer)
        {
            answer.Write(configurationTag.Read());
            answer.Write(settingTag.Read());
            answer.Write(runtimeTag.Read());
            answer.Write(alarmHistoryTag.Read());
            answer.Write(eventHistoryTag.Read());
            answer.Write((byte)(ActiveAlarm() != null ? 1 : 0));
        }

        private void TimeSync(PayloadReader args, PayloadWriter answer)
        {
            SetClock(args.ReadUInt32());
            daylightSaving = args.ReadSByte();
            answer.Write(StateOk);
        }

        private void ReadParameterValues(PayloadReader args, PayloadWriter answer)
        {
            ushort count = args.ReadUInt16();
            answer.Write(count);
            for (int i = 0; i < count; i++)
            {
                uint id = args.ReadUInt32();
                bool known = parameters.TryGetValue(id, out Parameter parameter);
                answer.Write(id);
                answer.Write(known ? StatusOk : StatusUnknownParameter);
                answer.Write(known ? parameter.dataType : RPCDataTypeFactory.GetIdByDataTypeName("Uint32"));
                answer.WriteCString(known ? ReadValue(id) : "");
            }
        }

        private void WriteParameterValues(PayloadReader args, PayloadWriter answer)
        {
            ushort count = args.ReadUInt16();
            answer.Write(count);
            for (int i = 0; i < count; i++)
            {
                uint id = args.ReadUInt32();
                args.ReadByte(); // data type
                string value = args.ReadCString();
                bool known = parameters.ContainsKey(id);
                if (known && value != ReadValue(id))
                {
                    WriteValue(id, value);
                    settingTag.Change();
                }
                answer.Write(id);
                answer.Write(known ? StatusOk : StatusUnknownParameter);
            }
        }

        private void ReadAlarmHistory(PayloadReader args, PayloadWriter answer)
        {
            uint eventId = args.ReadUInt32();
            RPCLTReadAlarmHistoryRequest.SearchType search = (RPCLTReadAlarmHistoryRequest.SearchType)args.ReadByte();
            AlarmEvent found = alarms.LastOrDefault(alarm => alarm.id <= eventId &&
                (search & (alarm.offTime == NotCleared ? RPCLTReadAlarmHistoryRequest.SearchType.SEARCH_ACTIVE : RPCLTReadAlarmHistoryRequest.SearchType.SEARCH_CLEARED)) != 0);
            answer.Write(found?.id ?? 0);
            if (found == null)
            {
                return;
            }
            answer.Write(StandbyAlarm);
            answer.Write(StandbyAlarmGroup);
            answer.Write(StandbyAlarmPriority);
            answer.Write((byte)(found.offTime == NotCleared ? 1 : 0));
            answer.Write(found.onTime);
            answer.Write(found.offTime);
            answer.Write((byte)1);
            answer.Write(MainSwitch);
            answer.Write(parameters[MainSwitch].dataType);
            answer.WriteCString(found.mainSwitch);
        }

        private void ReadDirectoryContent(PayloadReader args, PayloadWriter answer)
        {
            string pattern = args.ReadCString();
            answer.Write(RpcService.FileOk);
            foreach (DeviceFile file in files.Where(file => FileSystemName.MatchesWin32Expression(pattern, file.name)))
            {
                answer.WriteCString(file.name);
                answer.Write((byte)(file.readOnly ? 1 : 0));
                answer.Write((uint)file.data.Length);
                answer.Write(SHA256.HashData(file.data));
            }
        }

        private void ReadFile(PayloadReader args, PayloadWriter answer)
        {
            DeviceFile file = FindFile(args.ReadCString());
            uint offset = args.ReadUInt32();
            ushort maxLength = args.ReadUInt16();
            if (file == null || offset > file.data.Length)
            {
                answer.Write(file == null ? RpcService.FileNotFound : RpcService.FileBadOffset);
                return;
            }
            answer.Write(RpcService.FileOk);
            answer.Write((uint)file.data.Length);
            answer.Write(SHA256.HashData(file.data));
            answer.Write(file.data, (int)offset, Math.Min(maxLength, file.data.Length - (int)offset));
        }

        private void WriteFileStart(PayloadReader args, PayloadWriter answer)
        {
            string name = args.ReadCString();
            uint size = args.ReadUInt32();
            byte[] hashValue = args.ReadBytes(32);
            args.ReadCString(); // timestamp
            if (FindFile(name)?.readOnly == true)
            {
                answer.Write(RpcService.FileReadOnly);
                return;
            }
            fileWrite = new FileWrite { name = name, hashValue = hashValue, data = new byte[size] };
            answer.Write(RpcService.FileOk);
        }

        /// <summary>
        /// Takes a part of the file being written; with the last part it checks the SHA-256 sent
        /// and stores the file.
        /// </summary>
        private void WriteFileData(PayloadReader args, PayloadWriter answer)
        {
            uint offset = args.ReadUInt32();
            byte[] part = args.ReadRest();
            if (fileWrite == null || offset + part.Length > fileWrite.data.Length)
            {
                answer.Write(RpcService.FileBadOffset);
                return;
            }
            part.CopyTo(fileWrite.data, offset);
            if (offset + part.Length < fileWrite.data.Length)
            {
                answer.Write(RpcService.FileOk);
                return;
            }
            FileWrite written = fileWrite;
            fileWrite = null;
            if (!SHA256.HashData(written.data).SequenceEqual(written.hashValue))
            {
                answer.Write(RpcService.FileHashMismatch);
                return;
            }
            DeviceFile file = FindFile(written.name);
            if (file == null)
            {
                file = new DeviceFile { name = written.name };
                files.Add(file);
            }
            file.data = written.data;
            answer.Write(RpcService.FileOk);
        }

        private void ReadLogItems(PayloadReader args, PayloadWriter answer)
        {
            int count = Math.Min(args.ReadByte(), logs.Count);
            answer.Write((ushort)count);
            foreach (Log log in logs.Take(count))
            {
                answer.Write(log.logId);
                answer.Write(log.parameterId);
                answer.Write(parameters[log.parameterId].dataType);
                answer.Write(log.rate);
            }
        }

        /// <summary>
        /// The log's samples taken inside the time window, each time shown with the daylight-saving
        /// value added.
        /// </summary>
        private void ReadLogData(PayloadReader args, PayloadWriter answer)
        {
            ushort logId = args.ReadUInt16();
            uint parameterId = args.ReadUInt32();
            uint timeFrom = args.ReadUInt32();
            uint timeTo = args.ReadUInt32();
            uint startOffset = args.ReadUInt32();
            Log log = logs.Find(candidate => candidate.logId == logId && candidate.parameterId == parameterId);
            List<(uint time, string value)> points = log?.samples.FindAll(sample => sample.time >= timeFrom + startOffset && sample.time <= timeTo) ?? new List<(uint, string)>();
            answer.Write(log == null ? LogUnknown : LogOk);
            answer.Write(log == null ? (byte)0 : parameters[parameterId].dataType);
            answer.Write((ushort)points.Count);
            foreach ((uint time, string value) in points)
            {
                answer.Write((uint)(time + daylightSaving * DaylightSavingStep));
                answer.WriteCString(value);
            }
        }

        private void AddParameters(string dataType, params (uint id, string value)[] values)
        {
            foreach ((uint id, string value) in values)
            {
                parameters[id] = new Parameter { dataType = RPCDataTypeFactory.GetIdByDataTypeName(dataType), value = value };
            }
        }

        private string ReadValue(uint id)
        {
            switch (id)
            {
                case EpochTime: return Clock.ToString();
                case DaylightSavingTime: return daylightSaving.ToString();
                default: return parameters[id].value;
            }
        }

        private void WriteValue(uint id, string value)
        {
            switch (id)
            {
                case EpochTime: SetClock(uint.Parse(value)); break;
                case DaylightSavingTime: daylightSaving = sbyte.Parse(value); break;
                default: parameters[id].value = value; break;
            }
            if (id == MainSwitch)
            {
                UpdateStandbyAlarm();
            }
        }

        private void SetClock(uint seconds)
        {
            clockAtStart = seconds - uptime.Elapsed.TotalSeconds;
        }

        /// <summary>
        /// The standby alarm is active while the main switch is not 1: leaving 1 raises a new one,
        /// setting 1 clears it.
        /// </summary>
        private void UpdateStandbyAlarm()
        {
            string mainSwitch = parameters[MainSwitch].value;
            AlarmEvent active = ActiveAlarm();
            if (mainSwitch != "1" && active == null)
            {
                alarms.Add(new AlarmEvent { id = (uint)alarms.Count + 1, onTime = Clock, offTime = NotCleared, mainSwitch = mainSwitch });
            }
            else if (mainSwitch == "1" && active != null)
            {
                active.offTime = Clock;
            }
            else
            {
                return;
            }
            alarmHistoryTag.Change();
        }

        private AlarmEvent ActiveAlarm()
        {
            return alarms.LastOrDefault(alarm => alarm.offTime == NotCleared);
        }

        private DeviceFile FindFile(string name)
        {
            return files.Find(file => file.name == name);
        }

        /// <summary>
        /// A text file of the given size, standing for one of the device's files.
        /// </summary>
        private static DeviceFile Placeholder(string name, int size, bool readOnly = false)
        {
            StringBuilder text = new StringBuilder();
            for (int line = 1; text.Length < size; line++)
            {
                text.Append(name).Append(" placeholder line ").Append(line).Append("\r\n");
            }
            return new DeviceFile { name = name, data = Encoding.ASCII.GetBytes(text.ToString(0, size)), readOnly = readOnly };
        }

        /// <summary>
        /// A status tag: it starts at 1 and moves on at the first change of its kind after it was
        /// read, so whoever reads it sees whether anything changed since the last read.
        /// </summary>
        private class Tag
        {
            private uint value = 1;
            private bool read;

            public void Change()
            {
                if (read)
                {
                    value++;
                    read = false;
                }
            }

            public uint Read()
            {
                read = true;
                return value;
            }
        }

        private class Parameter
        {
            public byte dataType;
            public string value;
        }

        private class AlarmEvent
        {
            public uint id;
            public uint onTime;
            public uint offTime;
            public string mainSwitch;
        }

        private class DeviceFile
        {
            public string name;
            public byte[] data;
            public bool readOnly;
        }

        private class FileWrite
        {
            public string name;
            public byte[] hashValue;
            public byte[] data;
        }

        private class Log
        {
            public byte logId;
            public uint parameterId;
            public uint rate;
            public List<(uint time, string value)> samples = new List<(uint time, string value)>();
        }
    }
}
