using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using Xunit;
using Xunit.Abstractions;
using RPC;
using RPCCommunication;

namespace TestTool
{
	/// <summary>
	/// Shares the fixture with the other RPC tests, so the writes done here stay on the device for
	/// later tests.
	/// </summary>
	[Xunit.CollectionAttribute("RPC collection")]
	public class RpcTestParamRW
	{
		RpcFixture testRun;
		private readonly ITestOutputHelper _output;
		//private creator of a random generator
		private Random random = new Random();

		public RpcTestParamRW(RpcFixture fixture, ITestOutputHelper output)
		{
			//Initializes the test run
			testRun = fixture;
			_output = output;
		}

		/// <summary>
		/// Tests that a read parameter value response contains the expected data
		/// </summary>
		/// <param name="paramId">Parameter ID</param>
		/// <param name="minValue">Min possible value of the parameter</param>
		/// <param name="maxValue">Max possible value of the parameter</param>
		/// <param name="noReads">Length of the list of simultaneous reads</param>
		[Xunit.Trait("Category", "Enabled")]
		[Theory]
		// Mainswitch
		[InlineData(1048586, -1, 1, 1)]
		[InlineData(1048586, -1, 1, 15)]
		[InlineData(1048586, -1, 1, 30)]
		// Mainswitch?
		[InlineData(1054421, 0, 1, 1)]
		[InlineData(1054421, 0, 1, 15)]
		[InlineData(1054421, 0, 1, 30)]
		[InlineData(1048610, 0, 42, 1)]
		[InlineData(1048610, 0, 42, 30)]
		// Rolling year or month counter
		[InlineData(1048578, 0, 0, 1)]
		// Current Room Temperature value
		[InlineData(1053472, -2500, 2500, 1)]
		[InlineData(1053472, -2500, 2500, 50)]
		// Radiator forward Temperature value   
		[InlineData(1048672, -2500, 2500, 1)]
		// NXA Forward Temperature
		[InlineData(1056073, -2500, 2500, 1)]
		// NXA Reference output
		[InlineData(1056772, -2500, 2500, 1)]
		// Device Reference key
		[InlineData(1054224, -2500, 2500, 1)]
		// NXAB Min differential
		[InlineData(1054315, -2500, 2500, 1)]
		// NXAC Min differential
		[InlineData(1053475, -2500, 2500, 1)]
		// CloseComp Min differential
		[InlineData(1053476, -2500, 2500, 1)]
		// AI Input 01
		[InlineData(1055706, -2500, 2500, 1)]
		// Device IP address
		[InlineData(1048631, 0, 2000000000, 1)]
		// AI Input 03
		[InlineData(1056774, -2500, 2500, 1)]
		// [SH_Temp_SetpointMin]
		[InlineData(1048577, -2500, 2500, 1)]
		// [SH_Temp_SetpointMax] //1600, 2200
		[InlineData(1048578, -2500, 2500, 1)]
		// [TR_OPERATING_MODE]
		[InlineData(1048581, -2500, 2500, 1)]
		// [SW_MAIN] (unsigned 8bit)
		[InlineData(1048586, -2500, 2500, 1)]
		// [NU_MIS_KEY] (unsigned 32bit) 00 - FF
		[InlineData(1054361, -2500, 2500, 1)]
		// [TMP_Limit_FH_Max]
		[InlineData(1053499, -2500, 2500, 1)]
		// [MotorClass] (unsigned, 4bit) 0 or 1
		[InlineData(1054860, -2500, 2500, 1)]
		// [NXA_Type] (unsigned, 4bit) 0 or 1
		[InlineData(1054926, -2500, 2500, 1)]
		// [TempDiffSHMax]
		[InlineData(1053672, -2500, 2500, 1)]
		// [TempDiffDHWMin]
		[InlineData(1054844, -2500, 2500, 1)]
		// [AI Input 02]
		[InlineData(1056767, -2500, 2500, 1)]
		// [NXA Forward Temperature]
		[InlineData(1056771, -2500, 2500, 1)] 
		public void ReadParam(UInt32 paramId, int minValue, int maxValue, int noReads)
		{
			// One request object is added noReads times, so every entry in the list asks for the
			// same id.
			ReadParameterValueRequestItem data = new ReadParameterValueRequestItem();
			ReadParameterValuesResponseItem dataResponse;

			List<ReadParameterValueRequestItem> reqList = new List<ReadParameterValueRequestItem>();
			List<ReadParameterValuesResponseItem> respList = new List<ReadParameterValuesResponseItem>();

			data.id = paramId;

			//Initialise the list of requests
			for (int i = 0; i < noReads; i++)
			{
				reqList.Add(data);
			}

			// Set receive timeout to a small value to get faster errors
			testRun.RPCManager.SetWaitResponseTimeoutMs(2000);

			//Retry for a maximum amount of times is some error occurs, e.g. device not being able to answer within the maximum delay for receiving
			byte noRetry = 1;
			// Up to three attempts are made in all; only an empty reply list counts as a failed
			// attempt, and an error status does not.
			do
			{
				// read parameter
				var readValuesTask = testRun.RPCManager.ReadParameterValuesAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, reqList, testRun.cancellationToken);

				// Wait for response and return
				Task.WaitAll(readValuesTask);
				respList = readValuesTask.Result;

				if (respList.Count == 0)
				{
					// On the third empty reply NotEmpty fails the test; the loop condition alone
					// would otherwise leave the empty list to the count assertion.
					if (noRetry < 3)
					{
						noRetry++;
						_output.WriteLine("Test failed in retrieving RPC: retry #" + noRetry);
						continue;
					}
					else
					{
						//If the retries have ended
						_output.WriteLine("Too many retries");
						Xunit.Assert.NotEmpty(respList);
					}
				}
			} while ( (noRetry <= 3) && (respList.Count <= 0) );

