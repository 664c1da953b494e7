/*
 * Defines a log item type that compares by value, and a test that lists the device's log
 * configuration. TestToolLogConfig builds a ReadLogItemsResponsePoint from four fields and treats
 * any such point as equal when logId, parameterId, rate and type all match. ReadLogConfig calls
 * ReadLogItemsAsync with a record limit, retrying while the list is empty. It then checks each
 * returned item's id, rate and reply time.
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
    public class TestToolLogConfig : ReadLogItemsResponsePoint
    {
        public TestToolLogConfig(uint argLogId, uint argParameterId, byte argType, uint argRate)
        {
            this.logId = argLogId;
            this.parameterId = argParameterId;
            this.type = argType;
            this.rate = argRate;
        }
        public override bool Equals(object obj)
        {
            //Check for null and compatible types.
            if ((obj == null) || (!(obj is ReadLogItemsResponsePoint) && !(obj is TestToolLogConfig)))
            {
                return false;
            }
            else
            {
                ReadLogItemsResponsePoint p = (ReadLogItemsResponsePoint)obj;
                // msec_elapsed is not compared, so two points with the same four fields but
                // different reply times are equal.
                if(this.logId== p.logId && this.parameterId == p.parameterId && this.rate == p.rate&& this.type == p.type)
                {
                    return true;
                }
                return false;
                
            }
        }
        public override int GetHashCode()
        {
            // Hashes the same four fields that Equals compares, so equal points share a hash code.
            return logId.GetHashCode() ^ parameterId.GetHashCode() ^ rate.GetHashCode() ^ type.GetHashCode();
        }

    }

    [Collection("RPC collection")]
    public class RpcTestReadLogConfig
    {
        private RpcFixture testRun;
        private readonly ITestOutputHelper _output;
        private Random random = new Random();
        public RpcTestReadLogConfig(RpcFixture fixture, ITestOutputHelper output)
        {
            testRun = fixture;
            _output = output;
            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
        }

        [Trait("Category", "Enabled")]
        [Theory]
        [InlineData(1)]
        [InlineData(10)]
        [InlineData(20)]
        public void ReadLogConfig(byte maxRecords)
        {
            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
            List<ReadLogItemsResponsePoint> log_res = new List<ReadLogItemsResponsePoint>();
            int counter = 1;
            // Up to three calls are made, and the third empty reply fails Assert.NotEmpty inside
            // the loop.
            do
            {
                var task = testRun.RPCManager.ReadLogItemsAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, maxRecords, testRun.cancellationToken);
                Task.WaitAll(task);
                log_res = task.Result;
                if (log_res.Count == 0)
                {
                    if (counter < 3)
                    {
                        counter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + counter);
                    }
                    else
                    {
                        _output.WriteLine("Too many retries");
                        Assert.NotEmpty(log_res);
                    }
                }
            } while (counter <= 3 && log_res.Count <= 0);
            Assert.NotEmpty(log_res);
            // The device may return fewer items than requested, but never more than maxRecords.
            Assert.InRange(log_res.Count, 0, maxRecords);
            for (int x = 0; x < log_res.Count; x++)
            {
                ReadLogItemsResponsePoint logPoint = log_res[x];
                _output.WriteLine("ID: " + logPoint.logId + " PARAMETERID: " + logPoint.parameterId + " RATE: " + logPoint.rate + " TYPE: " + logPoint.type +
                    " retrieved RPC in : " + logPoint.msec_elapsed + " msec");

                Assert.True(logPoint.logId >= 0);
                // Each log id must be between 0 and 9 inclusive.
                Assert.True(logPoint.logId <= 9);
                Assert.InRange(logPoint.rate, 1u, 100000u);
                // Each item's reply must take between 1 and 500 ms, and the rate checked above
                // must be between 1 and 100000.
                Assert.InRange(logPoint.msec_elapsed, 1, 500);
            }
        }

    }
}
