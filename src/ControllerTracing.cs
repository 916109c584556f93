using System;
using System.IO;
using System.Reflection;
using System.Timers;
using Gurock.SmartInspect;
using Microsoft.Win32;

namespace PriviTro
{
    /// <summary>
    /// Holds one SmartInspect instance and one "Controller" session for the controller's own trace
    /// output, reconfigured from the registry every two seconds.
    /// </summary>
    public static class ControllerTracing
    {
        //Das SmartInspect-Objekt, über das die Aufzeichnung der Traces gesteuert wird
        private static readonly SmartInspect ControllerInspector;
        //Die Session, die die Protokollmeldungen entgegennimmt.
        public static Session ControllerSession;
        /// <summary>
        /// The four cached settings start empty so that the first InitTracing run always differs
        /// from them and configures the session once.
        /// </summary>
        private static string TracingController = string.Empty;
        private static string TracingPipe = string.Empty;
        private static string TracingFile = string.Empty;
        private static string TracingLevel = string.Empty;
        private static readonly Timer TracingTimer;

        /// <summary>
        /// Runs InitTracing before the timer exists, so the session is configured before the first
        /// message can be logged through it.
        /// </summary>
        static ControllerTracing()
        {
            //Erzeugen des SmartInspect-Objekts, Session-Objekte werden nicht geshared
            ControllerInspector = new SmartInspect("valdaNo Call Queue Controller for VelvodexWare");
            //Die Session aus dem Objekt holen
            ControllerSession = ControllerInspector.AddSession("Controller");

            //SmartInspect-Session entsprechen der Tracing-Einstellung konfigurieren
            InitTracing();
            //Timer starten, der die Tracing-Einstellungen regelmäßig neu lädt
            TracingTimer = new Timer {Interval = 2000};
            // The timer raises Elapsed on a thread-pool thread, so InitTracing also runs off the
            // thread that uses ControllerSession.
            TracingTimer.Elapsed += TracingTimer_Timer;
            TracingTimer.Start();
        }

        //Beim Timeablauf des TracingTimers, InitTracing aufrufen um die Tracing-Einstellungen neu zu holen
        private static void TracingTimer_Timer(object sender, ElapsedEventArgs e)
        {
            // Stopping the timer while InitTracing runs keeps a slow registry read from
            // overlapping the next tick; it restarts two seconds after the run ends.
            TracingTimer.Stop();
            InitTracing();
            TracingTimer.Start();
        }

