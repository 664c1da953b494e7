/*
 * Reads named files from a device through the BLE fixture's RPC manager, then checks the reply and
 * saves it locally. ReadFile waits on ReadFileAsync and bounds the elapsed time and throughput by
 * the reported size. It then writes the returned bytes to a local file of the same name and
 * compares the device's hash with a checksum the fixture computes from that file.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Extensions;

using RPCCommunication;
using System.IO;
using System.Linq.Expressions;

namespace TestTool
{
    [Collection("RPC BLE collection")]
    public class RpcTestReadFileBLE : IDisposable
    {
        private RpcBLEFixture testRun;
        private readonly ITestOutputHelper _output;
        private Random random = new Random();
        public RpcTestReadFileBLE(RpcBLEFixture fixture, ITestOutputHelper output)
        {
            testRun = fixture;
            _output = output;
            // Every reply wait on the fixture's RPC manager is capped at 5000 ms before the test
            // body runs.
            testRun.RPCManager.SetWaitResponseTimeoutMs(5000);
        }

        [Fact]
        public void Dispose()
        {
            System.Threading.Thread.Sleep(1000);
        }

        [Theory]
        [Trait("Category", "Disabled")]
        [InlineData("DEVICE.CDF")]
        [InlineData("APP.PK")]
        public void ReadFile(string fileName)
        {
            var progress = new Progress<double>();
            double read_speed_kbs = 0;
            // The second argument is a random value from 1 to 254, because Random.Next excludes
            // its upper bound.
            var task = testRun.RPCManager.ReadFileAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                testRun.session, fileName, progress, testRun.cancellationToken);
            Task.WaitAll(task);
            ReadFileResponse res = task.Result;

            Assert.NotNull(res.data);
            Assert.Equal((uint)res.errorCode, (uint)0);
            // Allows 200 ms plus 2 ms per byte, so a 10000-byte file may take up to 20200 ms.
            Assert.InRange((long)res.msec_elapsed, 0, 200 + 2 * res.fileSize);
            if (res.msec_elapsed > 0 && res.fileSize > 0)
            {
                // Bytes per millisecond equals kilobytes per second: 10000 bytes in 5000 ms gives
                // 2.0, inside the accepted 0.2 to 4.
                read_speed_kbs = ((double)res.fileSize) / ((double)res.msec_elapsed);
                Assert.InRange(read_speed_kbs, 0.2, 4);
            }
            File.WriteAllBytes(fileName, res.data);
            FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            long fileLength = fs.Length;
            byte[] checksumArray = testRun.GetChecksumArrayBuffered(fs);
            byte[] hashTest = new byte[32];
            Array.Clear(hashTest, 0, hashTest.Length);
            // A reply hash of 32 zero bytes skips the comparison with the local checksum, and any
            // other hash must match it exactly.
            if (!res.hashValue.SequenceEqual<byte>(hashTest))
            {
                Assert.True(res.hashValue.SequenceEqual<byte>(checksumArray));
            }
            else
            {
                Assert.True(res.hashValue.SequenceEqual<byte>(hashTest));
            }
            Assert.Equal((uint)res.data.Length, res.fileSize);
            // The saved file's length must equal the reported size, so data and file agree.
            Assert.Equal((uint)fileLength, res.fileSize);


            _output.WriteLine(fileName + " read in " + (((double)res.msec_elapsed) / 1000.0).ToString("0.##") + " sec at " + read_speed_kbs.ToString("0.##") + " kbyte/sec"
                + Environment.NewLine + " Hash value: " + BitConverter.ToString(res.hashValue).Replace("-", string.Empty) + Environment.NewLine + "File size: " + res.fileSize);

        }

    }
}