			// Check result
			Xunit.Assert.Equal(respList.Count, noReads);
			for (int i = 0; i < noReads; i++)
			{
				
				dataResponse = respList[i];

				Xunit.Assert.Equal(dataResponse.id, data.id);
				// Status 0 marks a successful read; ReadParamErrors expects 32 for an unknown id.
				Xunit.Assert.Equal(0, (int)dataResponse.status);
				Xunit.Assert.Equal(-1, (int)dataResponse.generalErrorId);

				// An empty type name means the type id is unknown to RPCDataTypeFactory and fails
				// the test.
				string dataType = RPCDataTypeFactory.GetDataTypeNameById(dataResponse.dataType);
				Xunit.Assert.True(!dataType.Equals(""));
				if (dataType != "")
				{
					_output.WriteLine("PARAMETER ID " + dataResponse.id + " (DATATYPE " + dataType + "). VALUE = " + dataResponse.value);

				}
				double result;
				// Non-numeric values skip the range check; a numeric one, such as 12.5, is checked
				// as parsed.
				bool success = Double.TryParse(dataResponse.value, out result);
				if (success)
				{
					Xunit.Assert.InRange(result, minValue, maxValue);
				}
			}
			// The time allowed grows with the batch size, for example 500 + 10 * 30 = 800 ms for
			// 30 reads, and only the first item's time is checked.
			Xunit.Assert.InRange(respList[0].msec_elapsed, 1, 500 + 10 * noReads);
			_output.WriteLine("RpcTestParam485.ReadParam retrieved RPC in : " + respList[0].msec_elapsed + " msec");
		}

