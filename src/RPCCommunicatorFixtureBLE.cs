using System;
using RPCCommunication;
using SerialPortBLE;
using Xunit;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace TestTool
{
    /// <summary>
    /// Shared by every test in the "RPC BLE collection": xUnit builds one instance before the first
    /// test and disposes it after the last, so the simulator, gateway and session are reused.
    /// </summary>
    public class RpcBLEFixture : IDisposable
    {
        public CancellationToken cancellationToken;
        public ushort session;
        public ushort DeviceID;

        public RPCManager RPCManager { get; private set; }

        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public byte LocalNodeID = 125;
        private ChannelInterface communicator;
        private SerialPortInterface serialPortTest = new SerialPortInterface();
        private Process process = new Process();
        private Process processBLEGW = new Process();
        string startupPath = Environment.CurrentDirectory;
        string SimulatorPath = "/SIMULATOR.EXE";
        string BLEGWPath = "/BLEGateway.exe";


        public RpcBLEFixture()
        {
            try
            {
                process.StartInfo.FileName = startupPath + SimulatorPath;
                processBLEGW.StartInfo.FileName = startupPath + BLEGWPath;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                processBLEGW.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                process.Start();
                processBLEGW.Start();

                // Gives both started processes time to come up before the serial port is opened.
                Thread.Sleep(2000);

                communicator = new ChannelInterface(LocalNodeID, 1);

                RPCManager = new RPCManager();
                RPCManager.SetRPCCommunicator(communicator);

                serialPortTest.BaudRate = 115200;
                serialPortTest.PortName = "COM7";
                serialPortTest.ReadBufferSize = 534;

                // set serial ports
                communicator.AddSerialPort(serialPortTest);


                communicator.Open();
                Thread.Sleep(2000);

                cancellationToken = cancellationTokenSource.Token;

                // Authenticates as DeviceID, which is never assigned here and so stays 0; the
                // session from the reply is what the tests use.
                Task<BasicEKCAuthorizationResponse> auth = RPCManager.BasicEKCAuthenticationAsync(DeviceID, LocalNodeID, 300, "", cancellationToken);

                // Blocks the constructor until authentication finishes; a failed task throws here
                // and is caught below.
                Task.WaitAll(auth);
                session = (ushort)auth.Result.session;
            }
            catch
            {
                // On any failure the fixture tears itself down and passes the error on, so the
                // collection fails with it rather than running with session left at 0.
                this.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            cancellationTokenSource.Dispose();
            // The manager is detached before the channel is closed and the processes are killed.
            // After a failed construction the manager, the channel or a process may not exist.
            RPCManager?.RemoveRPCCommunicator(communicator);
            communicator?.Close();
            communicator?.RemoveDefaultCANOpenMng();
            foreach (Process started in new[] { process, processBLEGW })
            {
                try
                {
                    started.Kill();
                }
                catch (InvalidOperationException)
                {
                    // It never started.
                }
            }

        }


        public byte[] GetChecksumArrayBuffered(Stream stream)
        {
            // Disposing the buffered wrapper also disposes the caller's stream.
            using (BufferedStream bs = new BufferedStream(stream, 1024 * 32))
            {
                using System.Security.Cryptography.SHA256Managed sha = new System.Security.Cryptography.SHA256Managed();
                byte[] checksum = sha.ComputeHash(bs);
                return checksum;
            }
        }


        public DateTime RemoveDSTFromDateTime(DateTime dateTime, TimeZoneInfo timeZoneInfo)
        {
            // Times outside daylight saving in timeZoneInfo come back unchanged.
            if (!timeZoneInfo.IsDaylightSavingTime(dateTime))
            {
                return dateTime;
            }

            DateTime nonDSTDateTime = dateTime;
            foreach (TimeZoneInfo.AdjustmentRule adjustment in timeZoneInfo.GetAdjustmentRules())
            {
                // Only the first rule whose date range holds the date is applied, so the delta is
                // subtracted at most once, e.g. 14:00 with a one-hour delta gives 13:00.
                if (dateTime.Date >= adjustment.DateStart && dateTime.Date <= adjustment.DateEnd)
                {
                    nonDSTDateTime = nonDSTDateTime.Subtract(adjustment.DaylightDelta);
                    break;
                }
            }
            return nonDSTDateTime;
        }
    }


    [CollectionDefinition("RPC BLE collection", DisableParallelization = true)]
    public class RPCBLECollection : ICollectionFixture<RpcBLEFixture>
    {
        // This class has no code, and is never created. Its purpose is simply
        // to be the place to apply [CollectionDefinition] and all the
        // ICollectionFixture<> interfaces.
    }
}
