/*
 * Sets up SmartInspect logging for eight named channels, each with its own SmartInspect instance
 * holding one session. A static constructor builds the instances and applies settings from a
 * registry key once. It then attaches one shared log-entry handler to six of the instances and
 * starts a two-second timer. The timer re-reads the same key and applies the settings again only
 * when a value has changed. The handler copies error entries, debug entries and entries with
 * certain title prefixes into the Exceptions, Debug and CDSClient channels, and Dispose stops the
 * timer and releases the instances.
 */
using System;
using System.Data;
using System.Collections;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Timers;
using System.ServiceProcess;
using System.Threading;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using Microsoft.Win32;
using Gurock.SmartInspect;
using System.Linq.Expressions;

namespace PriviTro
{
	/// <summary>
	/// Being static, its constructor runs once, on the first access to any member, so a caller's
	/// first use of a public session triggers the whole setup.
	/// </summary>
	public static class Tracing
	{
		// SmartInspect logging
		private static readonly SmartInspect InspectorController;
		private static readonly SmartInspect InspectorWebserver;
		private static readonly SmartInspect InspectorScripting;
		private static readonly SmartInspect InspectorScriptingEngine;
		private static readonly SmartInspect InspectorExceptions;
		private static readonly SmartInspect InspectorDebug;
		private static readonly SmartInspect InspectorWatchDog;
		private static readonly SmartInspect InspectorCDSClient;

		// SmartInspect sessions
		public static Session Controller;
		public static Session Webserver;
		public static Session Scripting;
		public static Session ScriptingEngine;
		private static Session Exceptions;
		public static Session Debug;
		public static Session WatchDog;
		public static Session CDSClient;

		/// <summary>
		/// These hold the last applied registry values as strings, so InitTracing can compare fresh
		/// reads against them and skip work when nothing changed; starting empty means the first
		/// read normally differs.
		/// </summary>
		static string TracingController = string.Empty;
		static string TracingWebserver = string.Empty;
		static string TracingScripting = string.Empty;
		static string TracingScriptingEngine = string.Empty;
		static string TracingPipe = string.Empty;
		static string TracingFile = string.Empty;
		static string TracingLevel = string.Empty;

		/// <summary>
		/// Readonly because it is created only in the static constructor; Dispose stops and
		/// disposes it.
		/// </summary>
		static readonly System.Timers.Timer TracingTimer;

		/// <summary>
		/// Ensures the clear-all commands are sent only for the first applied configuration, not
		/// after each later change.
		/// </summary>
		static bool Cleared = false;

		static Tracing()
		{
			// Every instance gets DefaultLevel Debug, so session calls made without an explicit
			// level log at Debug and are kept only when the threshold set in InitTracing is "6".
			InspectorController = new SmartInspect(Application.ProductName);
			InspectorController.DefaultLevel = Level.Debug;
			InspectorController.Resolution = ClockResolution.High;
			Controller = InspectorController.AddSession("Controller");

			InspectorWebserver = new SmartInspect(Application.ProductName);
			InspectorWebserver.DefaultLevel = Level.Debug;
			InspectorWebserver.Resolution = ClockResolution.High;
			Webserver = InspectorWebserver.AddSession("Webserver");

			InspectorScripting = new SmartInspect(Application.ProductName);
			InspectorScripting.DefaultLevel = Level.Debug;
			InspectorScripting.Resolution = ClockResolution.High;
			Scripting = InspectorScripting.AddSession("Scripting");

			InspectorScriptingEngine = new SmartInspect(Application.ProductName);
			InspectorScriptingEngine.DefaultLevel = Level.Debug;
			InspectorScriptingEngine.Resolution = ClockResolution.High;
			ScriptingEngine = InspectorScriptingEngine.AddSession("ScriptingEngine");

			InspectorExceptions = new SmartInspect(Application.ProductName);
			InspectorExceptions.DefaultLevel = Level.Debug;
			InspectorExceptions.Resolution = ClockResolution.High;
			Exceptions = InspectorExceptions.AddSession("Exceptions");
			
			InspectorDebug = new SmartInspect(Application.ProductName);
			InspectorDebug.DefaultLevel = Level.Debug;
			InspectorDebug.Resolution = ClockResolution.High;
			Debug = InspectorDebug.AddSession("Debug");

			InspectorWatchDog = new SmartInspect(Application.ProductName);
			InspectorWatchDog.DefaultLevel = Level.Debug;
			InspectorWatchDog.Resolution = ClockResolution.High;
			WatchDog = InspectorWatchDog.AddSession("WatchDog");

			InspectorCDSClient = new SmartInspect(Application.ProductName);
			InspectorCDSClient.DefaultLevel = Level.Debug;
			InspectorCDSClient.Resolution = ClockResolution.High;
			CDSClient = InspectorCDSClient.AddSession("CDSClient");
			
			// Configuration is applied before the handler is attached and the timer starts, so
			// connections and levels exist before any copying or polling begins.
			InitTracing();

			// Exceptions and Debug are not subscribed, so copies sent into them do not come back
			// through the handler; CDSClient is subscribed and relies on the session-name checks
			// in the handler to stop copies from being re-copied.
			InspectorController.LogEntry += Inspector_LogEntry;
			InspectorWebserver.LogEntry += Inspector_LogEntry;
			InspectorScripting.LogEntry += Inspector_LogEntry;
			InspectorScriptingEngine.LogEntry += Inspector_LogEntry;
			InspectorCDSClient.LogEntry += Inspector_LogEntry;
			InspectorWatchDog.LogEntry += Inspector_LogEntry;

			TracingTimer = new System.Timers.Timer();
			// Interval in milliseconds, so registry changes take effect within about two seconds
			// without a restart.
			TracingTimer.Interval = 2000;
			TracingTimer.Elapsed += TracingTimer_Timer;
			TracingTimer.Start();
		}

