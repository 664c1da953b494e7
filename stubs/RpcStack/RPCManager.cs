// Stand-in for the stack's RPC manager: it builds each request, sends it through the channel,
// matches the reply by its transaction byte and reads it. A reply that does not come within the
// wait time leaves the call complete with msec_elapsed 0, empty lists and null data.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DorreviaRpcStack;

namespace RPCCommunication
{
    public class RPCManager
    {
        // The largest part of a file that one file message carries.
        private const ushort FileChunkSize = 256;

        private ChannelInterface communicator;
        private int waitResponseTimeoutMs = 1000;
        private readonly ConcurrentDictionary<byte, TaskCompletionSource<RpcReply>> pending = new ConcurrentDictionary<byte, TaskCompletionSource<RpcReply>>();

        public void SetRPCCommunicator(ChannelInterface communicator)
        {
            this.communicator = communicator;
            communicator.MessageReceived += OnMessageReceived;
        }

        public void RemoveRPCCommunicator(ChannelInterface communicator)
        {
            communicator.MessageReceived -= OnMessageReceived;
            if (this.communicator == communicator)
            {
                this.communicator = null;
            }
        }

        public void SetWaitResponseTimeoutMs(int timeoutMs)
        {
            waitResponseTimeoutMs = timeoutMs;
        }

        public int GetWaitResponseTimeoutMs()
        {
            return waitResponseTimeoutMs;
        }

        public Task<BasicEKCAuthorizationResponse> BasicEKCAuthenticationAsync(ushort deviceId, byte transactionId, ushort session, string password, CancellationToken cancellationToken)
        {
            PayloadWriter request = new PayloadWriter();
            request.WriteCString(password);
            return RequestAsync<BasicEKCAuthorizationResponse>(deviceId, transactionId, session, RpcService.Authentication, RpcService.BasicAuthentication, request.ToArray(), cancellationToken);
        }

        public Task<ReadInterfaceVersionResponse> ReadInterfaceVersionAsync(ushort deviceId, byte transactionId, ushort session, CancellationToken cancellationToken)
        {
            return RequestAsync<ReadInterfaceVersionResponse>(deviceId, transactionId, session, RpcService.Device, RpcService.ReadInterfaceVersion, null, cancellationToken);
        }

        public Task<ReadStatusInfoResponse> ReadStatusInfoAsync(ushort deviceId, byte transactionId, ushort session, CancellationToken cancellationToken)
        {
            return RequestAsync<ReadStatusInfoResponse>(deviceId, transactionId, session, RpcService.Device, RpcService.ReadStatusInfo, null, cancellationToken);
        }

        public Task<GetDeviceIdResponse> GetDeviceIdAsync(ushort deviceId, byte transactionId, ushort session, CancellationToken cancellationToken)
        {
            return RequestAsync<GetDeviceIdResponse>(deviceId, transactionId, session, RpcService.Device, RpcService.GetDeviceId, null, cancellationToken);
        }

        public Task<SetDeviceIdResponse> SetDeviceIdAsync(ushort deviceId, byte transactionId, ushort session, ushort newDeviceId, CancellationToken cancellationToken)
        {
            PayloadWriter request = new PayloadWriter();
            request.Write(newDeviceId);
            return RequestAsync<SetDeviceIdResponse>(deviceId, transactionId, session, RpcService.Device, RpcService.SetDeviceId, request.ToArray(), cancellationToken);
        }

        /// <summary>
        /// Sets the device clock (seconds) and its daylight-saving value, and tells it the next
        /// daylight-saving change.
        /// </summary>
        public Task<TimeSyncResponse> TimeSyncAsync(ushort deviceId, byte transactionId, ushort session, uint time, sbyte daylightSaving,
                                                    uint nextChangeTime, sbyte nextDaylightSaving, CancellationToken cancellationToken)
        {
            PayloadWriter request = new PayloadWriter();
            request.Write(time);
            request.Write(daylightSaving);
            request.Write(nextChangeTime);
            request.Write(nextDaylightSaving);
            return RequestAsync<TimeSyncResponse>(deviceId, transactionId, session, RpcService.Device, RpcService.TimeSync, request.ToArray(), cancellationToken);
        }

