using System;
using System.IO;
using System.Reflection;
using System.Timers;
using Gurock.SmartInspect;
using Microsoft.Win32;

namespace PriviTro
{
    /// <summary>
    /// Does for the webserver session exactly what ControllerTracing does for the controller,
    /// reading the same Tracing key but with its own on/off value, QueueWebserver.
    /// </summary>
    public static class WebserverTracing
    {
        //Das SmartInspect-Objekt, über das die Aufzeichnung der Traces gesteuert wird
        private static readonly SmartInspect WebserverInspector;
        //Die Session, die die Protokollmeldungen entgegennimmt.
        public static Session WebserverSession;
        /// <summary>
        /// The empty start values force the first InitTracing run to configure the session.
        /// </summary>
        private static string TracingWebserver = string.Empty;
        private static string TracingPipe = string.Empty;
        private static string TracingFile = string.Empty;
        private static string TracingLevel = string.Empty;
        private static readonly Timer TracingTimer;

        /// <summary>
        /// Configures the session first and only then starts a two-second timer that reloads the
        /// settings.
        /// </summary>
        static WebserverTracing()
        {
            //Erzeugen des SmartInspect-Objekts, Session-Objekte werden nicht geshared
            WebserverInspector = new SmartInspect("valdaNo Call Queue Controller for VelvodexWare");
            //Die Session aus dem Objekt holen
            WebserverSession = WebserverInspector.AddSession("Webserver");

            //SmartInspect-Session entsprechend der Tracing-Einstellung konfigurieren
            InitTracing();
            //Timer starten, der die Tracing-Einstellungen regelmäßig neu lädt
            TracingTimer = new Timer { Interval = 2000 };
            // Elapsed runs on a thread-pool thread, in parallel with any code that is using
            // WebserverSession.
            TracingTimer.Elapsed += TracingTimer_Timer;
            TracingTimer.Start();
        }

        //Beim Timeablauf des TracingTimers, InitTracing aufrufen um die Tracing-Einstellungen neu zu holen
        private static void TracingTimer_Timer(object sender, ElapsedEventArgs e)
        {
            // The timer stays stopped during the reload so that two reloads never run at the same
            // time.
            TracingTimer.Stop();
            InitTracing();
            TracingTimer.Start();
        }