		/// <summary>
		/// Runs on a thread-pool thread because it is a System.Timers.Timer handler.
		/// </summary>
		private static void TracingTimer_Timer(object sender, ElapsedEventArgs e)
		{
			// Stopping first keeps further ticks from being raised while the registry is read and
			// the instances are reconfigured; Start then schedules the next tick two seconds after
			// this one finishes.
			TracingTimer.Stop();
			
			InitTracing();
			
			TracingTimer.Start();
		}

		/// <summary>
		/// Reads the tracing switches, compares them with the cached values and, only on a change,
		/// writes them back, sets levels, connections and enabled flags, and on the first change
		/// clears the viewers.
		/// </summary>
		private static void InitTracing()
		{
			// Defaults used when the key can't be opened or a value is missing: the four queue
			// channels on, file output on, pipe off, level "4".
			string queueController = "1";
			string queueWeb = "1";
			string queueScripting = "1";
			string queueScriptingEngine = "1";
			string logPipe = "0";
			string logFile = "1";
			string logLevel = "4";

			try
			{
				using RegistryKey sKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\valdaNo\Call Queue Controller for VelvodexWare\Tracing");
				// CreateSubKey opens the key or creates it under HKLM; if that throws, for example
				// without write access, the outer catch handles it and the cached values stay as
				// they were.
				if (sKey != null)
				{
					// GetValue's second argument is returned only when the value name is absent; a
					// DWORD is read as an int and turned into a string, so a stored 1 compares
					// equal to "1".
					queueController = sKey.GetValue("QueueController", "1").ToString();
					queueWeb = sKey.GetValue("QueueWebserver", "1").ToString();
					queueScripting = sKey.GetValue("QueueScripting", "1").ToString();
					queueScriptingEngine = sKey.GetValue("QueueScriptingEngine", "1").ToString();
					logPipe = sKey.GetValue("LogPipe", "0").ToString();
					logFile = sKey.GetValue("LogFile", "1").ToString();
					logLevel = sKey.GetValue("LogLevel", "4").ToString();
				}

				// Any one of the seven values differing triggers a full reapply of all settings;
				// for example, changing only LogLevel from "4" to "5" still rebuilds every
				// connection string.
				if (logPipe != TracingPipe || logFile != TracingFile || logLevel != TracingLevel || queueController != TracingController || queueScripting != TracingScripting || queueScriptingEngine != TracingScriptingEngine || queueWeb != TracingWebserver)
				{
					TracingController = queueController;
					TracingWebserver = queueWeb;
					TracingScripting = queueScripting;
					TracingScriptingEngine = queueScriptingEngine;
					TracingPipe = logPipe;
					TracingFile = logFile;
					TracingLevel = logLevel;

					// The values are written back as DWORDs, so defaults for missing values show
					// up in the registry. A value that is no number stops the writing, not the
					// settings below.
					if (sKey != null)
					{
						try
						{
							sKey.SetValue("QueueController", TracingController, RegistryValueKind.DWord);
							sKey.SetValue("QueueWebserver", TracingWebserver, RegistryValueKind.DWord);
							sKey.SetValue("QueueScripting", TracingScripting, RegistryValueKind.DWord);
							sKey.SetValue("QueueScriptingEngine", TracingScriptingEngine, RegistryValueKind.DWord);
							sKey.SetValue("LogPipe", TracingPipe, RegistryValueKind.DWord);
							sKey.SetValue("LogFile", TracingFile, RegistryValueKind.DWord);
							sKey.SetValue("LogLevel", TracingLevel, RegistryValueKind.DWord);
						}
						catch (Exception ex)
						{
							SiAuto.Main.LogException("QueueController::Tracing:Constructor", ex);
						}
					}

					// This threshold is set only on the Controller, Webserver, Scripting and
					// ScriptingEngine instances. With the library's order from Debug up to
					// Control, the default "4" (Message) keeps Message, Warning, Error, Fatal and
					// Control entries and drops Verbose and Debug ones. A value outside "0" to "6"
					// matches no case, so the previous thresholds stay.
					switch (TracingLevel)
					{
						case "0":
							InspectorController.Level = Level.Control;
							InspectorWebserver.Level = Level.Control;
							InspectorScripting.Level = Level.Control;
							InspectorScriptingEngine.Level = Level.Control;
							break;
						case "1":
							InspectorController.Level = Level.Fatal;
							InspectorWebserver.Level = Level.Fatal;
							InspectorScripting.Level = Level.Fatal;
							InspectorScriptingEngine.Level = Level.Fatal;
							break;
						case "2":
							InspectorController.Level = Level.Error;
							InspectorWebserver.Level = Level.Error;
							InspectorScripting.Level = Level.Error;
							InspectorScriptingEngine.Level = Level.Error;
							break;
						case "3":
							InspectorController.Level = Level.Warning;
							InspectorWebserver.Level = Level.Warning;
							InspectorScripting.Level = Level.Warning;
							InspectorScriptingEngine.Level = Level.Warning;
							break;
						case "4":
							InspectorController.Level = Level.Message;
							InspectorWebserver.Level = Level.Message;
							InspectorScripting.Level = Level.Message;
							InspectorScriptingEngine.Level = Level.Message;
							break;
						case "5":
							InspectorController.Level = Level.Verbose;
							InspectorWebserver.Level = Level.Verbose;
							InspectorScripting.Level = Level.Verbose;
							InspectorScriptingEngine.Level = Level.Verbose;
							break;
						case "6":
							InspectorController.Level = Level.Debug;
							InspectorWebserver.Level = Level.Debug;
							InspectorScripting.Level = Level.Debug;
							InspectorScriptingEngine.Level = Level.Debug;
							break;
					}

					// Each queue channel follows the same pattern: switch "1" enables it, and the
					// pipe and file switches choose one of three connection strings.
					if (TracingController == "1")
					{
						// Only the exact strings "0" and "1" are matched here; for example, pipe
						// "1" with file "2" matches no branch, so Connections is not assigned
						// before Enabled is set.
						if (TracingPipe == "1" && TracingFile == "0")
						{
							InspectorController.Connections =
									@"pipe(reconnect=true, reconnect.interval=10)";
						}
						else if (TracingPipe == "0" && TracingFile == "1")
						{

							// The trace file lives in a Traces folder under the application's
							// startup directory; append=false starts the file fresh when the
							// connection opens, and maxsize sets the library's size limit for it.
							InspectorController.Connections =
									@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\PriviTro.sil") + @""", maxsize=20480, append=false)";
						}
						else if (TracingPipe == "1" && TracingFile == "1")
						{
							// With both switches on, the connection string lists a file target and
							// a pipe target separated by a comma, so each entry goes to both.
							InspectorController.Connections =
									@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\PriviTro.sil") + @""", maxsize=20480, append=false), " +
									@"pipe(reconnect=true, reconnect.interval=10)";
						}

						InspectorController.Enabled = true;
					}
					else
					{
						InspectorController.Enabled = false;
					}

					if (TracingWebserver == "1")
					{
						if (TracingPipe == "1" && TracingFile == "0")
						{
							InspectorWebserver.Connections =
									@"pipe(reconnect=true, reconnect.interval=10)";
						}
						else if (TracingPipe == "0" && TracingFile == "1")
						{

							InspectorWebserver.Connections =
									@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueWebserver.sil") + @""", maxsize=20480, append=false)";
						}
						else if (TracingPipe == "1" && TracingFile == "1")
						{
							InspectorWebserver.Connections =
									@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueWebserver.sil") + @""", maxsize=20480, append=false), " +
									@"pipe(reconnect=true, reconnect.interval=10)";
						}

