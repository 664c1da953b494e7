using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using RPC;
using RPCCommunication;

namespace TestTool
{
	/// <summary>
	/// The alarm test writes to the shared device through RpcTestParamRW, so it depends on that
	/// class's write path working.
	/// </summary>
	[Xunit.Collection("RPC collection")]
	public class RpcTestReadAlarms
	{
		RpcFixture testRun;
		private readonly ITestOutputHelper _output;
		//private creator of a random generator
		private Random random = new Random();

		public RpcTestReadAlarms(RpcFixture fixture, ITestOutputHelper output)
		{
			//Initializes the test run
			testRun = fixture;
			_output = output;
		}

		[Xunit.Trait("Category", "Enabled")]
		[Theory]
		[InlineData(0xffffffff, RPCLTReadAlarmHistoryRequest.SearchType.SEARCH_CLEARED)]
		[InlineData(0xffffffff, RPCLTReadAlarmHistoryRequest.SearchType.SEARCH_ACTIVE)]
		public void ReadAlarmHistory(UInt32 EventId, RPCLTReadAlarmHistoryRequest.SearchType SearchType)
		{
			//Need to disable other alarms with mainswitch
			string DataType = "Mainswitch";

			// WriteParam is called directly as a method, so its assertions run as part of this
			// test.
			RpcTestParamRW TestCaseParamRW = new RpcTestParamRW(testRun, _output);

			//Set Param
			uint paramId = 1048586;
			// Setting the main switch to 1 and then back to 0 produces an alarm to read; each 2 s
			// pause gives the device time to record it.
			TestCaseParamRW.WriteParam(paramId, 1, 1, DataType, 1);
			System.Threading.Thread.Sleep(2000);

			//Reset Param
			TestCaseParamRW.WriteParam(paramId, 0, 0, DataType, 1);
			System.Threading.Thread.Sleep(2000);


			UInt32 notExistingTime = 0xffffffff;

			// Both flags come from the SearchType bit mask; when both are set, the cleared branch
			// takes priority below.
			bool isCleared = ((SearchType & RPCLTReadAlarmHistoryRequest.SearchType.SEARCH_CLEARED) == RPCLTReadAlarmHistoryRequest.SearchType.SEARCH_CLEARED);
			bool isActive = ((SearchType & RPCLTReadAlarmHistoryRequest.SearchType.SEARCH_ACTIVE) == RPCLTReadAlarmHistoryRequest.SearchType.SEARCH_ACTIVE);

			// Set receive timeout to a small value to get faster errors
			testRun.RPCManager.SetWaitResponseTimeoutMs(5000);

			// send request to read alarm History
			if (isActive)
			{
				_output.WriteLine("\nACTIVE ALARMS:");
			} else if (isCleared) {
				
				_output.WriteLine("\nCLEARED ALARMS:");
			}

			ReadAlarmHistoryResponse readValuesResp = new ReadAlarmHistoryResponse();
			//Retry for a maximum amount of times is some error occurs, e.g. device not being able to answer within the maximum delay for receiving
			byte noRetry = 1;
			do
			{
				var readValuesTask = testRun.RPCManager.ReadAlarmHistoryAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, EventId, (byte)SearchType, testRun.cancellationToken);

				// Wait for response and return
				Task.WaitAll(readValuesTask);
				readValuesResp = readValuesTask.Result;

				// An elapsed time of 0 or one at or above the timeout counts as no reply and is
				// retried, up to three attempts in all.
				if ( (readValuesResp.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs() ) || (readValuesResp.msec_elapsed == 0) )
				{
					if (noRetry < 3)
					{
						noRetry++;
						_output.WriteLine("Test failed in retrieving RPC: retry #" + noRetry);
						continue;
					} else
					{
						//If the retries have ended
						_output.WriteLine("Too many retries");
						Xunit.Assert.InRange(readValuesResp.msec_elapsed, 1, testRun.RPCManager.GetWaitResponseTimeoutMs() - 1);
					}
				}
			} while ((noRetry <= 3) && ((readValuesResp.msec_elapsed >= testRun.RPCManager.GetWaitResponseTimeoutMs()) || (readValuesResp.msec_elapsed == 0)) );

