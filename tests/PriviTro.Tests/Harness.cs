using System;
using System.IO;
using System.Windows.Forms;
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
                    // The program's folder is the test host's: it gets the Html files and the empty
                    // folders that the build leaves beside the program.
                    string Output = AppDomain.CurrentDomain.BaseDirectory, Program = Application.StartupPath;
                    Directory.CreateDirectory(Path.Combine(Program, "Html"));
                    foreach (string Name in Directory.GetFiles(Path.Combine(Output, "Html")))
                        File.Copy(Name, Path.Combine(Program, "Html", Path.GetFileName(Name)), true);
                    foreach (string Folder in Directory.GetDirectories(Output, "*", SearchOption.AllDirectories))
                        if (Directory.GetFileSystemEntries(Folder).Length == 0)
                            Directory.CreateDirectory(Path.Combine(Program, Folder.Substring(Output.Length).TrimStart(Path.DirectorySeparatorChar)));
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

        /// <summary>The text of a trace file in the program's Traces folder, which the program holds open.</summary>
        public static string Trace(string Name)
        {
            using (StreamReader Reader = new StreamReader(new FileStream(Path.Combine(Application.StartupPath, "Traces", Name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                return Reader.ReadToEnd();
        }

        public static QueueControllerInterface Remote()
        {
            Start();
            return (QueueControllerInterface)Activator.GetObject(typeof(QueueControllerInterface), "tcp://localhost:" + RemotingPort + "/" + RemotingUri);
        }
    }
}