						InspectorWebserver.Enabled = true;
					}
					else
					{
						InspectorWebserver.Enabled = false;
					}

					if (TracingScripting == "1")
					{
						if (TracingPipe == "1" && TracingFile == "0")
						{
							InspectorScripting.Connections =
									@"pipe(reconnect=true, reconnect.interval=10)";
						}
						else if (TracingPipe == "0" && TracingFile == "1")
						{

							InspectorScripting.Connections =
									@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueScripting.sil") + @""", maxsize=20480, append=false)";
						}
						else if (TracingPipe == "1" && TracingFile == "1")
						{
							InspectorScripting.Connections =
									@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueScripting.sil") + @""", maxsize=20480, append=false), " +
									@"pipe(reconnect=true, reconnect.interval=10)";
						}

						InspectorScripting.Enabled = true;
					}
					else
					{
						InspectorScripting.Enabled = false;
					}

					if (TracingScriptingEngine == "1")
					{
						if (TracingPipe == "1" && TracingFile == "0")
						{
							InspectorScriptingEngine.Connections =
									@"pipe(reconnect=true, reconnect.interval=10)";
						}
						else if (TracingPipe == "0" && TracingFile == "1")
						{

							InspectorScriptingEngine.Connections =
									@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueScriptingEngine.sil") + @""", maxsize=20480, append=false)";
						}
						else if (TracingPipe == "1" && TracingFile == "1")
						{
							InspectorScriptingEngine.Connections =
									@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueScriptingEngine.sil") + @""", maxsize=20480, append=false), " +
									@"pipe(reconnect=true, reconnect.interval=10)";
						}

						InspectorScriptingEngine.Enabled = true;
					}
					else
					{
						InspectorScriptingEngine.Enabled = false;
					}

					// These four channels ignore the registry switches: each always writes to its
					// own file and is enabled again whenever a change is applied.
					InspectorCDSClient.Connections =
						@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueCDSClient.sil") + @""", maxsize=20480, append=false)";

					InspectorCDSClient.Enabled = true;

					InspectorWatchDog.Connections =
							@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueWatchdog.sil") + @""", maxsize=20480, append=false)";

					InspectorWatchDog.Enabled = true;

					InspectorExceptions.Connections = 
							@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueExceptions.sil") + @""", maxsize=20480, append=false)";

					InspectorExceptions.Enabled = true;

					InspectorDebug.Connections =
							@"file(filename=""" + Path.Combine(Application.StartupPath, @"Traces\VelvodexQueueDebug.sil") + @""", maxsize=20480, append=false)";

					InspectorDebug.Enabled = true;

					// ClearAll sends the library's clear-all command for each of the four queue
					// sessions, resetting the viewer content tied to them at startup.
					if (!Cleared)
					{
						Controller.ClearAll();
						Webserver.ClearAll();
						Scripting.ClearAll();
						ScriptingEngine.ClearAll();
						Cleared = true;
					}
				}
			}
			catch (Exception ex)
			{
				// If configuration fails, the error goes to the library's default instance over a
				// pipe and also to the Windows event log, unless that refuses it (e.g. an event
				// source that can't be created without admin rights).
				SiAuto.Si.Connections = @"pipe(reconnect=true, reconnect.interval=10)";
				// The method name in the title is only a label for the entry; this runs on every
				// failed read or apply, including timer ticks.
				SiAuto.Main.LogException("QueueController::Tracing:Constructor", ex);
				try
				{
					EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Warning);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Shared handler for the six subscribed instances; every entry they send passes through
		/// here, and a single entry can be copied to several channels.
		/// </summary>
		private static void Inspector_LogEntry(object sender, LogEntryEventArgs e)
		{
			// Any failure while copying is logged to Exceptions instead of escaping into the
			// logging call that raised the event.
			try
			{
				// The session-name check keeps an entry from being copied into its own channel.
				// CDSClient holds only copies, which their own channel has copied already.
				if (e.LogEntry.LogEntryType == LogEntryType.Error && e.LogEntry.SessionName != "Exceptions" && e.LogEntry.SessionName != "CDSClient")
				{
					// Copies are sent at Level.Message with the original title, type, viewer and
					// data, so only the channel and level differ from the source entry.
					Exceptions.SendCustomLogEntry(Level.Message, e.LogEntry.Title, e.LogEntry.LogEntryType, e.LogEntry.ViewerId, e.LogEntry.Data);
				}

				if (e.LogEntry.LogEntryType == LogEntryType.Debug && e.LogEntry.SessionName != "Debug" && e.LogEntry.SessionName != "CDSClient")
				{
					Debug.SendCustomLogEntry(Level.Message, e.LogEntry.Title, e.LogEntry.LogEntryType, e.LogEntry.ViewerId, e.LogEntry.Data);
				}

				// Example: an error titled "QueueController::CDSCache..." from Controller goes to
				// Exceptions here and to CDSClient below; when CDSClient sends its copy, the
				// handler runs again, but the session name is "CDSClient", so no further copies
				// are made.
				if (e.LogEntry.Title.StartsWith("QueueController::CDSCache") && e.LogEntry.SessionName != "CDSClient")
				{
					CDSClient.SendCustomLogEntry(Level.Message, e.LogEntry.Title, e.LogEntry.LogEntryType, e.LogEntry.ViewerId, e.LogEntry.Data);
				}

				if (e.LogEntry.Title.StartsWith("QueueController::Globals:AddRemoveUserToOrFromGroup") && e.LogEntry.SessionName != "CDSClient")
				{
					CDSClient.SendCustomLogEntry(Level.Message, e.LogEntry.Title, e.LogEntry.LogEntryType, e.LogEntry.ViewerId, e.LogEntry.Data);
				}

				if (e.LogEntry.Title.StartsWith("QueueController::Globals:AddRemoveUserToOrFromAllGroups") && e.LogEntry.SessionName != "CDSClient")
				{
					CDSClient.SendCustomLogEntry(Level.Message, e.LogEntry.Title, e.LogEntry.LogEntryType, e.LogEntry.ViewerId, e.LogEntry.Data);
				}
			}
			catch (Exception ex)
			{
				Exceptions.LogException("QueueController::Tracing:CopyLogEntry", ex);
			}
		}

		/// <summary>
		/// Meant to be called once at shutdown; it stops the timer before disposing anything, so a
		/// tick cannot reconfigure an instance that has already been disposed.
		/// </summary>
		public static void Dispose()
		{
			try
			{
				// The null checks guard against a timer that does not exist.
				if (TracingTimer != null)
				{
					TracingTimer.Stop();
				}
				if (TracingTimer != null)
				{
					TracingTimer.Dispose();
				}
				// Setting the public session fields to null makes later logging through them fail
				// with a null reference instead of writing through a disposed instance.
				if (Controller != null)
				{
					Controller = null;
				}
				if (Webserver != null)
				{
					Webserver = null;
				}
				if (Scripting != null)
				{
					Scripting = null;
				}
				if (ScriptingEngine != null)
				{
					ScriptingEngine = null;
				}
				if (Exceptions != null)
				{
					Exceptions = null;
				}
				if (Debug != null)
				{
					Debug = null;
				}
				if (WatchDog != null)
				{
					WatchDog = null;
				}
				if (CDSClient != null)
				{
					CDSClient = null;
				}
				// The instances are disposed after the timer is stopped; the outer catch swallows
				// any error, and a throw here skips the disposals that follow it.
				if (InspectorController != null)
				{
					InspectorController.Dispose();
				}
				if (InspectorWebserver != null)
				{
					InspectorWebserver.Dispose();
				}
				if (InspectorScripting != null)
				{
					InspectorScripting.Dispose();
				}
				if (InspectorScriptingEngine != null)
				{
					InspectorScriptingEngine.Dispose();
				}
				if (InspectorExceptions != null)
				{
					InspectorExceptions.Dispose();
				}
				if (InspectorDebug != null)
				{
					InspectorDebug.Dispose();
				}
				if (InspectorWatchDog != null)
				{
					InspectorWatchDog.Dispose();
				}
				if (InspectorCDSClient != null)
				{
					InspectorCDSClient.Dispose();
				}
			}
			catch { }
		}
	}
}