			_output.WriteLine("ID: " + readValuesResp.id + " alarmId " + readValuesResp.alarmId + " group " + readValuesResp.group + " PRIORITY: " + readValuesResp.priority + " TYPE: " + readValuesResp.type + " START: " + readValuesResp.timeStamp + " Properties nr : " + readValuesResp.nr_properties);

			//Test cases assert
			Xunit.Assert.InRange(readValuesResp.id, (UInt32)0, EventId);
			Xunit.Assert.InRange(readValuesResp.msec_elapsed, 0, 500);

			//Instanciate and declare other variables			
			DateTime timeStampOn = Convert.ToDateTime(readValuesResp.timeStamp);
			// The timestamps are converted to Unix seconds. DateTime(1970,1,1) is of unspecified
			// kind, so only the ToUniversalTime side is shifted from local time.
			UInt32 timeStampOnSec = (UInt32)timeStampOn.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

			DateTime timeStampOff = Convert.ToDateTime(readValuesResp.timeStampOff);
			UInt32 timeStampOffSec = (UInt32)timeStampOff.ToUniversalTime().Subtract(new DateTime(1970, 1, 1)).TotalSeconds;

			// The current time is local Now counted from 1970 as if it were UTC: the clock that
			// TimeSync sets on the device, in which the alarm times are kept.
			UInt32 curTimeEpoch = (UInt32)(System.DateTime.Now.Subtract(new System.DateTime(1970, 1, 1))).TotalSeconds;
			
			//Check the time is between current time
			Xunit.Assert.InRange(timeStampOnSec, 0u, curTimeEpoch + 2);


			DateTime timeStamp1970 = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(timeStampOnSec);
			_output.WriteLine("ALARM TIME - ON : " + timeStampOnSec + " (" + timeStamp1970 + ")");


			//The case of cleared
			if (isCleared)
			{
				Xunit.Assert.Equal(readValuesResp.type, (byte)0);
				// A 2 s slack allows for the device clock running slightly ahead of the host.
				Xunit.Assert.InRange(timeStampOnSec, 0u, curTimeEpoch + 2);

				//TimeOff in any case is less than the current time and more than timeOn
				Xunit.Assert.InRange(timeStampOffSec, timeStampOnSec, curTimeEpoch + 2);

				timeStamp1970 = new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(timeStampOffSec);
				_output.WriteLine("ALARM TIME - OFF: " + timeStampOffSec + " (" + timeStamp1970 + ")");
			}
			else if (isActive)
			{
				Xunit.Assert.Equal(readValuesResp.type, (byte)1);
				Xunit.Assert.InRange(timeStampOnSec, 0u, curTimeEpoch + 2);
				// An active alarm must report its off time as 0xffffffff, used here as the value
				// for no end time yet.
				Xunit.Assert.InRange(timeStampOffSec, notExistingTime, notExistingTime);
			}

			//Group checked in range 0-10
			Xunit.Assert.InRange(readValuesResp.group, 0u, 10u);

			//priority by range 0-10
			Xunit.Assert.InRange((int)readValuesResp.priority, 0, 10);

			// Verify that the number of properties are equal
			Xunit.Assert.Equal(readValuesResp.properties.Count, (int)readValuesResp.nr_properties);

			// Verify properties
			for (int index = 0; index < readValuesResp.properties.Count; index++)
			{
				// Verify ID != 0
				Xunit.Assert.NotEqual(readValuesResp.properties[index].id, 0u);

				//Just verify whether datatype is within range of implemented ones
				string dataType = RPCDataTypeFactory.GetDataTypeNameById(readValuesResp.properties[index].dataType);
				Xunit.Assert.True(!dataType.Equals(""));
				if (dataType != "")
				{
					_output.WriteLine("PARAMETER ID " + readValuesResp.properties[index].id + " (DATATYPE " + dataType + "). VALUE = " + readValuesResp.properties[index].value);
				}
			}
		}
	}
}
