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
                    Service.OnStart(new string[0]);
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) => Service.OnStop();
                }
            }
        }

        public static QueueControllerInterface Remote()
        {
            Start();
            return (QueueControllerInterface)Activator.GetObject(typeof(QueueControllerInterface), "tcp://localhost:" + RemotingPort + "/" + RemotingUri);
        }
    }
}
