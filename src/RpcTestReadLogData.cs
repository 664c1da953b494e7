/*
 * Fetches log items from the device, then reads each item's history over a recent time window and
 * checks every returned point. ReadLogData first calls ReadLogItemsAsync, retrying while the list
 * is empty. For each item it then calls ReadLogDataAsync with a window that ends now and spans
 * seconds_to_read seconds, retrying while the elapsed time is zero or reaches the manager's
 * timeout. Both retry loops allow three calls before an assertion fails. Each point's timestamp
 * must fall inside the window, shifted by an hour during daylight saving time.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Extensions;


using RPCCommunication;
using System.Collections.Generic;
using RPC;

namespace TestTool
{
    [Collection("RPC collection")]
    public class RpcTestReadLogData : IDisposable
    {
        private RpcFixture testRun;
        private readonly ITestOutputHelper _output;
        private Random random = new Random();
        public RpcTestReadLogData(RpcFixture fixture, ITestOutputHelper output)
        {
            testRun = fixture;
            _output = output;
            // Later retry checks read this value back through GetWaitResponseTimeoutMs, so a reply
            // taking 5000 ms or more counts as a failed attempt.
            testRun.RPCManager.SetWaitResponseTimeoutMs(5000);
        }
        [Fact]
        public void Dispose()
        {
            System.Threading.Thread.Sleep(500);
        }
        [Trait("Category", "Enabled")]
        [Theory]
        [InlineData(1, 120)]
        [InlineData(10, 120)]
        [InlineData(20, 120)]
        [InlineData(1, 600)]
        [InlineData(10, 600)]
        [InlineData(20, 600)]
        [InlineData(1, 60 * 60)]
        [InlineData(10, 60 * 60)]
        [InlineData(20, 60 * 60)]
        public void ReadLogData(byte maxRecords, uint seconds_to_read)
        {
            DateTime jan1st1970 = new DateTime
                (1970, 1, 1, 0, 0, 0, System.DateTimeKind.Utc);
            // Seconds since the Unix epoch for the current local clock time; during daylight
            // saving time one hour is taken off on the next lines.
            uint dateMax = (uint)(System.DateTime.Now.Subtract(jan1st1970)).TotalSeconds;
            uint dt = System.DateTime.Now.IsDaylightSavingTime() ? (uint)(1 * 60 * 60) : 0;
            dateMax -= dt;
            // The window covers the last seconds_to_read seconds: with 600, the range runs from
            // dateMax minus 600 up to dateMax.
            uint dateMin = dateMax - seconds_to_read;
            uint start_offset_seconds = 0;

            List<ReadLogItemsResponsePoint> log_res = new List<ReadLogItemsResponsePoint>();
            int counter = 1;
            // counter starts at 1 and rises on each empty reply. After the third empty reply
            // counter<3 is false, so Assert.NotEmpty fails the test instead of making another
            // call.
            do
            {
                var taskLog = testRun.RPCManager.ReadLogItemsAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, maxRecords, testRun.cancellationToken);
                Task.WaitAll(taskLog);
                log_res = taskLog.Result;
                if (log_res.Count == 0)
                {
                    if(counter < 3)
                    {
                        counter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #"+counter);
                    }
                    else
                    {
                        _output.WriteLine("Too many retries");
                        Assert.NotEmpty(log_res);
                    }
                }
            } while (counter <= 3 && log_res.Count <= 0);
            for (int x = 0; x < log_res.Count; x++)
            {
                ReadLogItemsResponsePoint logPoint = log_res[x];
                ReadLogDataResponse log_data_res = new ReadLogDataResponse();
                // The counter is reset so each log item gets its own three attempts.
                counter = 1;
                do
                {
                    var taskLogData = testRun.RPCManager.ReadLogDataAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                        testRun.session, (ushort)logPoint.logId, logPoint.parameterId, dateMin, dateMax,
                        start_offset_seconds,
                        testRun.cancellationToken);
                    Task.WaitAll(taskLogData);
                    log_data_res = taskLogData.Result;
                    // An elapsed time of zero, or one at or above the timeout, is treated as a
                    // failed call and retried, up to three calls in all.
                    if(log_data_res.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() || log_data_res.msec_elapsed == 0)
                    {
                        if (counter < 3)
                        {
                            counter++;
                            _output.WriteLine("Test failed in retrieving RPC: retry #" + counter);
                        }
                        else
                        {
                            _output.WriteLine("Too many retries");
                            Assert.InRange(log_data_res.msec_elapsed, 1, testRun.RPCManager.GetWaitResponseTimeoutMs() - 1);
                        }
                    }
                } while (counter <= 3 && (log_data_res.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() || log_data_res.msec_elapsed == 0));
                if(log_data_res.errorNumber != 0)
                {
                    _output.WriteLine("ERROR: errorNumber = " + log_data_res.errorNumber);
                }
                Assert.Equal(0, log_data_res.errorNumber);
                Assert.NotEqual(0, log_data_res.dataType);
                // Allows 300 ms plus 10 ms per point, so 20 points give an upper bound of 500 ms.
                Assert.InRange(log_data_res.msec_elapsed, 1, 300 + 10 * log_data_res.points.Count);
                string dataTypeName = RPCDataTypeFactory.GetDataTypeNameById(log_data_res.dataType);
                // The numeric data type id must map to a non-empty name in RPCDataTypeFactory.
                Assert.True(!dataTypeName.Equals(""));
                _output.WriteLine("");
                _output.WriteLine("'LOG DATA - ID: " + logPoint.logId + " PARAMETERID: " + logPoint.parameterId+ "DT: "+ dataTypeName
                    + " POINTS: " + log_data_res.points.Count + " retrieved RPC in : " + log_data_res.msec_elapsed + " msec");
                
                DateTime dateTime = new System.DateTime(1970, 01, 01, 0, 0, 0).AddSeconds(dateMin);
                _output.WriteLine("'LOG DATA - RANGE START: " + dateMin.ToString() + " (" + dateTime.ToString() + ")");
                dateTime = new System.DateTime(1970, 01, 01, 0, 0, 0).AddSeconds(dateMax);
                _output.WriteLine("'LOG DATA - RANGE END  : " + dateMax.ToString() + " (" + dateTime.ToString() + ")");
                for (int y = 0; y < log_data_res.points.Count; y++)
                {
                    ReadLogDataResponse.HistoryPoint point = log_data_res.points[y];
                    Assert.NotNull(point.time);
                    // Times must use the exact ISO form with milliseconds and a trailing Z; any
                    // other format throws and fails the test.
                    DateTime dateTimeDate = DateTime.ParseExact(point.time, "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal);
                    uint dateTimeHour = System.DateTime.Now.IsDaylightSavingTime() ? (uint)(1 * 60 * 60) : 0;
                    uint dateTimeSeconds = (uint)(dateTimeDate.Subtract(jan1st1970)).TotalSeconds;
                    // Both bounds add one hour during daylight saving time, matching the hour
                    // removed from dateMax earlier.
                    Assert.InRange(dateTimeSeconds, dateMin + dateTimeHour, dateMax + dateTimeHour);
                    Assert.NotNull(point.value);
                    _output.WriteLine("     POINT " + y + " - TIME: " + dateTimeSeconds + " (" + point.time + ") VALUE: " + point.value);
                }
            }
        }

    }
}