		/// <summary>
		/// Tests that a read parameter value response generates the expected errors
		/// </summary>
		/// <param name="paramId">Parameter ID</param>
		/// <param name="minValue">Min possible value of the parameter</param>
		/// <param name="maxValue">Max possible value of the parameter</param>
		/// <param name="noReads">Length of the list of simultaneous reads</param>
		[Xunit.Trait("Category", "Enabled")]
		[Theory]
		// Added Inputs
		[InlineData(1234567, -2500, 2500, 1)]
		public void ReadParamErrors(UInt32 paramId, int minValue, int maxValue, int noReads)
		{

			// Uses the same request and retry flow as ReadParam, but the inline id is expected to
			// be rejected by the device.
			ReadParameterValueRequestItem data = new ReadParameterValueRequestItem();

			ReadParameterValuesResponseItem dataResponse;

			List<ReadParameterValueRequestItem> reqList = new List<ReadParameterValueRequestItem>();
			List<ReadParameterValuesResponseItem> respList = new List<ReadParameterValuesResponseItem>();

			data.id = paramId;

			//Initialise the list of requests
			for (int i = 0; i < noReads; i++)
			{
				reqList.Add(data);
			}

			// Set receive timeout to a small value to get faster errors
			testRun.RPCManager.SetWaitResponseTimeoutMs(2000);

			//Retry for a maximum amount of times is some error occurs, e.g. device not being able to answer within the maximum delay for receiving
			byte noRetry = 1;
			do
			{
				// read parameter
				var readValuesTask = testRun.RPCManager.ReadParameterValuesAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, reqList, testRun.cancellationToken);

				// Wait for response and return
				Task.WaitAll(readValuesTask);
				respList = readValuesTask.Result;

				if (respList.Count == 0)
				{
					if (noRetry < 3)
					{
						noRetry++;
						_output.WriteLine("Test failed in retrieving RPC: retry #" + noRetry);
						continue;
					}
					else
					{
						//If the retries have ended
						_output.WriteLine("Too many retries");
						Xunit.Assert.NotEmpty(respList);
					}
				}
			} while ((noRetry <= 3) && (respList.Count <= 0));