        public Task<WinkResponse> WinkCommandAsync(ushort deviceId, byte transactionId, ushort session, CancellationToken cancellationToken)
        {
            return RequestAsync<WinkResponse>(deviceId, transactionId, session, RpcService.Device, RpcService.Wink, null, cancellationToken);
        }

        public Task<TestServiceResponse> TestServiceEchoAsync(ushort deviceId, byte transactionId, ushort session, byte[] message, CancellationToken cancellationToken)
        {
            return TestErrorAsync(deviceId, transactionId, session, RpcService.Test, RpcService.Echo, message, cancellationToken);
        }

        /// <summary>
        /// Sends the data under any service type and request code, to see how the device answers.
        /// </summary>
        public Task<TestServiceResponse> TestErrorAsync(ushort deviceId, byte transactionId, ushort session, byte serviceType, byte requestCode, byte[] data, CancellationToken cancellationToken)
        {
            return RequestAsync<TestServiceResponse>(deviceId, transactionId, session, serviceType, requestCode, data, cancellationToken);
        }

        public Task<List<ReadParameterValuesResponseItem>> ReadParameterValuesAsync(ushort deviceId, byte transactionId, ushort session,
                                                                                    List<ReadParameterValueRequestItem> items, CancellationToken cancellationToken)
        {
            PayloadWriter request = new PayloadWriter();
            request.Write((ushort)items.Count);
            foreach (ReadParameterValueRequestItem item in items)
            {
                request.Write(item.id);
            }
            return RequestItemsAsync<ReadParameterValuesResponseItem>(deviceId, transactionId, session, RpcService.Parameter, RpcService.ReadParameterValues, request.ToArray(), cancellationToken);
        }

        public Task<List<WriteParameterValuesResponseItem>> WriteParameterValuesAsync(ushort deviceId, byte transactionId, ushort session,
                                                                                      List<WriteParameterValueRequestItem> items, CancellationToken cancellationToken)
        {
            PayloadWriter request = new PayloadWriter();
            request.Write((ushort)items.Count);
            foreach (WriteParameterValueRequestItem item in items)
            {
                request.Write(item.id);
                request.Write(item.dataType);
                request.WriteCString(item.value);
            }
            return RequestItemsAsync<WriteParameterValuesResponseItem>(deviceId, transactionId, session, RpcService.Parameter, RpcService.WriteParameterValues, request.ToArray(), cancellationToken);
        }

        /// <summary>
        /// The newest alarm event at or below eventId that the search type (RPCLTReadAlarmHistoryRequest.SearchType) matches.
        /// </summary>
        public Task<ReadAlarmHistoryResponse> ReadAlarmHistoryAsync(ushort deviceId, byte transactionId, ushort session, uint eventId, byte searchType, CancellationToken cancellationToken)
        {
            PayloadWriter request = new PayloadWriter();
            request.Write(eventId);
            request.Write(searchType);
            return RequestAsync<ReadAlarmHistoryResponse>(deviceId, transactionId, session, RpcService.Alarm, RpcService.ReadAlarmHistory, request.ToArray(), cancellationToken);
        }

        public Task<List<ReadLogItemsResponsePoint>> ReadLogItemsAsync(ushort deviceId, byte transactionId, ushort session, byte maxRecords, CancellationToken cancellationToken)
        {
            return RequestItemsAsync<ReadLogItemsResponsePoint>(deviceId, transactionId, session, RpcService.Log, RpcService.ReadLogItems, new[] { maxRecords }, cancellationToken);
        }

        /// <summary>
        /// The log's samples taken from timeFrom + startOffset to timeTo (seconds).
        /// </summary>
        public Task<ReadLogDataResponse> ReadLogDataAsync(ushort deviceId, byte transactionId, ushort session, ushort logId, uint parameterId,
                                                          uint timeFrom, uint timeTo, uint startOffset, CancellationToken cancellationToken)
        {
            PayloadWriter request = new PayloadWriter();
            request.Write(logId);
            request.Write(parameterId);
            request.Write(timeFrom);
            request.Write(timeTo);
            request.Write(startOffset);
            return RequestAsync<ReadLogDataResponse>(deviceId, transactionId, session, RpcService.Log, RpcService.ReadLogData, request.ToArray(), cancellationToken);
        }

