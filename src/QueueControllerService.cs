using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Gurock.SmartInspect;
using IpPbxSrv;
using SWConfigDataClientLib;

namespace PriviTro
{
    /// <summary>
    /// The service "PriviTro" that ProjectInstaller installs. OnStart brings up the controller's
    /// parts in the order they depend on each other, OnStop takes them down in reverse.
    /// </summary>
    public class QueueControllerService : ServiceBase
    {
        /// <summary>
        /// Remote callers reach QueueControllerRemoting at tcp://host:8085/QueueController.
        /// </summary>
        public const int RemotingPort = 8085;
        public const string RemotingUri = "QueueController";

        private TcpChannel RemotingChannel;
        private Int32 ComRegistration;
        private System.Threading.Timer HousekeepingTimer;
        private static readonly object HousekeepingLock = new object();

        public QueueControllerService()
        {
            ServiceName = "PriviTro";
        }

        public static void Main(string[] args)
        {
            // Under a service control manager the service runs as such. Mono's mono-service
            // makes its own folder the startup path, so here the same service runs in the
            // foreground until Ctrl+C.
            QueueControllerService Service = new QueueControllerService();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.UserInteractive)
            {
                Run(Service);
                return;
            }
            ManualResetEvent Stopped = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; Stopped.Set(); };
            Service.OnStart(args);
            Console.WriteLine("PriviTro is running. Remoting: tcp://localhost:{0}/{1}. Ctrl+C stops it.", RemotingPort, RemotingUri);
            Stopped.WaitOne();
            Service.OnStop();
            // The controller's worker threads end with the process; they are not aborted into
            // their handlers, which would log through the disposed trace sessions.
            Environment.Exit(0);
        }

        protected override void OnStart(string[] args)
        {
            // License copies the versions when it loads, so they are set before anything
            // touches it.
            Assembly Program = Assembly.GetExecutingAssembly();
            Globals.AssemblyVersion = Program.GetName().Version;
            Globals.FileVersion = FileVersionInfo.GetVersionInfo(Program.Location).FileVersion;
            Globals.ProductVersion = new Version(Application.ProductVersion);

            Tracing.Controller.EnterProcess(Level.Message, "QueueController::Service:OnStart");
            License.Init();

            CDSCache.LibManager = new LibManager();
            CDSCache.PBXConfigCDS = new PBXConfigClass();
            CDSCache.PBXConfigScripting = new PBXConfigClass();
            CDSCache.PBXConfigLogon = new PBXConfigClass();
            CDSCache.Init();

            CDR.Init();
            PersistentData.Init();
            LoggingSystem.Init();
            LoggingGroups.Init();
            CachedCalls.Init();

            try
            {
                RemotingChannel = new TcpChannel(RemotingPort);
                ChannelServices.RegisterChannel(RemotingChannel, false);
                RemotingConfiguration.RegisterWellKnownServiceType(typeof(QueueControllerRemoting), RemotingUri, WellKnownObjectMode.SingleCall);
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::Service:OnStart:Remoting", ex);
            }

            try
            {
                Guid ClassId = typeof(QueueControllerClass).GUID;
                ComAPI.CoRegisterClassObject(ref ClassId, new COMClassFactory(), ComAPI.CLSCTX_LOCAL_SERVER, ComAPI.REGCLS_MULTIPLEUSE, out ComRegistration);
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::Service:OnStart:COM registration", ex);
            }

            Webserver.Init();

            HousekeepingTimer = new System.Threading.Timer(Housekeeping, null, 1000, 1000);
            Tracing.Controller.LeaveProcess(Level.Message, "QueueController::Service:OnStart");
        }

        /// <summary>
        /// Runs once a second what nothing else runs.
        /// </summary>
        private static void Housekeeping(object state)
        {
            // A tick that finds the last one still running is skipped.
            if (!Monitor.TryEnter(HousekeepingLock))
            {
                return;
            }
            try
            {
                foreach (string QueueID in Queues.GetAllQueueIDs())
                {
                    Queues.CheckCalls(QueueID);
                }
                Global.CheckGlobalProperties();
                CachedCalls.UpdateActiveCalls();
                CDSCache.CheckLogonState();
                ScriptingEngine.SweepEngines();
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::Service:Housekeeping", ex);
            }
            finally
            {
                Monitor.Exit(HousekeepingLock);
            }
        }

        protected override void OnStop()
        {
            Tracing.Controller.EnterProcess(Level.Message, "QueueController::Service:OnStop");
            using (ManualResetEvent TimerDisposed = new ManualResetEvent(false))
            {
                HousekeepingTimer.Dispose(TimerDisposed);
                TimerDisposed.WaitOne();
            }

            Webserver.Dispose();

            try
            {
                if (ComRegistration != 0)
                {
                    ComAPI.CoRevokeClassObject(ComRegistration);
                }
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::Service:OnStop:COM registration", ex);
            }

            if (RemotingChannel != null)
            {
                ChannelServices.UnregisterChannel(RemotingChannel);
            }

            CachedCalls.Dispose();
            LoggingGroups.Dispose();
            LoggingSystem.Dispose();
            PersistentData.Dispose();
            CDR.Dispose();
            CDSCache.Dispose();
            Tracing.Controller.LeaveProcess(Level.Message, "QueueController::Service:OnStop");
            Tracing.Dispose();
        }
    }
}
