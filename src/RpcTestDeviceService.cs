/*
 * Runs xUnit tests against a device through the RPC manager held by an injected RpcFixture. Each
 * test sends one or more requests, blocks on the returned task and asserts on the reply fields.
 * Most tests wrap a call in a loop that allows up to three attempts while the reported elapsed
 * time is 0 or reaches the manager's response timeout, then check error fields and timing bounds.
 * The fixture carries state from test to test. The constructor resets the response timeout to 5000
 * ms before every test, tests then lower it, and SetDeviceId changes the DeviceID that all later
 * requests go to. Some tests change the device, by writing a parameter or syncing its clock, and
 * then read back to confirm the change.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;
using DorreviaRpcStack;
using RPCCommunication;
using Xunit.Abstractions;
using System.Threading.Tasks;

namespace TestTool
{
    /// <summary>
    /// Tests sharing the "RPC collection" name run one after another and never in parallel, so the
    /// device handles one test's request sequence at a time; RpcTestEchoService joins the same
    /// collection.
    /// </summary>
    [Collection("RPC collection")]
    public class RpcTestDeviceService : IDisposable
    {
        /// <summary>
        /// xUnit injects this fixture and shares it between tests rather than rebuilding it each
        /// time, so DeviceID, session and the response timeout set on it carry over into later
        /// tests.
        /// </summary>
        private RpcFixture testRun;
        private readonly ITestOutputHelper _output;
        /// <summary>
        /// Supplies the per-request byte passed right after DeviceID. Next(1, 255) excludes its
        /// upper bound, so values run from 1 to 254 and never 0 or 255.
        /// </summary>
        private Random random = new Random();

        public RpcTestDeviceService(RpcFixture fixture, ITestOutputHelper output)
        {
            this.testRun = fixture;
            _output = output;
            // xUnit builds a new instance of this class for every test, so this runs before each
            // one. Every test therefore starts at 5000 ms, whatever timeout the previous test left
            // on the shared fixture.
            testRun.RPCManager.SetWaitResponseTimeoutMs(5000);
        }

        /// <summary>
        /// Pauses 500 ms after each test; marked as a Fact, it also runs as a test of its own.
        /// </summary>
        [Fact]
        public void Dispose() {
            Thread.Sleep(500);
        }
        
        /// <summary>
        /// Reads the interface version block, retrying on timing failure, then checks the
        /// identifiers, the CDF format and version, and a reply time that grows with the number of
        /// interfaces reported.
        /// </summary>
        [Trait("Category", "Enabled")]
        [Fact]
        public void ReadInterfaceVersion()
        {
            Task<ReadInterfaceVersionResponse> ReadInterfaceVersionResponseResult;
            ReadInterfaceVersionResponse ReadInterfaceVersionResponse = new ReadInterfaceVersionResponse();

            // Lowers the timeout from the constructor's 5000 ms. The retry check reads this same
            // value back through GetWaitResponseTimeoutMs, so at 2000 ms a reply reporting 2000 ms
            // or more counts as a failed attempt, and 1999 ms counts as a success.
            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
            // Counts attempts from 1. A failed first attempt raises it to 2 and a failed second
            // attempt to 3, and both loop again. A third failure reaches the else branch, so at
            // most three requests are sent.
            byte retryCounter = 1;
            do { // Retry until RPC is succesfull or max number of retriy reached
                ReadInterfaceVersionResponseResult = testRun.RPCManager.ReadInterfaceVersionAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                    testRun.session, testRun.cancellationToken);
                // Blocks the test thread until the request task completes. If the task faults,
                // WaitAll throws and the test ends there. Otherwise Result holds the reply.
                Task.WaitAll(ReadInterfaceVersionResponseResult);
                ReadInterfaceVersionResponse = ReadInterfaceVersionResponseResult.Result;
                // Verify RPC retrival success
                if (ReadInterfaceVersionResponse.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() || ReadInterfaceVersionResponse.msec_elapsed == 0) {
                    // Failed : retry?
                    if (retryCounter < 3) {
                        retryCounter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + retryCounter);
                    }
                    else {
                        _output.WriteLine("Too many retries");
                        // This always fails here, because the response time is either 0 or at or
                        // above the timeout, past the upper bound.
                        Assert.InRange(ReadInterfaceVersionResponse.msec_elapsed, 1, testRun.RPCManager.GetWaitResponseTimeoutMs() - 1);
                    }               
                }
            } while ((retryCounter <= 3) && ((ReadInterfaceVersionResponse.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs()) || (ReadInterfaceVersionResponse.msec_elapsed == 0)));

            #region ASSERT

            Assert.NotNull(ReadInterfaceVersionResponse);
            // Every reply checked in this class must carry a generalErrorId of -1.
            Assert.Equal((int)ReadInterfaceVersionResponse.generalErrorId, -1);
            // Caps the interface count at 10. The loop below indexes the interfaces array up to
            // that count.
            Assert.InRange((int)ReadInterfaceVersionResponse.numInterfaces, 0, 10);
            // The allowed reply time grows with the reply size: 300 ms plus 10 ms per interface.
            // For example, 4 interfaces allow 1 to 340 ms, and InRange includes both ends.
            Assert.InRange(ReadInterfaceVersionResponse.msec_elapsed, 1, 300 + ReadInterfaceVersionResponse.numInterfaces*10);
            Assert.True(ReadInterfaceVersionResponse.hwId != 0);
            Assert.True(ReadInterfaceVersionResponse.applicationId != 0);
            Assert.True(ReadInterfaceVersionResponse.swVersion != 0);
            Assert.True(ReadInterfaceVersionResponse.cdfFormat == 0);
            Assert.True(ReadInterfaceVersionResponse.cdfVersion == 100);
            Assert.NotNull(ReadInterfaceVersionResponse.cdfId);

            _output.WriteLine("'INTERFACES - NR: " + ReadInterfaceVersionResponse.numInterfaces +
                                             " HW ID: " + ReadInterfaceVersionResponse.hwId +
                                             "COMM.MODULE ID :" + ReadInterfaceVersionResponse.commModuleId +
                                             " BOOTLOADER ID: " + ReadInterfaceVersionResponse.bootloaderId +
                                             " APPLICATION ID: " + ReadInterfaceVersionResponse.applicationId +
                                             " SW VERSION: " + ReadInterfaceVersionResponse.swVersion);
            _output.WriteLine(" CDF FORMAT: " + ReadInterfaceVersionResponse.cdfFormat +
                                              " CDF VERSION: " + ReadInterfaceVersionResponse.cdfVersion +
                                              " CDF ID: " + ReadInterfaceVersionResponse.cdfId +
                                              " retrieved RPC in : " + ReadInterfaceVersionResponse.msec_elapsed + " msec");

            // Walks the first numInterfaces records. The interfaces array must hold at least that
            // many entries, or the indexing throws. Each record needs a positive id and version.
            for (int i = 0; i < ReadInterfaceVersionResponse.numInterfaces; i++)
            {
                ReadInterfaceVersionResponse.InterfaceIdRecord interfaceIdRecord = ReadInterfaceVersionResponse.interfaces[i];
                Assert.True(interfaceIdRecord.interfaceId > 0);
                Assert.True(interfaceIdRecord.version > 0);
                _output.WriteLine( "     INTERFACE " + i +
                                                 " - ID: " + interfaceIdRecord.interfaceId +
                                                 " VERSION: " + interfaceIdRecord.version);
            }
            #endregion
        }

        /// <summary>
        /// Reads the status block with the same three-attempt loop. It checks the error id, a reply
        /// time of 1 to 300 ms and an alarm status of 0 or 1, and logs all six fields.
        /// </summary>
        [Trait("Category", "Enabled")]
        [Retry(3)]
        public void ReadStatusInfo()
        {
            Task<ReadStatusInfoResponse> ReadStatusInfoResponseResult;
            ReadStatusInfoResponse ReadStatusInfoResponse = new ReadStatusInfoResponse();

            // Same 2000 ms threshold and three-attempt rule as in ReadInterfaceVersion.
            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
            byte retryCounter = 1;
            do { // Retry until RPC is succesfull or max number of retriy reached
                ReadStatusInfoResponseResult = testRun.RPCManager.ReadStatusInfoAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                    testRun.session, testRun.cancellationToken);
                Task.WaitAll(ReadStatusInfoResponseResult);
                ReadStatusInfoResponse = ReadStatusInfoResponseResult.Result;
                 
                // Verify RPC retrival success
                if (ReadStatusInfoResponse.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() || ReadStatusInfoResponse.msec_elapsed == 0) {
                    // Failed : retry?
                    if (retryCounter < 3) {
                        retryCounter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + retryCounter);
                    }
                    else {
                        _output.WriteLine("Too many retries");
                        Assert.InRange(ReadStatusInfoResponse.msec_elapsed, 1, testRun.RPCManager.GetWaitResponseTimeoutMs() - 1);
                    }
                }
            } while ((retryCounter <= 3) && ((ReadStatusInfoResponse.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs()) || (ReadStatusInfoResponse.msec_elapsed == 0)));

            #region ASSERT    
            Assert.NotNull(ReadStatusInfoResponse);
            Assert.Equal((int)ReadStatusInfoResponse.generalErrorId, -1);
            // Each tag counts the changes of its kind, so it has no upper bound.
            Assert.InRange(ReadStatusInfoResponse.configurationTag, 0u, uint.MaxValue);
            // The fixed 300 ms bound is stricter than the 2000 ms retry threshold. A reply of 500
            // ms, for example, ends the retry loop as a success but fails this assert.
            Assert.InRange(ReadStatusInfoResponse.msec_elapsed, 1, 300);
            Assert.InRange(ReadStatusInfoResponse.settingTag, 0u, uint.MaxValue);
            Assert.InRange(ReadStatusInfoResponse.runtimeTag, 0u, uint.MaxValue);
            Assert.InRange(ReadStatusInfoResponse.alarmHistoryTag, 0u, uint.MaxValue);
            Assert.InRange(ReadStatusInfoResponse.eventHistoryTag, 0u, uint.MaxValue);
            // overallAlarmStatus may only be 0 or 1. ReadStatusInfoAlarmTag further ties this
            // field to the alarm history.
            Assert.InRange((int)ReadStatusInfoResponse.overallAlarmStatus, 0, 1);

            _output.WriteLine("'Status info - configurationTag: " + ReadStatusInfoResponse.configurationTag +
                                             " settingTag: " + ReadStatusInfoResponse.settingTag +
                                             " runtimeTag:" + ReadStatusInfoResponse.runtimeTag +
                                             " alarmHistoryTag: " + ReadStatusInfoResponse.alarmHistoryTag +
                                             " eventHistoryTag: " + ReadStatusInfoResponse.eventHistoryTag +
                                             " overallAlarmStatus: " + ReadStatusInfoResponse.overallAlarmStatus +
                                             " retrieved RPC in : " + ReadStatusInfoResponse.msec_elapsed + " msec");
            #endregion
        }

        /// <summary>
        /// Reads the settingTag, writes a value that differs from the one currently stored in the
        /// given setting parameter, then reads status again and requires the tag to have risen. The
        /// new value stays on the device after the test.
        /// </summary>
        [Trait("Category", "Enabled")]
        [Theory]
        [InlineData((uint)0x0010000A, -1, 1)]
        public void ReadStatusInfoSettingTag(uint settingParamId, int minValue, int maxValue)
        {
            uint SettingTagBeforeWrite = 0;
            ReadStatusInfoResponse ReadStatusInfoResponse = new ReadStatusInfoResponse();

            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
            // The first status read gets its own three attempts at the 2000 ms threshold.
            byte retryCounter = 1;
            do { // Retry until RPC is succesfull or max number of retriy reached
                Task<ReadStatusInfoResponse> ReadStatusInfoResponseResult1 = testRun.RPCManager.ReadStatusInfoAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                    testRun.session, testRun.cancellationToken);
                Task.WaitAll(ReadStatusInfoResponseResult1);
                ReadStatusInfoResponse = ReadStatusInfoResponseResult1.Result;
                // Verify RPC retrival success
                if (ReadStatusInfoResponse.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() || ReadStatusInfoResponse.msec_elapsed == 0) {
                    // Failed : retry?
                    if (retryCounter < 3) {
                        retryCounter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + retryCounter);
                    }
                    else {
                        _output.WriteLine("Too many retries");
                        Assert.InRange(ReadStatusInfoResponse.msec_elapsed, 1, testRun.RPCManager.GetWaitResponseTimeoutMs() - 1);
                    }
                }
            } while ((retryCounter <= 3) && ((ReadStatusInfoResponse.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs()) || (ReadStatusInfoResponse.msec_elapsed == 0)));

            Assert.Equal((int)ReadStatusInfoResponse.generalErrorId, -1);
            // A nonzero tag is required before the write. It is stored so the final read can be
            // compared against it.
            Assert.True(ReadStatusInfoResponse.settingTag != 0);
            SettingTagBeforeWrite = ReadStatusInfoResponse.settingTag;

            _output.WriteLine("'Status info initial - configurationTag: " + ReadStatusInfoResponse.configurationTag +
                                             " settingTag: " + ReadStatusInfoResponse.settingTag +
                                             " runtimeTag:" + ReadStatusInfoResponse.runtimeTag +
                                             " alarmHistoryTag: " + ReadStatusInfoResponse.alarmHistoryTag +
                                             " eventHistoryTag: " + ReadStatusInfoResponse.eventHistoryTag +
                                             " overallAlarmStatus: " + ReadStatusInfoResponse.overallAlarmStatus +
                                             " retrieved RPC in : " + ReadStatusInfoResponse.msec_elapsed + " msec");

            // Read & modify & Write some Setting Value
            ReadParameterValueRequestItem readReqItem = new ReadParameterValueRequestItem();
            List<ReadParameterValueRequestItem> readRequestList = new List<ReadParameterValueRequestItem>();

            readReqItem.id = settingParamId;
            readRequestList.Add(readReqItem);
            // From here on the timeout is 1000 ms. It stays at that value for the second status
            // loop, so that loop's failure threshold is 1000 ms, not the 2000 ms used in the first
            // loop.
            testRun.RPCManager.SetWaitResponseTimeoutMs(1000);
            Task<List<ReadParameterValuesResponseItem>> readRPCResponseResult = testRun.RPCManager.ReadParameterValuesAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                                testRun.session, readRequestList, testRun.cancellationToken);
            Task.WaitAll(readRPCResponseResult);
            List<ReadParameterValuesResponseItem> readResposelist = readRPCResponseResult.Result;
            // Only the first item is used. An empty reply list throws here, before anything is
            // written.
            ReadParameterValuesResponseItem readResponse = readResposelist[0];

            // Modify the read value 
            WriteParameterValueRequestItem writeReqItem = new WriteParameterValueRequestItem();
            List<WriteParameterValueRequestItem> writeRequestList = new List<WriteParameterValueRequestItem>();
            // A Random separate from the field. Its draws only choose the value to write.
            Random valueRandom = new Random();

            writeReqItem.id = settingParamId;
            writeReqItem.dataType = DorreviaRpcStack.RPC.RPCDataTypeFactory.GetIdByDataTypeName("Mainswitch");
            // The loop repeats until the value differs from the one read back. With the range -1
            // to 1, only "-1" or "0" can come out, and the first of them that differs is written.
            do {
                writeReqItem.value = valueRandom.Next(minValue, maxValue).ToString(); // different than the read value
            }
            while (writeReqItem.value == readResponse.value);
            // One item is written: the setting id, the data type id and the chosen string value.
            writeRequestList.Add(writeReqItem);

            // Write back the modified value
            Task<List<WriteParameterValuesResponseItem>> writeRPCResponseResult = testRun.RPCManager.WriteParameterValuesAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                                testRun.session, writeRequestList, testRun.cancellationToken);
            // The write reply is awaited but its content is not checked. The write is judged only
            // by the settingTag read afterwards.
            Task.WaitAll(writeRPCResponseResult);

            // Read the status bundle again and verify the settagtag is incremented
            retryCounter = 1;
            do { // Retry until RPC is succesfull or max number of retriy reached
                Task<ReadStatusInfoResponse> ReadStatusInfoResponseResult2 = testRun.RPCManager.ReadStatusInfoAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                     testRun.session, testRun.cancellationToken);
                Task.WaitAll(ReadStatusInfoResponseResult2);
                ReadStatusInfoResponse = ReadStatusInfoResponseResult2.Result;
                // Verify RPC retrival success
                if (ReadStatusInfoResponse.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() || ReadStatusInfoResponse.msec_elapsed == 0) {
                    // Failed : retry?
                    if (retryCounter < 3) {
                        retryCounter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + retryCounter);
                    }
                    else {
                        _output.WriteLine("Too many retries");
                        Assert.InRange(ReadStatusInfoResponse.msec_elapsed, 1, testRun.RPCManager.GetWaitResponseTimeoutMs() - 1);
                    }
                }
            } while ((retryCounter <= 3) && ((ReadStatusInfoResponse.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs()) || (ReadStatusInfoResponse.msec_elapsed == 0)));

            #region ASSERT    
            Assert.Equal((int)ReadStatusInfoResponse.generalErrorId, -1);
            // InRange includes both ends, so a tag of 41 before the write needs 42 or more after
            // it.
            Assert.InRange(ReadStatusInfoResponse.settingTag, SettingTagBeforeWrite + 1, uint.MaxValue);

            _output.WriteLine("'Status info final - configurationTag: " + ReadStatusInfoResponse.configurationTag +
                                             " settingTag: " + ReadStatusInfoResponse.settingTag +
                                             " runtimeTag:" + ReadStatusInfoResponse.runtimeTag +
                                             " alarmHistoryTag: " + ReadStatusInfoResponse.alarmHistoryTag +
                                             " eventHistoryTag: " + ReadStatusInfoResponse.eventHistoryTag +
                                             " overallAlarmStatus: " + ReadStatusInfoResponse.overallAlarmStatus +
                                             " retrieved RPC in : " + ReadStatusInfoResponse.msec_elapsed + " msec");
            #endregion
        }

        /// <summary>
        /// Tagged Disabled. Toggles the given switch parameter and expects alarmHistoryTag to rise
        /// after a 2-second wait, then checks overallAlarmStatus against the newest alarm history
        /// entry. Every call here is a single attempt with no retry loop.
        /// </summary>
        [Trait("Category", "Disabled")]
        [Theory]
        [InlineData((uint)0x0010000A)]
        public void ReadStatusInfoAlarmTag(uint settingParamId)
        {
            uint AlarmTagBeforeWrite = 0;
            // This first read uses the constructor's 5000 ms timeout, since this test lowers it
            // only further down.
            Task<ReadStatusInfoResponse> ReadStatusInfoResponseResult1 = testRun.RPCManager.ReadStatusInfoAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                testRun.session, testRun.cancellationToken);
            Task.WaitAll(ReadStatusInfoResponseResult1); 
            ReadStatusInfoResponse ReadStatusInfoResponse = ReadStatusInfoResponseResult1.Result;

            Assert.Equal((int)ReadStatusInfoResponse.generalErrorId, -1);
            // A nonzero alarmHistoryTag is required before the write, and the value is kept for
            // the comparison at the end.
            Assert.True(ReadStatusInfoResponse.alarmHistoryTag != 0);
            AlarmTagBeforeWrite = ReadStatusInfoResponse.alarmHistoryTag;
            _output.WriteLine("'Status info initial - configurationTag: " + ReadStatusInfoResponse.configurationTag +
                                             " settingTag: " + ReadStatusInfoResponse.settingTag +
                                             " runtimeTag:" + ReadStatusInfoResponse.runtimeTag +
                                             " alarmHistoryTag: " + ReadStatusInfoResponse.alarmHistoryTag +
                                             " eventHistoryTag: " + ReadStatusInfoResponse.eventHistoryTag +
                                             " overallAlarmStatus: " + ReadStatusInfoResponse.overallAlarmStatus +
                                             " retrieved RPC in : " + ReadStatusInfoResponse.msec_elapsed + " msec");

            // Read the alarm digital switch setting
            ReadParameterValueRequestItem readReqItem = new ReadParameterValueRequestItem();
            List<ReadParameterValueRequestItem> readRequestList = new List<ReadParameterValueRequestItem>();

            readReqItem.id = settingParamId;
            readRequestList.Add(readReqItem);
            // Sets 1000 ms for the parameter read, the write and the final status read that
            // follow.
            testRun.RPCManager.SetWaitResponseTimeoutMs(1000);
            Task<List<ReadParameterValuesResponseItem>> readRPCResponseResult = testRun.RPCManager.ReadParameterValuesAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                                testRun.session, readRequestList, testRun.cancellationToken);
            Task.WaitAll(readRPCResponseResult);
            List<ReadParameterValuesResponseItem> readResposelist = readRPCResponseResult.Result;
            // Only the first item is used; an empty reply list throws here.
            ReadParameterValuesResponseItem readResponse = readResposelist[0];

            // Modify the alarm setting 
            WriteParameterValueRequestItem writeReqItem = new WriteParameterValueRequestItem();
            List<WriteParameterValueRequestItem> writeRequestList = new List<WriteParameterValueRequestItem>();

            writeReqItem.id = settingParamId;
            writeReqItem.dataType = DorreviaRpcStack.RPC.RPCDataTypeFactory.GetIdByDataTypeName("Mainswitch");
            writeReqItem.value = readResponse.value;
            // Toggles the switch: "1" becomes "0" and any other value becomes "1". A null value
            // makes this Equals call throw.
            if (readResponse.value.Equals("1"))
                writeReqItem.value = "0";
            else
                writeReqItem.value = "1"; // switch ON and generate an alarm 
            writeRequestList.Add(writeReqItem);

            // Write back the modified value
            Task<List<WriteParameterValuesResponseItem>> writeRPCResponseResult = testRun.RPCManager.WriteParameterValuesAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                                testRun.session, writeRequestList, testRun.cancellationToken);
            // The write reply is not inspected; the alarmHistoryTag read after the wait is what
            // decides the outcome.
            Task.WaitAll(writeRPCResponseResult);

            // wait for the alarm to become active
            System.Threading.Thread.Sleep(2000);

            // Read the status bundle again and verify the alarmhistorytag is incremented
            Task<ReadStatusInfoResponse> ReadStatusInfoResponseResult2 = testRun.RPCManager.ReadStatusInfoAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                testRun.session, testRun.cancellationToken);
            Task.WaitAll(ReadStatusInfoResponseResult2);
            // A single read with no retry, at the 1000 ms timeout set above.
            ReadStatusInfoResponse = ReadStatusInfoResponseResult2.Result;


            #region ASSERT
            Assert.Equal((int)ReadStatusInfoResponse.generalErrorId, -1);
            // InRange includes both ends, so the tag must exceed its earlier value by at least
            // one.
            Assert.InRange(ReadStatusInfoResponse.alarmHistoryTag, AlarmTagBeforeWrite + 1, uint.MaxValue);

            _output.WriteLine("'Status info final - configurationTag: " + ReadStatusInfoResponse.configurationTag +
                                             " settingTag: " + ReadStatusInfoResponse.settingTag +
                                             " runtimeTag:" + ReadStatusInfoResponse.runtimeTag +
                                             " alarmHistoryTag: " + ReadStatusInfoResponse.alarmHistoryTag +
                                             " eventHistoryTag: " + ReadStatusInfoResponse.eventHistoryTag +
                                             " overallAlarmStatus: " + ReadStatusInfoResponse.overallAlarmStatus +
                                             " retrieved RPC in : " + ReadStatusInfoResponse.msec_elapsed + " msec");
            #endregion

            #region CLEAN-UP
            // Reads the alarm history with the arguments uint.MaxValue and 2. The id of the
            // returned entry picks the overallAlarmStatus the final status reply must show: 0 when
            // the id is 0, and 1 otherwise.
            Task<ReadAlarmHistoryResponse> readAlarmHistoryResponseResult = testRun.RPCManager.ReadAlarmHistoryAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                testRun.session, uint.MaxValue, 2, testRun.cancellationToken);
            Task.WaitAll(readAlarmHistoryResponseResult);
            ReadAlarmHistoryResponse readAlarmHistoryResponse = readAlarmHistoryResponseResult.Result;
            if (readAlarmHistoryResponse.id == 0) {
                Assert.Equal(0, (int)ReadStatusInfoResponse.overallAlarmStatus);
            }
            else
            {
                Assert.Equal(1, (int)ReadStatusInfoResponse.overallAlarmStatus);

            }

            #endregion
        }

        /// <summary>
        /// A single request to testRun.DeviceID at the constructor's 5000 ms timeout. The reply
        /// must report that same id, so this test follows whatever id SetDeviceId last stored in
        /// the fixture.
        /// </summary>
        [Trait("Category", "Enabled")]
        [Retry(3)]
        public void GetDeviceId()
        {
            Task<GetDeviceIdResponse> GetDeviceIdResponseResult = testRun.RPCManager.GetDeviceIdAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                testRun.session, testRun.cancellationToken);
            Task.WaitAll(GetDeviceIdResponseResult);
            GetDeviceIdResponse GetDeviceIdResponse = GetDeviceIdResponseResult.Result;

            #region ASSERT

            Assert.NotNull(GetDeviceIdResponse);
            Assert.Equal((int)GetDeviceIdResponse.generalErrorId, -1);
            Assert.Equal(GetDeviceIdResponse.deviceId, testRun.DeviceID);
            // The read reply may report state 0 or 1, while SetDeviceId requires 0 from the set
            // reply.
            Assert.InRange((int)GetDeviceIdResponse.state, 0, 1);
            Assert.InRange(GetDeviceIdResponse.msec_elapsed, 1, 300);
            _output.WriteLine("'DEVICE - ID: " + GetDeviceIdResponse.deviceId +
                                             " STATE: " + GetDeviceIdResponse.state +
                                             " retrieved RPC in : " + GetDeviceIdResponse.msec_elapsed + " msec");
            #endregion
        }

        /// <summary>
        /// Each case changes the device id, records it in the fixture and reads it back at the new
        /// address. The cases run in sequence, so the device and the fixture are left with the id
        /// of whichever case ran last.
        /// </summary>
        [Trait("Category", "Enabled")]
        [Theory]
        [InlineData((ushort)1)]
        [InlineData((ushort)100)]
        [InlineData((ushort)999)]
        public void SetDeviceId(ushort newId)
        {
            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
            SetDeviceIdResponse SetDeviceIdRes = new SetDeviceIdResponse();

            // Modify device Id
            byte retryCounter = 1;
            do { // Retry until RPC is succesfull or max number of retriy reached
                // The set request still goes to the old address. The fixture only switches to
                // newId after the loop.
                Task<SetDeviceIdResponse> SetDeviceIdResponseResult = testRun.RPCManager.SetDeviceIdAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                testRun.session, newId, testRun.cancellationToken);
                Task.WaitAll(SetDeviceIdResponseResult);
                SetDeviceIdRes = SetDeviceIdResponseResult.Result;
                // Verify RPC retrival success
                if (SetDeviceIdRes.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() || SetDeviceIdRes.msec_elapsed == 0) {
                    // Failed : retry?
                    if (retryCounter < 3) {
                        retryCounter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + retryCounter);
                    }
                    else {
                        _output.WriteLine("Too many retries");
                        Assert.InRange(SetDeviceIdRes.msec_elapsed, 1, testRun.RPCManager.GetWaitResponseTimeoutMs() - 1);
                    }
                }
            } while ((retryCounter <= 3) && ((SetDeviceIdRes.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs()) || (SetDeviceIdRes.msec_elapsed == 0)));

            // From here on, every request goes to newId, both in this test and in later tests that
            // share the fixture. This line runs before the asserts, so the fixture follows the new
            // id even if an assert below fails.
            testRun.DeviceID = newId;

            #region ASSERT

            Assert.NotNull(SetDeviceIdRes);
            Assert.Equal((int)SetDeviceIdRes.generalErrorId, -1);
            // The set reply must report state 0 and arrive within 1 to 300 ms.
            Assert.Equal(0, (int)SetDeviceIdRes.state);
            Assert.InRange(SetDeviceIdRes.msec_elapsed, 1, 300);

            #endregion

            // Read device Id
            Task<GetDeviceIdResponse> GetDeviceIdResponseResult = testRun.RPCManager.GetDeviceIdAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                        testRun.session, testRun.cancellationToken);
            // A single read at the new address, with the 2000 ms timeout still in force.
            Task.WaitAll(GetDeviceIdResponseResult);
            GetDeviceIdResponse GetDeviceIdRes = GetDeviceIdResponseResult.Result;

            #region ASSERT

            Assert.NotNull(GetDeviceIdRes);
            Assert.Equal((int)GetDeviceIdRes.generalErrorId, -1);
            Assert.Equal(GetDeviceIdRes.deviceId, testRun.DeviceID);
            Assert.InRange((int)GetDeviceIdRes.state, 0, 1);
            Assert.InRange(GetDeviceIdRes.msec_elapsed, 1, 300);
            _output.WriteLine("'DEVICE - ID: " + GetDeviceIdRes.deviceId +
                                             " STATE: " + GetDeviceIdRes.state +
                                             " retrieved RPC in : " + GetDeviceIdRes.msec_elapsed + " msec");
            #endregion
        }

        /// <summary>
        /// Sends the host clock to the device, then reads the two given parameters back and
        /// compares them with what was sent.
        /// </summary>
        [Trait("Category", "Enabled")]
        [Theory]
        [InlineData((uint)0x00100037, (uint)0x00102006)]  // EEPROM_EPOCH_TIME, DAYLIGHT_SAVINGS_TIME    
        public void TimeSync(uint epochUniqueId, uint dsUniqueId)
        {
            // 1) Synchronize and verify 

            // get current time (with leap seconds)
            var unixEpoch = new DateTime(1970, 01, 01, 0, 0, 0, DateTimeKind.Utc);
            // Subtract ignores DateTimeKind, so taking the UTC epoch away from DateTime.Now counts
            // local wall-clock seconds. The uint cast drops the fractional part.
            uint unixTime = (uint)(System.DateTime.Now.Subtract(unixEpoch).TotalSeconds);
            // During daylight saving one hour is taken off. For example, a local time of 12:00:30
            // is sent as the count for 11:00:30.
            if (System.DateTime.Now.IsDaylightSavingTime())
                unixTime -= 3600;
            // The same daylight-saving check picks 4 or 0. The value is sent with the time and
            // later compared with the second parameter read back.
            sbyte dssTime = (System.DateTime.Now.IsDaylightSavingTime()) ? (sbyte)4 : (sbyte)0;
            TimeSyncResponse TimeSyncRes = new TimeSyncResponse();

            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
            byte retryCounter = 1;
            do { // Retry until RPC is succesfull or max number of retriy reached
                Task<TimeSyncResponse> TimeSyncResponseResult = testRun.RPCManager.TimeSyncAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session,
                                                                                unixTime, dssTime, (uint)0, (sbyte)(0), testRun.cancellationToken);
                Task.WaitAll(TimeSyncResponseResult);
                TimeSyncRes = TimeSyncResponseResult.Result;
                // Verify RPC retrival success
                if (TimeSyncRes.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() || TimeSyncRes.msec_elapsed == 0) {
                    // Failed : retry?
                    if (retryCounter < 3) {
                        retryCounter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + retryCounter);
                    }
                    else {
                        _output.WriteLine("Too many retries");
                        Assert.InRange(TimeSyncRes.msec_elapsed, 1, testRun.RPCManager.GetWaitResponseTimeoutMs() - 1);
                    }
                }
            } while ((retryCounter <= 3) && ((TimeSyncRes.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs()) || (TimeSyncRes.msec_elapsed == 0)));

            #region ASSERT
            Assert.NotNull(TimeSyncRes);
            Assert.Equal((int)TimeSyncRes.generalErrorId, -1);
            // The sync reply must report state 0 within 1 to 300 ms.
            Assert.Equal(0, (int)TimeSyncRes.state);
            Assert.InRange(TimeSyncRes.msec_elapsed, 1, 300);
            _output.WriteLine("'RTC SYNC COMMAND:  STATE: " + TimeSyncRes.state +
                                             " retrieved RPC in : " + TimeSyncRes.msec_elapsed + " sec");
            // Converts the sent count back to a date for the log only. The kind is unspecified, so
            // no zone shift is applied.
            DateTime dateTime = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(unixTime);
            _output.WriteLine("'RTC SYNC COMMAND:  NEW TIME: " + unixTime + " sec (" + dateTime.ToString() + ")");
            #endregion

            ReadParameterValueRequestItem readReqItem1 = new ReadParameterValueRequestItem();
            ReadParameterValueRequestItem readReqItem2 = new ReadParameterValueRequestItem();
            List<ReadParameterValueRequestItem> readRequestList = new List<ReadParameterValueRequestItem>();

            // Check if the time was synced in eeprom
            readReqItem1.id = epochUniqueId; 
            readRequestList.Add(readReqItem1);
            readReqItem2.id = dsUniqueId; 
            readRequestList.Add(readReqItem2);
            // The loop below retries on the number of items returned, not on elapsed time, so this
            // 1000 ms value is never compared against here.
            testRun.RPCManager.SetWaitResponseTimeoutMs(1000);
            List<ReadParameterValuesResponseItem> readResposelist = new List<ReadParameterValuesResponseItem>();
            retryCounter = 1;
            do { // Retry until RPC is succesfull or max number of retriy reached
                Task<List<ReadParameterValuesResponseItem>> readRPCResponseResult = testRun.RPCManager.ReadParameterValuesAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                                                testRun.session, readRequestList, testRun.cancellationToken);
                Task.WaitAll(readRPCResponseResult);
                readResposelist = readRPCResponseResult.Result;
                // Anything less than both items counts as a failed attempt, and the third one
                // fails the test.
                if (readResposelist.Count < 2) {
                    // Failed : retry?
                    if (retryCounter < 3) {
                        retryCounter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + retryCounter);
                    }
                    else {
                        _output.WriteLine("Too many retries");
                        Assert.Equal(2, readResposelist.Count);
                    }
                }
            } while ((retryCounter <= 3) && (readResposelist.Count < 2));

            Assert.Equal(2, readResposelist.Count);
            // Index 0 is taken as the epoch parameter and index 1 as the daylight-saving one, in
            // the order they were requested.
            ReadParameterValuesResponseItem readResponse = readResposelist[0];
            // The stored time may equal the sent value or be one second later, both inclusive;
            // sending 1000 allows 1000 or 1001. A non-numeric value makes uint.Parse throw.
            Assert.InRange(uint.Parse(readResponse.value),unixTime , unixTime+1);
            dateTime = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(uint.Parse(readResponse.value));
            _output.WriteLine("'RTC SYNC COMMAND:  CTR TIME: " + uint.Parse(readResponse.value) + " sec (" + dateTime.ToString() + ")");
            readResponse = readResposelist[1];
            // The daylight-saving parameter must equal the 4 or 0 sent in the sync.
            Assert.Equal(Int32.Parse(readResponse.value), (int)dssTime);
        }

        /// <summary>
        /// A single wink request at the constructor's 5000 ms timeout. It requires state 0 and a
        /// reply within 1 to 300 ms.
        /// </summary>
        [Trait("Category", "Enabled")]
        [Retry(3)]
        public void WinkCommand()
        {
            Task<WinkResponse> WinkResponseResult = testRun.RPCManager.WinkCommandAsync(testRun.DeviceID, (byte)random.Next(1, 255), 
                                                                                        testRun.session, testRun.cancellationToken);
            Task.WaitAll(WinkResponseResult);
            WinkResponse WinkResponse = WinkResponseResult.Result;

            #region ASSERT

            Assert.NotNull(WinkResponse);
            Assert.Equal((int)WinkResponse.generalErrorId, -1);
            Assert.Equal(0, (int)WinkResponse.state);
            Assert.InRange(WinkResponse.msec_elapsed, 1, 300);
            _output.WriteLine("'WINK COMMAND:  STATE: " + WinkResponse.state +
                                             " retrieved RPC in : " + WinkResponse.msec_elapsed + " msec");
            #endregion
        }
    }
}
