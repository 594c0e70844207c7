/*
 * Runs the manager from the command line: with the arguments regist ENVID it first writes that one
 * device to the CHF file, otherwise the arguments are PCIDs; it then loads the CHF file and prints
 * the loaded environment IDs, the latest one with its device name, and the environment ID found
 * for each PCID given.
 */
using System;

namespace TelraVo.Example
{
    /// <summary>接続済みデバイスの一覧を表示する例</summary>
    internal class Program
    {
        /// <summary>エントリポイント</summary>
        /// <param name="args">regist ENVID、またはいま接続されているデバイスのPCID列</param>
        private static void Main(string[] args)
        {
            Logger.SetLogger(Console.Error.WriteLine);
            var manager = ConnectedDeviceManager.GetInstance();

            var pcids = args;
            if (args.Length == 2 && args[0] == "regist")
            {
                manager.RegistConnectedDevice(args[1]);
                manager.Delete();
                pcids = new string[0];
            }

            // An empty PCID array becomes null, so no narrowing by connection is asked for and
            // every record in the file is loaded.
            Console.WriteLine("loaded: " + manager.Open(CDMOpenMode.Load, pcids.Length > 0 ? pcids : null));
            foreach (var envId in manager.GetEnvIds())
            {
                Console.WriteLine("env id: " + envId);
            }

            string deviceName;
            var latestEnvId = manager.GetLatestEnvId(out deviceName);
            if (latestEnvId != null)
            {
                Console.WriteLine(string.Format("latest: {0} {1}", latestEnvId, deviceName));
            }

            foreach (var pcid in pcids)
            {
                Console.WriteLine(string.Format("{0}: {1}", pcid, manager.GetEnvIdFromPcId(pcid)));
            }
        }
    }
}
