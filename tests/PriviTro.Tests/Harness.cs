using System;
using IpPbxSrv;
using Xunit;

// The program keeps its queues, properties and licence mode in static classes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PriviTro.Tests
{
    /// <summary>
    /// Runs the program's own start once for all tests, as Main does. Tests begin behind the
    /// licence check by setting License.Mode themselves.
    /// </summary>
    public sealed class Harness : QueueControllerService
    {
        private static Harness Service;

        public static void Start()
        {
            lock (typeof(Harness))
            {
                if (Service == null)
                {
                    Service = new Harness();
                    // The web server serves the Html folder beside the program: the test host's.
                    string Html = System.IO.Path.Combine(System.Windows.Forms.Application.StartupPath, "Html");
                    System.IO.Directory.CreateDirectory(Html);
                    foreach (string File in System.IO.Directory.GetFiles(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Html")))
                        System.IO.File.Copy(File, System.IO.Path.Combine(Html, System.IO.Path.GetFileName(File)), true);
                    Service.OnStart(new string[0]);
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) => Service.OnStop();
                }
            }
        }

        /// <summary>
        /// Replaces the PBX stand-in's data and waits for CDSCache. Its three refresh threads run
        /// side by side and the numbers one reads the groups that the groups one keeps, so a
        /// second pass reads the numbers of the new groups.
        /// </summary>
        public static void LoadPbx(string Xml)
        {
            PbxStandIn.Store.LoadXml(Xml);
            CDSCache.ReloadConfiguration();
            CDSCache.ReloadConfiguration();
        }

        public static QueueControllerInterface Remote()
        {
            Start();
            return (QueueControllerInterface)Activator.GetObject(typeof(QueueControllerInterface), "tcp://localhost:" + RemotingPort + "/" + RemotingUri);
        }
    }
}
