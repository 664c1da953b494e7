/*
 * Echo tests send a random payload of 1, 5 or 500 bytes through the RPC test service and require
 * the same bytes back within 200 ms plus one ms per byte. The CAN variant uses the shared RPC
 * fixture, a random 1 to 254 value per request and the three-attempt retry loop. The BLE variant
 * uses its own fixture, passes the fixture's LocalNodeID in that position, makes a single attempt
 * and is tagged Disabled.
 */
using System;
using Xunit;
using DorreviaRpcStack;
using RPCCommunication;
using Xunit.Abstractions;
using System.Threading.Tasks;

namespace TestTool
{
    /// <summary>
    /// Shares the "RPC collection" with the device tests, so these echoes never run at the same
    /// time as them.
    /// </summary>
    [Collection("RPC collection")]
    public class RpcTestEchoService
    {
        private RpcFixture testRun;
        private readonly ITestOutputHelper _output;
        /// <summary>
        /// Next(1, 255) gives request values from 1 to 254.
        /// </summary>
        private Random random = new Random();

        public RpcTestEchoService(RpcFixture fixture, ITestOutputHelper output)
        {
            this.testRun = fixture;
            _output = output;
        }
        
        [Trait("Category", "Enabled")]
        [Theory]
        [InlineData(1)]
        [InlineData(5)]
        [InlineData(500)]
        public void SendReceiveEchoCAN(int EchoLength)
        {
            byte[] MessageToEcho = new byte[EchoLength];
            // Fills the payload with random content, so each case and each run echoes different
            // bytes.
            random.NextBytes(MessageToEcho); ;
            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
            TestServiceResponse TestServiceResponseMethod;

            // Echo the message
            byte retryCounter = 1 ;
            // At most three attempts. An attempt fails when the elapsed time is 0 or reaches 2000
            // ms, and the third failure ends the test.
            do { // Retry until RPC is succesfull or max number of retriy reached
                Task<TestServiceResponse> echoTestResult = testRun.RPCManager.TestServiceEchoAsync(testRun.DeviceID, (byte)random.Next(1, 255),
                                                                                                            testRun.session, MessageToEcho, testRun.cancellationToken);
                Task.WaitAll(echoTestResult);
                TestServiceResponseMethod = echoTestResult.Result;
                // Verify RPC retrival success
                if (TestServiceResponseMethod.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() || TestServiceResponseMethod.msec_elapsed == 0) {
                    // Failed : retry?
                    if (retryCounter < 3) {
                        retryCounter++;
                        _output.WriteLine("Test failed in retrieving RPC: retry #" + retryCounter);
                    }
                    else {
                        _output.WriteLine("Too many retries");
                        Assert.InRange(TestServiceResponseMethod.msec_elapsed, 1, testRun.RPCManager.GetWaitResponseTimeoutMs() - 1);
                    }
                }
            } while ((retryCounter <= 3) && ((TestServiceResponseMethod.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs()) || (TestServiceResponseMethod.msec_elapsed == 0)));

            Assert.NotNull(TestServiceResponseMethod.echoedMessage);
            Assert.Equal(TestServiceResponseMethod.echoedMessage.Length, MessageToEcho.Length);
            // Assert.Equal on byte arrays compares element by element, so order and content must
            // match, not just length.
            Assert.Equal(TestServiceResponseMethod.echoedMessage, MessageToEcho);
            // The time bound grows with the payload. With EchoLength 500, the reply must take 1 to
            // 700 ms.
            Assert.InRange(TestServiceResponseMethod.msec_elapsed, 1, 200 + EchoLength);
            _output.WriteLine("RpcTestEchoService.SendReceiveEchoCAN retrieved RPC in : " + TestServiceResponseMethod.msec_elapsed + " msec");
        }
    }
    
    /// <summary>
    /// Runs in its own BLE collection with a separate fixture, apart from the CAN tests.
    /// </summary>
    [Collection("RPC BLE collection")]
    public class RpcTestEchoServiceBLE
    {
        private RpcBLEFixture testRun;
        private readonly ITestOutputHelper _output;

        public RpcTestEchoServiceBLE(RpcBLEFixture fixture, ITestOutputHelper output)
        {
            this.testRun = fixture;
            _output = output;
        }

        [Trait("Category", "Disabled")]
        [Theory]
        [InlineData(1)]
        [InlineData(5)]
        [InlineData(500)]
        public void SendReceiveEchoBLE(int EchoLength)
        {
            byte[] MessageToEcho = new byte[EchoLength];
            Random random = new Random();
            random.NextBytes(MessageToEcho); ;

            testRun.RPCManager.SetWaitResponseTimeoutMs(2000);

            // Echo the message
            Task<TestServiceResponse> echoTestResult = testRun.RPCManager.TestServiceEchoAsync(testRun.DeviceID, testRun.LocalNodeID, testRun.session,
                                                                                                    MessageToEcho, testRun.cancellationToken);
            // A single attempt with no retry loop. The fixture's LocalNodeID goes in the slot
            // where the CAN test passes a random byte.
            Task.WaitAll(echoTestResult);
            TestServiceResponse TestServiceResponseMethod = echoTestResult.Result;


            Assert.NotNull(TestServiceResponseMethod.echoedMessage);
            Assert.Equal(TestServiceResponseMethod.echoedMessage.Length, MessageToEcho.Length);
            Assert.Equal(TestServiceResponseMethod.echoedMessage, MessageToEcho);
            Assert.InRange(TestServiceResponseMethod.msec_elapsed, 1, 200 + EchoLength);
            _output.WriteLine("RpcTestEchoService.SendReceiveEchoCAN retrieved RPC in : " + TestServiceResponseMethod.msec_elapsed + " msec");
        }
    }
}
