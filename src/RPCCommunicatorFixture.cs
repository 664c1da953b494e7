/*
 * Provides one shared xUnit fixture for every test in the "RPC collection": it kills any running
 * simulator, starts a new one, opens a CAN channel to node 1 and authenticates through the RPC
 * manager, so tests can read the resulting session. Setup runs in a fixed order: simulator, wait,
 * channel, manager link, default CANOpen manager, open, wait, authentication. Dispose detaches the
 * manager, closes the channel and kills the simulator. Two helpers give a SHA-256 checksum and a
 * daylight-saving correction.
 */
using System;
using RPCCommunication;
using Xunit;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

namespace TestTool
{
    public class RpcFixture : IDisposable
    {
        public CancellationToken cancellationToken;
        public ushort session;
        public ushort DeviceID;

        public RPCManager RPCManager { get; private set; }
        /// <summary>
        /// Always true here; when false, no simulator is killed, started or stopped.
        /// </summary>
        private bool runSim = true;

        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public byte LocalNodeID = 127;
        public byte CANtargetID = 1;
        private ChannelInterface communicator;
        private Process process = new Process();
        string startupPath = Environment.CurrentDirectory;
        string SimulatorPath = "/SIMULATOR.EXE";


        public RpcFixture()
        {
            try
            {
                process.StartInfo.FileName = startupPath + SimulatorPath;
                process.StartInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;

                if (runSim) {
                    // The name is taken without extension, so "/SIMULATOR.EXE" looks for processes
                    // named "SIMULATOR", and each one found is killed before a fresh start.
                    Process[] runningInstances = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(SimulatorPath));

                    if (runningInstances.Length > 0) {
                        foreach(var p in runningInstances) {
                            p.Kill();
                            p.Dispose();
                        }
                    }

                    process.Start();
                }
                  
                
                // A fixed delay gives the simulator time to come up; nothing checks that it is
                // ready.
                Thread.Sleep(5000);

                communicator = new ChannelInterface(LocalNodeID, CANtargetID);

                RPCManager = new RPCManager();
                RPCManager.SetRPCCommunicator(communicator);
                communicator.AddDefaultCANOpenMng();
                
                
    
                communicator.Open();
                Thread.Sleep(2000);

                cancellationToken = cancellationTokenSource.Token;

                // DeviceID is never assigned, so it is sent as 0; a failed call surfaces from
                // WaitAll as an AggregateException into the catch below.
                Task<BasicEKCAuthorizationResponse> auth = RPCManager.BasicEKCAuthenticationAsync(DeviceID, LocalNodeID, 0, "", cancellationToken);

                Task.WaitAll(auth);
                session = (ushort)auth.Result.session;
            }
            catch
            {
                // Construction errors are passed on after cleanup, so the collection fails with
                // the error that stopped it rather than running with session 0.
                this.Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            cancellationTokenSource.Dispose();
            // After a failed construction the manager, the channel or the process may not exist.
            RPCManager?.RemoveRPCCommunicator(communicator);
            communicator?.Close();
            communicator?.RemoveDefaultCANOpenMng();
            if (runSim) {
                try {
                    process.Kill();
                }
                catch (InvalidOperationException) {
                    // It never started.
                }
            }
            
        }


        /// <summary>
        /// Hashes from the stream's current position to its end through a 32 KB buffer; disposing
        /// the BufferedStream also disposes the stream passed in.
        /// </summary>
        public byte[] GetChecksumArrayBuffered(Stream stream)
        {
            using (BufferedStream bs = new BufferedStream(stream, 1024 * 32))
            {
                using System.Security.Cryptography.SHA256Managed sha = new System.Security.Cryptography.SHA256Managed();
                byte[] checksum = sha.ComputeHash(bs);
                return checksum;
            }
        }


        /// <summary>
        /// For a time in daylight saving, subtracts the DaylightDelta of the first adjustment rule
        /// whose dates cover it, e.g. 14:00 with a one-hour delta becomes 13:00; if no rule covers
        /// it, the time is returned unchanged.
        /// </summary>
        public DateTime RemoveDSTFromDateTime(DateTime dateTime, TimeZoneInfo timeZoneInfo)
        {
            if (!timeZoneInfo.IsDaylightSavingTime(dateTime))
            {
                return dateTime;
            }

            DateTime nonDSTDateTime = dateTime;
            foreach(TimeZoneInfo.AdjustmentRule adjustment in timeZoneInfo.GetAdjustmentRules())
            {
                if (dateTime.Date >= adjustment.DateStart && dateTime.Date <= adjustment.DateEnd)
                {
                    nonDSTDateTime = nonDSTDateTime.Subtract(adjustment.DaylightDelta);
                    break;
                }
            }
            return nonDSTDateTime;
        }
    }

    /// <summary>
    /// Tests in this collection share one RpcFixture and do not run in parallel with other
    /// collections.
    /// </summary>
    [CollectionDefinition("RPC collection", DisableParallelization = true)]
    public class RPCCollection : ICollectionFixture<RpcFixture>
    {
        // This class has no code, and is never created. Its purpose is simply
        // to be the place to apply [CollectionDefinition] and all the
        // ICollectionFixture<> interfaces.
    }
}