			// Check result
			Xunit.Assert.Equal(respList.Count, noReads);
			for (int i = 0; i < noReads; i++)
			{
				dataResponse = respList[i];

				Xunit.Assert.Equal(dataResponse.id, data.id);
				// Status 32 is the per-item error expected for an id the device does not know; the
				// general error stays at -1.
				Xunit.Assert.Equal(32, (int)dataResponse.status);
				Xunit.Assert.Equal(-1, (int)dataResponse.generalErrorId);

				string dataType = RPCDataTypeFactory.GetDataTypeNameById(dataResponse.dataType);
				Xunit.Assert.True(!dataType.Equals(""));
				if (dataType != "")
				{
					_output.WriteLine("PARAMETER ID " + dataResponse.id + " (DATATYPE " + dataType + "). VALUE = " + dataResponse.value);

				}
				double result;
				bool success = Double.TryParse(dataResponse.value, out result);
				if (success)
				{
					Xunit.Assert.InRange(result, minValue, maxValue);
				}
			}
			// Unlike ReadParam, the limit here is a flat 500 ms regardless of noReads.
			Xunit.Assert.InRange(respList[0].msec_elapsed, 1, 500);
			_output.WriteLine("RpcTestParam485.ReadParam retrieved RPC in : " + respList[0].msec_elapsed + " msec");
		}


		/// <summary>
		/// Tests that a write parameter value response contains the expected data and verifies the actual write operation
		/// Reads the modified parameter afterwards to verify that the value has been written
		/// </summary>
		/// <param name="paramId">Parameter ID</param>
		/// <param name="minValue">Min possible value of the parameter</param>
		/// <param name="maxValue">Max possible value of the parameter</param>
		/// <param name="DataType">Name of the data type of the parameter</param>
		/// <param name="noWrites">Length of the list of simultaneous writes</param>
		[Xunit.Trait("Category", "Enabled")]
		[Theory]
		// Mainswitch
		[InlineData(1048586, -1, 1, "Mainswitch",1)]
		// Percentage (50% = 300)
		[InlineData(1054180, 0, 49, "Percentage",3)]
		// Percentage (75%=450)
		[InlineData(1054181, 50, 100, "Percentage",3)]
		// Temperature (50C= 5000)
		[InlineData(1053671, 0, 50, "Temperature", 3)]
		// Temperature (-10C= 5000)
		[InlineData(1053554, -10, 10, "Tempdiff", 3)]
		[InlineData(1048586, -1, 1, "Mainswitch",10)]
		public void WriteParam(UInt32 paramId, int minValue, int maxValue,String DataType,int noWrites)
		{
			// create parameter list
			WriteParameterValueRequestItem data = new WriteParameterValueRequestItem();
			WriteParameterValuesResponseItem dataResponse;

			List<WriteParameterValueRequestItem> reqList = new List<WriteParameterValueRequestItem>();
			List<WriteParameterValuesResponseItem> respList = new List<WriteParameterValuesResponseItem>();

			//Define random values for writing
			Random randomValue = new Random();
			
			//Initialise the Write list for the first test pass
			data.id = paramId;
			// The data type is looked up by name, so DataType must be a name known to
			// RPCDataTypeFactory.
			data.dataType = RPCDataTypeFactory.GetIdByDataTypeName(DataType);
			for (int i = 0; i < noWrites; i++)
			{
				// Next excludes maxValue, so values run from minValue to maxValue - 1; when both
				// are equal, minValue is always used.
				data.value = (randomValue.Next(minValue, maxValue)).ToString();
				// Each pass reassigns the value of the same object, so every list entry carries
				// the last value drawn.
				reqList.Add(data);
			}
			// Set receive timeout to a small value to get faster errors
			testRun.RPCManager.SetWaitResponseTimeoutMs(2000);

			//Retry for a maximum amount of times is some error occurs, e.g. device not being able to answer within the maximum delay for receiving
			byte noRetry = 1;
			do
			{
				// write parameter
				var writeValuesTask = testRun.RPCManager.WriteParameterValuesAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, reqList, testRun.cancellationToken);

				// Wait for response and return
				Task.WaitAll(writeValuesTask);
				respList = writeValuesTask.Result;

				if (respList.Count == 0)
				{
					if (noRetry < 3)
					{
						noRetry++;
						_output.WriteLine("Test failed in retrieving RPC: retry #" + noRetry);
						continue;
					}
					else
					{
						//If the retries have ended
						_output.WriteLine("Too many retries");
						Xunit.Assert.NotEmpty(respList);
					}
				}
			} while ((noRetry <= 3) && (respList.Count <= 0));

			// Check result
			Xunit.Assert.Equal(noWrites, respList.Count);

			for (int i = 0; i < noWrites; i++)
			{
				dataResponse = respList[i];

				// Every reply must carry the written id with status 0, each within 1 to 500 ms.
				Xunit.Assert.Equal(data.id, dataResponse.id);
				Xunit.Assert.Equal(0, (int)dataResponse.status);
				Xunit.Assert.InRange(dataResponse.msec_elapsed, 1, 500);
			}
			_output.WriteLine("RpcTestParamRW.WriteParam retrieved RPC in : " + respList[0].msec_elapsed + " msec");

			//Move to the next test to verify whether the value has been written
			ReadParameterValueRequestItem verifyRead = new ReadParameterValueRequestItem();
			// The value is read back to confirm the write took effect, not just that it was
			// acknowledged.
			List<ReadParameterValueRequestItem> verifyReadList = new List<ReadParameterValueRequestItem>();
			verifyRead.id = paramId;
			verifyReadList.Add(verifyRead);

			// read parameter
			var verifyReadValuesTask = testRun.RPCManager.ReadParameterValuesAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, verifyReadList, testRun.cancellationToken);

			// Wait for response and return
			Task.WaitAll(verifyReadValuesTask);
			var respListVerifyRead = verifyReadValuesTask.Result;
			// This read is made without retries, so a single timeout fails the test.
			Assert.Single(respListVerifyRead);
			ReadParameterValuesResponseItem dataResponseVerifyRead;
			dataResponseVerifyRead = respListVerifyRead[0];

			Xunit.Assert.Equal(dataResponseVerifyRead.id, data.id);
			// The device must return the written value in the same string form that was sent, for
			// example "1" rather than "1.0".
			Xunit.Assert.Equal(dataResponseVerifyRead.value, data.value);
			Xunit.Assert.InRange(dataResponseVerifyRead.msec_elapsed, 1, 500);

			_output.WriteLine("RpcTestParam485.ReadParam retrieved RPC in : " + dataResponseVerifyRead.msec_elapsed + " msec");
		}

	}
}
