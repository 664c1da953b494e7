using System;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using RPC;
using RPCCommunication;

namespace TestTool
{
	/// <summary>
	/// Every class in the "RPC collection" shares one RpcFixture, so the device, session and
	/// response timeout set here persist into the other test classes.
	/// </summary>
	[Xunit.Collection("RPC collection")]
	public class RpcTestError
	{
		RpcFixture testRun;
		private readonly ITestOutputHelper _output;
		//private creator of a random generator
		private Random random = new Random();


		/// <summary>
		/// xUnit injects the shared fixture and a per-test output helper; the fixture is not owned
		/// or disposed by this class.
		/// </summary>
		public RpcTestError(RpcFixture fixture, ITestOutputHelper output)
		{
			//Initializes the test run
			testRun = fixture;
			_output = output;
		}

		[Xunit.Trait("Category", "Disabled")]
		[Retry(3)]
		public void SendWrongSession()
		{
			// A one-byte payload is enough, since only the error code of the reply is checked.
			byte[] data = new byte[1];
			Task<TestServiceResponse> readTask;
			TestServiceResponse readResponse;


			// Set receive timeout to a small value to get faster errors
			testRun.RPCManager.SetWaitResponseTimeoutMs(2000);

			// populate random data array
			random.NextBytes(data);

			// request "demo" test service
			// - Set session Id beyond normal range
			readTask = testRun.RPCManager.TestServiceEchoAsync(testRun.DeviceID, (byte)random.Next(1, 255), (UInt16)0, data, testRun.cancellationToken);

			// Wait for response and return
			Task.WaitAll(readTask);
			// Result is read only after WaitAll, so a faulted task surfaces as an
			// AggregateException here rather than as a failed assertion.
			readResponse = readTask.Result;


			// Check result
			Xunit.Assert.NotNull(readResponse);
			// With a session of zero the test expects generalErrorId to stay at -1, the value the
			// other tests treat as no general error.
			Xunit.Assert.Equal(readResponse.generalErrorId,(SByte)(-1));
		}

		/// Verifies that the device correctly responds with 'Service type not supported' error
		[Xunit.Trait("Category", "Enabled")]
		[Retry(3)]
		public void SendWrongServiceType()
		{
			// Service types from 8 to 254 are used as unknown types; Next's upper bound is
			// exclusive, so 255 is never sent.
			Random randomType = new Random();

			//Generate a service type never used in the RPC protocol
			byte wrongServiceType = (byte)randomType.Next(8, 255);

			byte[] data = new byte[1];
			Task<TestServiceResponse> readTask;
			TestServiceResponse readResponse;

			// Set receive timeout to a small value to get faster errors
			testRun.RPCManager.SetWaitResponseTimeoutMs(2000);

			// populate random data array
			random.NextBytes(data);

			// request "demo" test service
			// - Set wrong service type 
			readTask = testRun.RPCManager.TestErrorAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, wrongServiceType, 0, data, testRun.cancellationToken);

			// Wait for response and return
			Task.WaitAll(readTask);
			readResponse = readTask.Result;

			// Check result
			Xunit.Assert.NotNull(readResponse);
			// The -1 check fails first if the device answered with no general error at all, before
			// the specific code is compared.
			Xunit.Assert.NotEqual((SByte)(-1), readResponse.generalErrorId);
			// The device is expected to answer an unknown service type with general error 5.
			Xunit.Assert.Equal((SByte)(5), readResponse.generalErrorId);

		}

		/// Verifies that the device correctly responds with an error to an unsupported service request
		[Xunit.Trait("Category", "Enabled")]
		[Retry(3)]
		public void SendWrongServiceRequest()
		{
			// Valid types are drawn from 1 to 6 and the unknown request from 8 to 254, since Next
			// excludes its upper bound.
			Random randomService = new Random();

			//Generate a valid service type 
			byte validServiceType = (byte)randomService.Next(1,7);
			byte wrongServiceRequest = (byte)randomService.Next(8, 255);

			byte[] data = new byte[1];
			Task<TestServiceResponse> readTask;
			TestServiceResponse readResponse;

			// Set receive timeout to a small value to get faster errors
			testRun.RPCManager.SetWaitResponseTimeoutMs(2000);

			// populate random data array
			random.NextBytes(data);

			// request "demo" test service
			// - Set wrong service request 
			readTask = testRun.RPCManager.TestErrorAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, validServiceType, wrongServiceRequest, data, testRun.cancellationToken);

			// Wait for response and return
			Task.WaitAll(readTask);
			readResponse = readTask.Result;

			// Check result
			Xunit.Assert.NotNull(readResponse);
			Xunit.Assert.NotEqual((SByte)(-1), readResponse.generalErrorId);
			// A known type with an unknown request must give general error 6, distinct from the 5
			// for an unknown type.
			Xunit.Assert.Equal((SByte)(6), readResponse.generalErrorId);
		}

	}
}