        /// <summary>
        /// The records (RPCFileRecords) of the files whose names match the pattern.
        /// </summary>
        public async Task<ReadDirectoryContentResponse> ReadDirectoryContentAsync(ushort deviceId, byte transactionId, ushort session, string pattern,
                                                                                  IProgress<double> progress, CancellationToken cancellationToken)
        {
            ReadDirectoryContentResponse response = new ReadDirectoryContentResponse();
            PayloadWriter request = new PayloadWriter();
            request.WriteCString(pattern);
            Stopwatch watch = Stopwatch.StartNew();
            RpcReply reply = await CallAsync(deviceId, transactionId, session, RpcService.File, RpcService.ReadDirectoryContent, request.ToArray(), cancellationToken).ConfigureAwait(false);
            response.errorMsg = RpcService.FileErrorMessage(FileReply(response, reply, out PayloadReader payload));
            if (payload != null)
            {
                response.data = payload.ReadRest();
                response.msec_elapsed = watch.ElapsedMilliseconds;
                progress?.Report(1.0);
            }
            return response;
        }

        /// <summary>
        /// Reads the file from offset to its end, part by part, and hands on its size and SHA-256.
        /// </summary>
        public async Task<ReadFileResponse> ReadFileAsync(ushort deviceId, byte transactionId, ushort session, string fileName,
                                                          IProgress<double> progress, CancellationToken cancellationToken, uint offset = 0)
        {
            ReadFileResponse response = new ReadFileResponse();
            MemoryStream data = new MemoryStream();
            Stopwatch watch = Stopwatch.StartNew();
            byte[] part;
            do
            {
                PayloadWriter request = new PayloadWriter();
                request.WriteCString(fileName);
                request.Write(offset + (uint)data.Length);
                request.Write(FileChunkSize);
                RpcReply reply = await CallAsync(deviceId, transactionId, session, RpcService.File, RpcService.ReadFile, request.ToArray(), cancellationToken).ConfigureAwait(false);
                response.errorCode = FileReply(response, reply, out PayloadReader payload);
                response.errorMsg = RpcService.FileErrorMessage(response.errorCode);
                if (payload == null)
                {
                    return response;
                }
                response.fileSize = payload.ReadUInt32();
                response.hashValue = payload.ReadBytes(32);
                part = payload.ReadRest();
                data.Write(part);
                progress?.Report((double)(offset + data.Length) / Math.Max(1u, response.fileSize));
            }
            while (part.Length > 0 && offset + data.Length < response.fileSize);
            response.data = data.ToArray();
            response.msec_elapsed = watch.ElapsedMilliseconds;
            return response;
        }

        /// <summary>
        /// Writes the file part by part; the device checks the SHA-256 sent before it stores it.
        /// </summary>
        public async Task<WriteFileResponse> WriteFileAsync(ushort deviceId, byte transactionId, ushort session, string fileName, uint fileSize, byte[] hashValue,
                                                            string timestamp, byte[] data, IProgress<double> progress, CancellationToken cancellationToken)
        {
            WriteFileResponse response = new WriteFileResponse();
            Stopwatch watch = Stopwatch.StartNew();
            PayloadWriter request = new PayloadWriter();
            request.WriteCString(fileName);
            request.Write(fileSize);
            request.Write(hashValue);
            request.WriteCString(timestamp);
            if (!await SendAsync(RpcService.WriteFileStart).ConfigureAwait(false))
            {
                return response;
            }
            int sent = 0;
            do
            {
                int length = Math.Min(FileChunkSize, data.Length - sent);
                request = new PayloadWriter();
                request.Write((uint)sent);
                request.Write(data, sent, length);
                sent += length;
                if (!await SendAsync(RpcService.WriteFileData).ConfigureAwait(false))
                {
                    return response;
                }
                progress?.Report((double)sent / Math.Max(1, data.Length));
            }
            while (sent < data.Length);
            response.msec_elapsed = watch.ElapsedMilliseconds;
            return response;

            async Task<bool> SendAsync(byte requestCode)
            {
                RpcReply reply = await CallAsync(deviceId, transactionId, session, RpcService.File, requestCode, request.ToArray(), cancellationToken).ConfigureAwait(false);
                response.errorCode = FileReply(response, reply, out _);
                response.errorMsg = RpcService.FileErrorMessage(response.errorCode);
                return response.errorCode == RpcService.FileOk;
            }
        }

