// Stand-in for the native server host that loads PhotonHostRuntime, which is not rebuilt here: it
// does the host's part and no more. Usage: Host.exe [INSTANCE] | info FILE | hardwareid
using System;
using System.Collections;
using System.Threading;
using PhotonHostRuntime;
using PhotonHostRuntimeInterfaces;

namespace Host
{
    internal class Program : IPhotonServerShutdown, ILogToUnmanagedLog, IConnectionCountManager
    {
        private static int Main(string[] args)
        {
            log4net.Config.BasicConfigurator.Configure();
            var host = new Program();
            string command = args.Length > 0 ? args[0] : "Default";
            if (command == "info")
            {
                return Answer(() =>
                {
                    foreach (DictionaryEntry entry in ((ILicensing)new PhotonHostRuntime.Licensing()).GetLicenseInformation(args[1]))
                    {
                        Console.WriteLine(entry.Key + ": " + entry.Value);
                    }
                });
            }
            if (command == "hardwareid")
            {
                return Answer(() => Console.WriteLine(((ILicensing)new PhotonHostRuntime.Licensing()).GetHardwareId(true, true, true, true, true, true)));
            }
            var domainManager = new PhotonDomainManager { InstanceName = command, PhotonIsRunning = true, photonConnectionCountManager = host };
            return Answer(() =>
            {
                int maxConcurrentConnections;
                string[] validIps;
                bool isBootstrap;
                var licensing = new PhotonHostRuntime.Licensing();
                int status = licensing.GetLicenseInformation(host, out maxConcurrentConnections, out validIps, out isBootstrap, licensing.GetType().Assembly.GetName().Version, host, domainManager);
                Console.WriteLine("Status: {0}, connections: {1}, IPs: {2}, bootstrap: {3}", (PhotonHostRuntime.Licensing.LicensingStatus)status, maxConcurrentConnections, string.Join(";", validIps), isBootstrap);
            });
        }

        /// <summary>
        /// Waits for the runtime's answer on a worker thread for at most 10 seconds. On a build
        /// without the product's key the type initializer of Licensing never finishes; the worker
        /// is then interrupted, which leaves Licensing failed for good and lets the process exit.
        /// </summary>
        private static int Answer(ThreadStart ask)
        {
            Exception error = null;
            var worker = new Thread(() =>
            {
                try
                {
                    ask();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }) { IsBackground = true };
            worker.Start();
            if (!worker.Join(TimeSpan.FromSeconds(10)))
            {
                Console.WriteLine("The runtime gave no answer within 10 seconds.");
                worker.Interrupt();
                worker.Join();
                return 2;
            }
            if (error != null)
            {
                Console.WriteLine(error);
                return 1;
            }
            return 0;
        }

        public void Shutdown(string reason)
        {
            Console.WriteLine("Shutdown: " + reason);
            Environment.Exit(3);
        }

        public void LogMessage(string message)
        {
            Console.WriteLine(message);
        }

        public void GetConnectionCounts(out int[] currentCounts, out int[] peakCounts, out int totalPeakCount, out int uniquePlayers)
        {
            currentCounts = new int[0];
            peakCounts = new int[0];
            totalPeakCount = 0;
            uniquePlayers = 0;
        }

        public void ResetMaxCounts(string[] applications, bool resetTotal)
        {
        }
    }
}
