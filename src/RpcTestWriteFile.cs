/*
 * Uploads a local test file to the device through WriteFileAsync and checks the reply. WriteFile
 * gathers the file's checksum from the fixture, its creation time as a string, its length and its
 * full contents, then sends them. It retries while the reply carries a nonzero error code. After
 * at most three calls the error code must be zero, and the elapsed time and throughput are bounded
 * by the file size before the results are logged.
 */
using System;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using Xunit.Extensions;
using RPCCommunication;
using System.IO;

namespace TestTool
{
    [Collection("RPC collection")]
    public class RpcTestWriteFile : IDisposable
    {
        private RpcFixture testRun;
        private readonly ITestOutputHelper _output;
        private Random random = new Random();
        public RpcTestWriteFile(RpcFixture fixture, ITestOutputHelper output)
        {
            testRun = fixture;
            _output = output;
            // Replies are awaited for up to 2000 ms here, shorter than in the read tests.
            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
        }

        [Fact]
        public void Dispose()
        {
            System.Threading.Thread.Sleep(500);
        }

        [Theory]
        [Trait("Category", "Enabled")]
        [InlineData("TESTFILE.BIN")]
        public void WriteFile(string filePath)
        {
            var progress = new Progress<double>();
            double write_speed_kbs = 0;
            // Calculates file checksum and file timestamp value:
            FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            byte[] checksumArray = testRun.GetChecksumArrayBuffered(fs);
            // DateTime.ToString with no arguments formats the creation time in the current
            // culture's default pattern.
            string timestamp = File.GetCreationTime(filePath).ToString();

            var info = new FileInfo(filePath);
            // The length is cast to uint, the type passed as the size argument.
            UInt32 file_size = (uint)info.Length;

            WriteFileResponse write_file_res = new WriteFileResponse();
            byte[] data = File.ReadAllBytes(filePath);
            string name = Path.GetFileName(filePath);
            int counter = 1;
            // Each nonzero errorCode raises counter, and the third failure reaches Assert.Equal
            // and ends the test.
            do
            {
                var task_wfr = testRun.RPCManager.WriteFileAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                    testRun.session, name, file_size, checksumArray,
                    timestamp, data, progress,
                    testRun.cancellationToken);
                Task.WaitAll(task_wfr);
                write_file_res = task_wfr.Result;
                if(write_file_res.errorCode != 0)
                {
                    if (counter < 3)
                    {
                        counter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + counter);
                    }
                    else
                    {
                        _output.WriteLine("Too many retries");
                        Assert.Equal((uint)0, write_file_res.errorCode);
                    }
                }
            } while (counter <= 3 && write_file_res.errorCode != 0);
            if(write_file_res.errorCode > 0)
            {
                _output.WriteLine(write_file_res.errorMsg);
            }
            Assert.Equal((uint)0, write_file_res.errorCode);
            // Allows 200 ms plus 2 ms per byte, so a 1000-byte file may take up to 2200 ms.
            Assert.InRange((long)write_file_res.msec_elapsed, 0, 200 + 2 * file_size);
            if (write_file_res.msec_elapsed > 0 && file_size > 0)
            {
                write_speed_kbs = ((double)file_size) / ((double)write_file_res.msec_elapsed);
                // Bytes per millisecond equals kilobytes per second, and uploads may reach 6,
                // above the read test's limit of 4.
                Assert.InRange(write_speed_kbs, 0.2, 6);
            }
            _output.WriteLine(filePath + " write in " + (((double)write_file_res.msec_elapsed) / 1000.0).ToString("0.##") + " sec at " + write_speed_kbs.ToString("0.##") + " kbyte/sec"
                + Environment.NewLine + " Hash value: " + BitConverter.ToString(checksumArray).Replace("-", string.Empty) + Environment.NewLine + "File size: " + file_size
                + Environment.NewLine + "Creation date: " + timestamp);
        }

    }
}
