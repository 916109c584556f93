/*
 * Holds process-wide shared state for the queue controller: version and service account fields, a
 * page refresh timeout read from the registry, the list of live scripting engines, report property
 * maps, performance counters with running totals, and a fixed culture. The static constructor runs
 * once before first use. It reads the refresh timeout from the local machine registry and keeps
 * the default of 2 when the key is absent or the value cannot be parsed. ExtractLocalFile compares
 * an embedded resource with a file on disk by MD5 hash and rewrites the file only when it is
 * missing or differs.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using System.Drawing;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Resources;
using Microsoft.Win32;
using Gurock.SmartInspect;

using IpPbxSrv;

namespace PriviTro
{
    public static class Globals
    {
        #region Version Numbers

        public  static  Version     AssemblyVersion;
        public  static  String      FileVersion;
        public  static  Version     ProductVersion;

        #endregion

        #region Service Account

        public  static  string              ServiceAccount      = string.Empty;
        public  static  SecurityIdentifier  ServiceAccountSID;
        public  static  string              ServiceUsername     = string.Empty;
        public  static  string              ServiceDomain       = string.Empty;
        public  static  string              ServicePassword     = string.Empty;

        #endregion

        /// <summary>
        /// Each member is a distinct bit, so states can be OR-combined and tested with a mask; for
        /// example Queued | Connected is 0x03. A new member needs the next unused bit, 0x100.
        /// </summary>
        [Flags]
        public enum QueueCallType
        {
            Queued              = 0x00000001,
            Connected           = 0x00000002,
            Disconnected        = 0x00000004,
            Lost                = 0x00000008,
            Aborted             = 0x00000010,
            Voicemail           = 0x00000020,
            VoicemailFinished   = 0x00000040,
            Callback            = 0x00000080
        }

        #region Report Globals
        
        /// <summary>
        /// The field is readonly but the nested dictionaries it holds are mutable and shared by
        /// every user of Globals, and nothing here synchronizes access to them.
        /// </summary>
        public  static readonly Dictionary<string, Dictionary<string, object>>  ReportProperties    = new Dictionary<string, Dictionary<string, object>>();

        #endregion

        #region Refresh Timeout

        /// <summary>
        /// Starts at 2 and is changed only by the static constructor below, which is the one place
        /// a static readonly field may be reassigned.
        /// </summary>
        public  static readonly int RefreshPageTimeout  = 2;

        #endregion

        #region Other Globals

        /// <summary>
        /// QueueControllerClass finds engines here by their script object while holding a lock on
        /// this list, so other code touching the list should take the same lock.
        /// </summary>
        public  static readonly List<ScriptingEngine>                       ScriptingEngines    = new List<ScriptingEngine>();
        public  static readonly Dictionary<ScriptingEngine, DateTime>       ScriptingEnginesGC  = new Dictionary<ScriptingEngine, DateTime>();

        public enum FilterType
        {
            None    = 0,
            Group   = 1,
            User    = 2,
            NoGroup = 3,
            NoUser  = 4,
            LoggedOn    = 5,
            LoggedOff   = 6,
            LoggedOnAndOff  = 7,
            All         = 8,
            Sorted      = 9
        }

        public enum CallType
        {
            Internal        = 0, 
            Incoming        = 1,
            Outgoing        = 2,
            All             = 3
        }

        public enum PhoneCallEntryActions
        {
            Remove          = 0, 
            Change          = 1
        }

        #endregion

        #region Culture

        /// <summary>
        /// A fixed British English culture, so dates and numbers formatted with it do not depend on
        /// the machine's regional settings.
        /// </summary>
        public static CultureInfo Culture   = CultureInfo.GetCultureInfo("en-GB");

        #endregion
        
        #region Performance Counters
        
        public static PerformanceCounter    PerfCounterQueuesCount;
        public static PerformanceCounter    PerfCounterLicensedQueuesCount;

        /// <summary>
        /// Each PerformanceCounter is paired with an int running total. The counters are not
        /// created here and stay null until some code assigns them.
        /// </summary>
        public static PerformanceCounter    PerfCounterCallsCount;
        public static int                   PerfCounterAllCallsCount                = 0;

        public static PerformanceCounter    PerfCounterCallsQueuedCount;
        public static int                   PerfCounterAllCallsQueuedCount          = 0;

        public static PerformanceCounter    PerfCounterCallsConnectedCount;
        public static int                   PerfCounterAllCallsConnectedCount       = 0;

        public static PerformanceCounter    PerfCounterCallsLostCount;
        public static int                   PerfCounterAllCallsLostCount            = 0;

        public static PerformanceCounter    PerfCounterCallsCallbackCount;
        public static int                   PerfCounterAllCallsCallbackCount        = 0;

        public static PerformanceCounter    PerfCounterCallsVoicemailCount;
        public static int                   PerfCounterAllCallsVoicemailCount       = 0;

        #endregion

        #region Constructor
        
        /// <summary>
        /// Runs once, on first access to any Globals member. Any failure to open or read the
        /// registry is logged and the timeout keeps its default of 2.
        /// </summary>
        static Globals()
        {
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::Globals:Constructor");
            try
            {
                // get global timeout value for refreshing a queue page
                RegistryKey Key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Call Queue Controller for VelvodexWare");
                // If the key is missing, nothing changes. Otherwise the value is read with a
                // fallback of 2 and then parsed. A stored 5 sets the timeout to 5. A non-numeric
                // value makes TryParse write 0 to the field, so the field is reset to 2.
                if (Key != null)
                    if (!Int32.TryParse(Key.GetValue("CallQueueReloadTimeout", 2).ToString(), out Globals.RefreshPageTimeout))
                        Globals.RefreshPageTimeout = 2;
            }
            catch (Exception Exception)
            {
                Tracing.Controller.LogException("QueueController::Globals:Constructor", Exception);
            }
            finally
            {
                Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::Globals:Constructor");
            }
        }

        #endregion

        #region Additional Code

        /// <summary>
        /// Keeps LocalFile in step with the resource named ResourceFileName. The resource is turned
        /// into bytes if it is a byte array, Bitmap or Icon, and any other type counts as not
        /// found. The bytes are written to disk when the file is missing or its MD5 hash differs.
        /// All exceptions are logged and swallowed, so the caller gets no signal of whether a write
        /// happened.
        /// </summary>
        public static void ExtractLocalFile(ResourceManager ResourceManager, string LocalFile, string ResourceFileName)
        {
            try
            {
                string  LocalFileHash       = string.Empty; 
                string  ResourceFileHash    = string.Empty;

                bool    LocalFileExists     = false; 
                bool    ResourceFileExists  = false;

                // Get Hashvalue of local file object
                if (File.Exists(LocalFile))
                {
                    FileStream  FileStream          = File.OpenRead(LocalFile);
                    MD5         MD5Hash             = new MD5CryptoServiceProvider();
                    byte[]      LocalMD5HashArray   = MD5Hash.ComputeHash(FileStream);
                    // Both hashes get the same prefix and dash-separated hex format, so a plain
                    // string comparison decides whether the contents match.
                    LocalFileHash = "MD5:" + BitConverter.ToString(LocalMD5HashArray);
                    FileStream.Close();

                    Tracing.Controller.LogString(Level.Verbose, "QueueController::Globals:ExtractLocalFile:File hash", LocalFileHash);
                    LocalFileExists = true;
                }
                
                // Get Hashvalue of file object in resource
                ResourceManager.IgnoreCase  = true;
                // The IgnoreCase setting just above is made on the caller's own ResourceManager,
                // so it also affects the caller's later lookups. A missing resource yields null
                // here.
                Object          FileObject  = ResourceManager.GetObject(ResourceFileName);
                byte[]          FileArray   = null;

                // Bitmap and Icon resources pass through Converters before hashing, and those
                // converted bytes are the ones written to disk.
                if (FileObject != null && FileObject is byte[])
                { FileArray = (byte[])FileObject; }
                else
                if (FileObject != null && FileObject is Bitmap)
                { FileArray = Converters.ImageToByteArray((Bitmap)FileObject); }
                else
                if (FileObject != null && FileObject is Icon)
                { FileArray = Converters.IconToByteArray((Icon)FileObject); }

                if (FileArray != null)
                {
                    MD5     MD5Hash                 = new MD5CryptoServiceProvider();
                    byte[]  ResourceMD5HashArray    = MD5Hash.ComputeHash(FileArray);
                    ResourceFileHash = "MD5:" + BitConverter.ToString(ResourceMD5HashArray);

                    Tracing.Controller.LogString(Level.Verbose, "QueueController::Globals:ExtractLocalFile:Resource hash", ResourceFileHash);
                    ResourceFileExists = true;
                }

                /// Extract file if local does not file exist and ressource does exist
                if (!LocalFileExists && ResourceFileExists != false)
                {
                    // The else-if order matters. A missing file with a present resource is
                    // written, then a differing hash is written, then a missing resource returns.
                    // Only the final branch means both exist with equal hashes.
                    Tracing.Controller.LogString(Level.Message, "QueueController::Globals:ExtractLocalFile:Local file missing, extracting file", LocalFile);
                    File.WriteAllBytes(LocalFile, FileArray);
                }
                else
                /// Extract file if local file differs from ressource
                if (LocalFileExists  && ResourceFileExists != false && LocalFileHash != ResourceFileHash)
                {
                    Tracing.Controller.LogString(Level.Message, "QueueController::Globals:ExtractLocalFile:Local file differs from resource file, extracting file", LocalFile);
                    File.WriteAllBytes(LocalFile, FileArray);
                }
                else
                /// Skip if ressource does not exist
                if (ResourceFileExists == false)
                { 
                    Tracing.Controller.LogString(Level.Message, "QueueController::Globals:ExtractLocalFile:Resource not found", LocalFile);
                    // This branch is reached whenever the resource is absent, whether or not the
                    // local file exists, so an existing file is then left untouched.
                    return;
                }
                else
                /// Skip if local is equal to ressource
                {
                    Tracing.Controller.LogString(Level.Message, "QueueController::Globals:ExtractLocalFile:File is already recent", LocalFile);
                }
            }
            catch (Exception Exception)
            {
                Tracing.Controller.LogException("QueueController::Globals:ExtractLocalFile:Error extracting file", Exception);
            }
        }

        #endregion
    }
}