        //Einstellungen für Tracing laden aus Registry
        //und SmartInspect-Session entsprechend konfigurieren
        private static void InitTracing()
        {
            // These defaults mean controller tracing on, TCP off, file on and level "4" (Message);
            // they apply whenever the Tracing key cannot be opened.
            string sTracingController = "1";
            string sTracingPipe = "0";
            string sTracingFile = "1";
            string sTracingLevel = "4";
            // Any failure in here is reported to the event log (where that can be written) and
            // the default SiAuto TCP connection, and the next tick tries again.
            try
            {
                //Registry öffnen und Einstellungen laden
                using RegistryKey key =
                    Registry.LocalMachine.OpenSubKey(
                         @"SOFTWARE\valdaNo\Call Queue Controller for VelvodexWare\Tracing", true);
                // The key is opened writable, so a missing key or one the account cannot write to
                // leaves key null and the defaults in force.
                if (key != null)
                {
                    // Values are compared as strings, so a DWORD of 1 reads as "1"; any other text
                    // matches none of the cases below.
                    sTracingController = key.GetValue("QueueController", "1").ToString();
                    sTracingPipe = key.GetValue("LogPipe", "0").ToString();
                    sTracingFile = key.GetValue("LogFile", "1").ToString();
                    sTracingLevel = key.GetValue("LogLevel", "4").ToString();
                }
                //Wenn die Einstellungen geändert wurden, SmartInspect-Session anpassen
                if ((sTracingController != TracingController)
                    || (sTracingPipe != TracingPipe)
                    || (sTracingFile != TracingFile)
                    || (sTracingLevel != TracingLevel))
                {
                    //Anpassungen speichern
                    TracingController = sTracingController;
                    // Caching the new values here makes an unchanged registry a no-op on later
                    // ticks, so connections are not rebuilt every two seconds.
                    TracingPipe = sTracingPipe;
                    TracingFile = sTracingFile;
                    TracingLevel = sTracingLevel;
                    //Einstellungen in Registry speichern
                    if (key != null)
                    {
                        // Writing the values back creates any that were missing, which lets an
                        // administrator find and edit them later. A value that is no number stops
                        // the writing, not the settings below.
                        try
                        {
                            key.SetValue("QueueController", TracingController, RegistryValueKind.DWord);
                            key.SetValue("LogPipe", TracingPipe, RegistryValueKind.DWord);
                            key.SetValue("LogFile", TracingFile, RegistryValueKind.DWord);
                            key.SetValue("LogLevel", TracingLevel, RegistryValueKind.DWord);
                        }
                        catch (Exception ex)
                        {
                            Gurock.SmartInspect.SiAuto.Main.LogException("QueueController::Tracing:Constructor", ex);
                        }
                    }
                    //Wenn Tracing für den Controller gesetzt ist, soll geloggt werden
                    if (TracingController == "1")
                    {
                        //Verbindung herstellen
                        //Wenn Pipe gesetzt ist und File nicht, nur an Pipe verbinden
                        if ((TracingPipe == "1") && (TracingFile == "0"))
                        {
                            // Pipe on and file off sends traces only to a viewer on localhost,
                            // which is reconnected every 15 seconds if it is not running.
                            ControllerInspector.Connections = "tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                        }
                        else if ((TracingPipe == "0") && (TracingFile == "1"))
                        //Wenn Pipe nicht gesetzt ist und File schon, nur an File verbinden
                        {
                            // The trace file lies in a Traces folder beside the executing assembly
                            // and rotates over at most 10 parts of 20480 KB each.
                            ControllerInspector.Connections = "file(filename=" +
                                                    Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName,
                                    @"Traces\PriviTro.sil") +
                                                    ", maxparts=10, maxsize=20480, append=true)";
                        }
                        else if ((TracingPipe == "1") && (TracingFile == "1"))
                        //Wenn beide Gesetzt sind, an File und Pipe verbinden
                        {
                            // Both flags set gives the same file sink and TCP sink together in one
                            // connection string.
                            ControllerInspector.Connections = "file(filename=" +
                                                    Path.Combine(new FileInfo(Assembly.GetExecutingAssembly().Location).DirectoryName,
                                    @"Traces\PriviTro.sil") +
                                                    ", maxparts=10, maxsize=20480, append=true), tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                        }
                        //Session initialisieren
                        ControllerInspector.AppName = "valdaNo Call Queue Controller for VelvodexWare";
                        // Log calls that name no level use Debug, so they appear only when
                        // LogLevel is "6".
                        ControllerInspector.DefaultLevel = Level.Debug;
                        ControllerInspector.Resolution = ClockResolution.High;
                        //Loglevel für diese Session setzen
                        switch (TracingLevel)
                        {
                            // LogLevel "0" to "6" maps in order from Control to Debug; any other
                            // value keeps the level that was set before.
                            case "0":
                                ControllerInspector.Level = Level.Control;
                                break;
                            case "1":
                                ControllerInspector.Level = Level.Fatal;
                                break;
                            case "2":
                                ControllerInspector.Level = Level.Error;
                                break;
                            case "3":
                                ControllerInspector.Level = Level.Warning;
                                break;
                            case "4":
                                ControllerInspector.Level = Level.Message;
                                break;
                            case "5":
                                ControllerInspector.Level = Level.Verbose;
                                break;
                            case "6":
                                ControllerInspector.Level = Level.Debug;
                                break;
                        }
                        //SmartInspect Session einschalten
                        ControllerInspector.Enabled = true;
                    }
                    else
                    {
                        //Wenn Tracing nicht gesetzt ist, Tracing abschalten
                        ControllerInspector.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures go to the shared SiAuto instance and not to ControllerInspector, whose
                // own configuration may be what failed.
                Gurock.SmartInspect.SiAuto.Si.Connections = "tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                Gurock.SmartInspect.SiAuto.Main.LogException("QueueController::Tracing:Constructor", ex);
                try
                {
                    System.Diagnostics.EventLog.WriteEntry("valdaNo Call Queue Controller for VelvodexWare",
                                        ex.ToString(),
                                        System.Diagnostics.EventLogEntryType.Error);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