        private void OnMessageReceived(byte[] message)
        {
            RpcReply reply = RpcReply.Decode(message);
            if (pending.TryRemove(reply.transactionId, out TaskCompletionSource<RpcReply> waiter))
            {
                waiter.TrySetResult(reply);
            }
        }

        /// <summary>
        /// Sends one request and waits for the reply that carries its transaction byte: null when
        /// none came within the wait time. The reply finishes the call on the link's receiving
        /// thread, so a caller that blocks on the task needs no thread-pool thread.
        /// </summary>
        private async Task<RpcReply> CallAsync(ushort deviceId, byte transactionId, ushort session, byte serviceType, byte requestCode,
                                               byte[] payload, CancellationToken cancellationToken)
        {
            TaskCompletionSource<RpcReply> waiter = new TaskCompletionSource<RpcReply>();
            pending[transactionId] = waiter;
            RpcRequest request = new RpcRequest
            {
                serviceType = serviceType,
                requestCode = requestCode,
                deviceId = deviceId,
                transactionId = transactionId,
                session = session,
                payload = payload ?? new byte[0]
            };
            communicator?.Send(request.Encode());
            Task done = await Task.WhenAny(waiter.Task, Task.Delay(waitResponseTimeoutMs, cancellationToken)).ConfigureAwait(false);
            pending.TryRemove(new KeyValuePair<byte, TaskCompletionSource<RpcReply>>(transactionId, waiter));
            return done == waiter.Task ? waiter.Task.Result : null;
        }

        private async Task<T> RequestAsync<T>(ushort deviceId, byte transactionId, ushort session, byte serviceType, byte requestCode,
                                              byte[] payload, CancellationToken cancellationToken) where T : RPCResponse, new()
        {
            Stopwatch watch = Stopwatch.StartNew();
            RpcReply reply = await CallAsync(deviceId, transactionId, session, serviceType, requestCode, payload, cancellationToken).ConfigureAwait(false);
            T response = new T();
            if (reply != null)
            {
                response.msec_elapsed = watch.ElapsedMilliseconds;
                response.generalErrorId = reply.generalErrorId;
                if (reply.generalErrorId == RpcService.NoError)
                {
                    response.ReadPayload(new PayloadReader(reply.payload));
                }
            }
            return response;
        }

        /// <summary>
        /// A request whose reply is a count and that many items, each carrying the reply's time
        /// and general error.
        /// </summary>
        private async Task<List<T>> RequestItemsAsync<T>(ushort deviceId, byte transactionId, ushort session, byte serviceType, byte requestCode,
                                                         byte[] payload, CancellationToken cancellationToken) where T : RPCResponse, new()
        {
            Stopwatch watch = Stopwatch.StartNew();
            RpcReply reply = await CallAsync(deviceId, transactionId, session, serviceType, requestCode, payload, cancellationToken).ConfigureAwait(false);
            long elapsed = watch.ElapsedMilliseconds;
            List<T> items = new List<T>();
            if (reply != null && reply.generalErrorId == RpcService.NoError)
            {
                PayloadReader reader = new PayloadReader(reply.payload);
                for (int count = reader.ReadUInt16(); items.Count < count; )
                {
                    T item = new T { msec_elapsed = elapsed, generalErrorId = reply.generalErrorId };
                    item.ReadPayload(reader);
                    items.Add(item);
                }
            }
            return items;
        }

        /// <summary>
        /// The file error of a file service reply (FileNoAnswer when none came, or one with a
        /// general error); payload is left after it, or null unless the error is FileOk.
        /// </summary>
        private static byte FileReply(RPCResponse response, RpcReply reply, out PayloadReader payload)
        {
            payload = null;
            if (reply == null || reply.generalErrorId != RpcService.NoError)
            {
                return RpcService.FileNoAnswer;
            }
            response.generalErrorId = reply.generalErrorId;
            PayloadReader reader = new PayloadReader(reply.payload);
            byte errorCode = reader.ReadByte();
            if (errorCode == RpcService.FileOk)
            {
                payload = reader;
            }
            return errorCode;
        }
    }
}