        //Einstellungen für Tracing laden aus Registry
        //und SmartInspect-Session entsprechend konfigurieren
        private static void InitTracing()
        {
            // These defaults give webserver tracing on, TCP off, file on and level Message; they
            // apply when the key cannot be opened for writing.
            string sTracingWebserver = "1";
            string sTracingPipe = "0";
            string sTracingFile = "1";
            string sTracingLevel = "4";
            // Any exception is written to the event log (where that can be written) and to
            // SiAuto, and the next tick tries again.
            try
            {
                //Registry öffnen und Einstellungen laden
                using RegistryKey key =
                    Registry.LocalMachine.OpenSubKey(
                        @"SOFTWARE\valdaNo\Call Queue Controller for VelvodexWare\Tracing", true);
                // LogPipe, LogFile and LogLevel are shared with ControllerTracing, so changing one
                // of them reconfigures both sessions.
                if (key != null)
                {
                    // The DWORD values come back as strings and are compared as text, so only "0"
                    // and "1" select a connection.
                    sTracingWebserver = key.GetValue("QueueWebserver", "1").ToString();
                    sTracingPipe = key.GetValue("LogPipe", "0").ToString();
                    sTracingFile = key.GetValue("LogFile", "1").ToString();
                    sTracingLevel = key.GetValue("LogLevel", "4").ToString();
                }
                //Wenn die Einstellungen geändert wurden, SmartInspect-Session anpassen
                if ((sTracingWebserver != TracingWebserver)
                    || (sTracingPipe != TracingPipe)
                    || (sTracingFile != TracingFile)
                    || (sTracingLevel != TracingLevel))
                {
                    //Anpassungen speichern
                    TracingWebserver = sTracingWebserver;
                    // Remembering the applied values makes later ticks skip reconfiguration until
                    // the registry actually changes.
                    TracingPipe = sTracingPipe;
                    TracingFile = sTracingFile;
                    TracingLevel = sTracingLevel;
                    //Einstellungen in Registry speichern
                    if (key != null)
                    {
                        // Writing the values back creates missing entries with the current values
                        // as DWORDs. A value that is no number stops the writing, not the settings
                        // below.
                        try
                        {
                            key.SetValue("QueueWebserver", TracingWebserver, RegistryValueKind.DWord);
                            key.SetValue("LogPipe", TracingPipe, RegistryValueKind.DWord);
                            key.SetValue("LogFile", TracingFile, RegistryValueKind.DWord);
                            key.SetValue("LogLevel", TracingLevel, RegistryValueKind.DWord);
                        }
                        catch (Exception ex)
                        {
                            Gurock.SmartInspect.SiAuto.Main.LogException("QueueWebserver::Tracing:Constructor", ex);
                        }
                    }
                    //Wenn Tracing für den Webserver gesetzt ist, soll geloggt werden
                    if (TracingWebserver == "1")
                    {
                        //Verbindung herstellen
                        //Wenn Pipe gesetzt ist und File nicht, nur an Pipe verbinden
                        if ((TracingPipe == "1") && (TracingFile == "0"))
                        {
                            // TCP alone connects to a viewer on localhost and retries every 15
                            // seconds.
                            WebserverInspector.Connections =
                                "tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                        }
                        else if ((TracingPipe == "0") && (TracingFile == "1"))
                            //Wenn Pipe nicht gesetzt ist und File schon, nur an File verbinden
                        {
                            // This uses a separate file, VelvodexQueueWebserver.sil, in the same
                            // Traces folder, rotating over 10 parts of 20480 KB.
                            WebserverInspector.Connections = "file(filename=" +
                                                             Path.Combine(
                                                                 new
                                                                     FileInfo(
                                                                     Assembly.GetExecutingAssembly().Location)
                                                                     .DirectoryName,
                                                                 @"Traces\VelvodexQueueWebserver.sil") +
                                                             ", maxparts=10, maxsize=20480, append=true)";
                        }
                        else if ((TracingPipe == "1") && (TracingFile == "1"))
                            //Wenn beide Gesetzt sind, an File und Pipe verbinden
                        {
                            // With both flags set, the file sink and the TCP sink are used
                            // together.
                            WebserverInspector.Connections = "file(filename=" +
                                                             Path.Combine(
                                                                 new
                                                                     FileInfo(
                                                                     Assembly.GetExecutingAssembly().Location)
                                                                     .DirectoryName,
                                                                 @"Traces\VelvodexQueueWebserver.sil") +
                                                             ", maxparts=10, maxsize=20480, append=true), tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                        }
                        //Session initialisieren
                        WebserverInspector.AppName = "valdaNo Call Queue Controller for VelvodexWare";
                        // Calls that give no level log at Debug and are therefore shown only at
                        // LogLevel "6".
                        WebserverInspector.DefaultLevel = Level.Debug;
                        WebserverInspector.Resolution = ClockResolution.High;
                        //Loglevel für diese Session setzen
                        switch (TracingLevel)
                        {
                            // "0" to "6" maps to Control through Debug; an unknown value leaves
                            // the earlier level in place.
                            case "0":
                                WebserverInspector.Level = Level.Control;
                                break;
                            case "1":
                                WebserverInspector.Level = Level.Fatal;
                                break;
                            case "2":
                                WebserverInspector.Level = Level.Error;
                                break;
                            case "3":
                                WebserverInspector.Level = Level.Warning;
                                break;
                            case "4":
                                WebserverInspector.Level = Level.Message;
                                break;
                            case "5":
                                WebserverInspector.Level = Level.Verbose;
                                break;
                            case "6":
                                WebserverInspector.Level = Level.Debug;
                                break;
                        }
                        //SmartInspect Session einschalten
                        WebserverInspector.Enabled = true;
                    }
                    else
                    {
                        //Wenn Tracing nicht gesetzt ist, Tracing abschalten
                        WebserverInspector.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are reported through SiAuto, which does not depend on the configuration
                // that just failed.
                Gurock.SmartInspect.SiAuto.Si.Connections = "tcp(host=\"localhost\", reconnect=true, reconnect.interval=15s)";
                Gurock.SmartInspect.SiAuto.Main.LogException("QueueWebserver::Tracing:Constructor", ex);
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
