using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using Xunit;
using Xunit.Abstractions;
using RPC;
using RPCCommunication;

namespace TestTool
{
	/// <summary>
	/// The constructor sets the 2 s wait on the shared fixture, which also affects the other
	/// classes that run later.
	/// </summary>
	[Xunit.Collection("RPC collection")]
	public class RpcTestReadFile : IDisposable
	{
		RpcFixture testRun;
		private readonly ITestOutputHelper _output;
		//private creator of a random generator
		private Random random = new Random();
		public RpcTestReadFile(RpcFixture fixture, ITestOutputHelper output)
		{
			//Initializes the test run
			testRun = fixture;
			_output = output;

			// Set receive timeout to a small value to get faults
			testRun.RPCManager.SetWaitResponseTimeoutMs(2000);
		}
		
		/// <summary>
		/// Pauses 1 s after each test; marked as a Fact, it also runs as a test of its own.
		/// </summary>
		[Fact]
		public void Dispose()
		{
			Thread.Sleep(1000);
		}
		
		[Xunit.Trait("Category", "Enabled")]
		[Theory]
		[InlineData("DEVICE.CDF")]
		[InlineData("APP.PK")]
		[InlineData("RO_FILE.BIN")]
		public void ReadFile(string fileName)
		{
			Progress<double> progress = new Progress<double>();
			double transferRatekbps = 0;
			int startMatch = 0;

			ReadFileResponse readFileResp = new ReadFileResponse();

			//Retry for a maximum amount of times is some error occurs, e.g. device not being able to answer within the maximum delay for receiving
			byte noRetry = 1;
			do
			{
				// read file content
				var continueReadingTask = testRun.RPCManager.ReadFileAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, fileName, progress, testRun.cancellationToken, 0u);
				Task.WaitAll(continueReadingTask);

				readFileResp = continueReadingTask.Result;

				//If receives Null then triggers exception, otherwise go on
				if (readFileResp.data == null)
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
						Xunit.Assert.NotNull(readFileResp.data);
					}
				}
			} while ((noRetry <= 3) && (readFileResp.data == null));

			//Test the collected data from the device here

			Xunit.Assert.NotNull(readFileResp.data);

			if (readFileResp.errorCode > 0)
			{
				_output.WriteLine(readFileResp.errorMsg);
			}
			// The error message is logged first so it shows up in the output before the error code
			// assertion fails.
			Xunit.Assert.Equal(readFileResp.errorCode, 0u);

			//Save the file into a local folder
			File.WriteAllBytes(fileName, readFileResp.data);

			// Retrieve MD5 value and size of file to compare with "readDirectoryContent"
			// Set receive timeout to a small value to get faster errors
			testRun.RPCManager.SetWaitResponseTimeoutMs(2000);

			var continueReadingTaskDir = testRun.RPCManager.ReadDirectoryContentAsync(testRun.DeviceID, (byte)random.Next(1, 255), testRun.session, fileName, progress, testRun.cancellationToken);

			// Wait for response and return
			Task.WaitAll(continueReadingTaskDir);
			var readDirectoryResponse = continueReadingTaskDir.Result;
			Xunit.Assert.NotNull(readDirectoryResponse.data);


			// Calculate object size (based on variable)
			int dataLeft = readDirectoryResponse.data.Length;
			while (startMatch < dataLeft)
			{
				// file_record
				RPCFileRecords file_record = new RPCFileRecords();
				file_record.SetPayload(ref readDirectoryResponse.data);

				// The size and hash from the device listing replace the fields in the read reply,
				// so later checks compare the download against the listing.
				if (file_record.name.GetValue() == fileName)
				{
					readFileResp.hashValue = file_record.properties.hashValue.GetValue();
					readFileResp.fileSize = file_record.properties.fileSize.GetValue();
				}

				startMatch += file_record.name.GetValue().Length + 1 + 1 + 4 + 32; // Main counter from memory pointer, name (including NULL char), Proper-flag size, fileSize-field and hash value
			}

			//Check the file written on the file system

			//Open the file on the system
			FileStream fStreamRead = new FileStream(fileName, FileMode.Open, FileAccess.Read);

			//Obtain the length to check against what returned by the device
			long lengthFile = fStreamRead.Length;

			//Compute the hash value from the system file
			byte[] localHash = testRun.GetChecksumArrayBuffered(fStreamRead);

			//Compute the hash value for the zero filled array taken from the returned data from the device through RPC
			byte[] md5ZeroFillValue = new byte[32];
			// A new array is already zeroed; a hash of all zeros is taken as meaning the device
			// did not provide one.
			Array.Clear(md5ZeroFillValue, 0, md5ZeroFillValue.Length);

			// Both the received bytes and the saved file must match the size from the listing.
			Xunit.Assert.Equal((uint)readFileResp.data.Length, (uint)readFileResp.fileSize);
			Xunit.Assert.Equal((uint)lengthFile, (uint)readFileResp.fileSize);

			//If the MD5 is not Zero, this means the local one was computed and we can compare the value in the dir list with the one in the system
			if (!readFileResp.hashValue.SequenceEqual(md5ZeroFillValue))
			{
				Xunit.Assert.True(readFileResp.hashValue.SequenceEqual(localHash));
			}
			else
			{
				Xunit.Assert.True(readFileResp.hashValue.SequenceEqual(md5ZeroFillValue));
			}

			// The time limit is 200 ms plus 2 ms per byte, for example 200 + 2 * 1000 = 2200 ms
			// for a 1000-byte file.
			Xunit.Assert.InRange(readFileResp.msec_elapsed, 0, 200 + readFileResp.fileSize*2);
			if (readFileResp.msec_elapsed > 0)
			{
				if (readFileResp.fileSize > 0)
				{
					// Bytes per millisecond equal kilobytes per second; for example 4000 bytes in
					// 2000 ms gives 2.0, within the 0.2 to 4.0 range.
					transferRatekbps = (double)readFileResp.fileSize / (double)readFileResp.msec_elapsed;
					Xunit.Assert.InRange(transferRatekbps, 0.2, 4.0);
				}
			}

			//Prepare a string for the hash value from device for console output only
			string hexValHash = BitConverter.ToString(readFileResp.hashValue).Replace("-", string.Empty);
			_output.WriteLine(fileName + " read in " + ((double)readFileResp.msec_elapsed / 1000).ToString("0.##") + " sec at " + transferRatekbps.ToString("0.##") + " kbyte/sec" + System.Environment.NewLine +
				" Hash value: " + hexValHash + System.Environment.NewLine +
				"File size: " + readFileResp.fileSize);

		}
	}
}
