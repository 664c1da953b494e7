using System;
using System.Threading.Tasks;
using Xunit;
using Xunit.Abstractions;
using RPC;
using RPCCommunication;

namespace TestTool
{
	/// <summary>
	/// Listing is requested with "*.*" and each returned name must appear in the list of expected
	/// files.
	/// </summary>
	[Xunit.Collection("RPC collection")]
	public class RpcTestReadDirectory
	{
		RpcFixture testRun;
		private readonly ITestOutputHelper _output;
		//private creator of a random generator
		private Random random = new Random();
		public RpcTestReadDirectory(RpcFixture fixture, ITestOutputHelper output)
		{
			//Initializes the test run
			testRun = fixture;
			_output = output;
		}

		[Xunit.Trait("Category", "Enabled")]
		[Fact]
		public void ReadDirectory()
		{
			const string fileList = "DEVICE.CDF FIRMWARE.BIN PARAMDB.BIN TESTFILE.BIN OEMSETPS.BIN ALMHIST.BIN LOGHIST.BIN APP.PK RO_FILE.BIN";

			Progress<double> progress = new Progress<double>();
			int startMatch = 0;

			// Set receive timeout to a small value to get faster errors
			testRun.RPCManager.SetWaitResponseTimeoutMs(2000);

			ReadDirectoryContentResponse readDirectoryResponse = new ReadDirectoryContentResponse();
			//Retry for a maximum amount of times is some error occurs, e.g. device not being able to answer within the maximum delay for receiving
			byte noRetry = 1;
			// Only a null data buffer triggers a retry; a non-null reply with an error message
			// fails straight away below.
			do
			{
				// read file content
				var continueReadingTask = testRun.RPCManager.ReadDirectoryContentAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, "*.*", progress, testRun.cancellationToken);
				Task.WaitAll(continueReadingTask);
				readDirectoryResponse = continueReadingTask.Result;

				if (readDirectoryResponse.data == null)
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
						Xunit.Assert.NotNull(readDirectoryResponse.data);
					}
				}
			} while ( (noRetry <= 3) && (readDirectoryResponse.data == null) );

			
			Xunit.Assert.NotNull(readDirectoryResponse.data);
			Xunit.Assert.Equal("", readDirectoryResponse.errorMsg);
			Xunit.Assert.NotEmpty(readDirectoryResponse.data);
			Xunit.Assert.InRange(readDirectoryResponse.msec_elapsed, 0, 1000);

			_output.WriteLine("RpcTestReadDicrectory.ReadDirectory retrieved RPC in : " + readDirectoryResponse.msec_elapsed + " msec");

			// Calculate object size (based on variable)
			int dataLeft = readDirectoryResponse.data.Length;
			// SetPayload is given the same buffer on each pass, so the running startMatch offset
			// is only used to count the consumed bytes.
			while (startMatch < dataLeft)
			{
				// file_record
				RPCFileRecords file_record = new RPCFileRecords();

				file_record.SetPayload(ref readDirectoryResponse.data);
				Xunit.Assert.NotEqual("", file_record.name.GetValue());
				// Contains is a substring test against the space-separated list, so a part of a
				// listed name would also pass.
				Xunit.Assert.Contains(file_record.name.GetValue(), fileList);
				_output.WriteLine("file_record : " + file_record.name.GetValue() + " with byte size: " + file_record.properties.fileSize.GetValue() + " hash:" + BitConverter.ToString(file_record.properties.hashValue.GetValue()).Replace("-", string.Empty));
				// Each record takes the name length + 1 for its null + 1 flag byte + 4 size bytes
				// + 32 hash bytes; for example "APP.PK" uses 6 + 38 = 44 bytes.
				startMatch += file_record.name.GetValue().Length + 1 + 1 + 4 + 32; // Main counter from memory pointer, name (including NULL char), Proper-flag size, fileSize-field and hash value
			}
		}
	}
}
