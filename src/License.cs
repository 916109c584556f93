/*
 * Works out which license mode the queue controller runs in, and the licensed version, type and
 * queue count, and publishes them through public static fields. The static constructor watches the
 * startup folder for .dat files, and any change there reruns Init. Init clears earlier license
 * errors, calls CheckLicense and reports the resulting Mode to the trace log, the Windows event
 * log and the error list. CheckLicense gathers machine facts, then initialises the native
 * licensing DLL, loads the key file and checks volume, edition, version and type. If no registered
 * key file is found, it falls back to CheckEvaluation. State persists across reruns, so any field
 * a run does not assign keeps its value from the previous run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Gurock.SmartInspect;
using Microsoft.Win32;

namespace PriviTro
{
    /// <summary>
    /// Checks the product license and keeps the licensed mode and limits.
    /// </summary>
    public static class License
    {
        /// <summary>
        /// Used in three places: logged, passed to StartUp as the application id, and used as the
        /// base name of the key file looked up in the startup folder.
        /// </summary>
        private const string ApplicationName = "valdaNo Call Queue Controller for VelvodexWare";
        /// <summary>
        /// Length of the evaluation period in whole days. CheckEvaluation compares it with the
        /// truncated day count since InstalledDate, and it is also added to InstalledDate to give
        /// ExpirationDate.
        /// </summary>
        private const int EvaluationDays = 30;

        /// <summary>
        /// Created once with the class and never disposed. Its events come in on thread-pool
        /// threads, so Init can run at the same time as other code that reads these fields.
        /// </summary>
        private static readonly FileSystemWatcher LicenseFileWatcher = new FileSystemWatcher();

        /// <summary>
        /// Stays Invalid until CheckLicense assigns a value. Every early exit in CheckLicense sets
        /// it before returning, and Init's switch reads it straight afterwards.
        /// </summary>
        public static LicenseType Mode = LicenseType.Invalid;
        /// <summary>
        /// Default licensed version. A run in which the primary license text has no "Version:"
        /// marker also yields "2.20".
        /// </summary>
        public static Version LicensedVersion = new Version("2.20");
        /// <summary>
        /// Default system type. CheckLicense overwrites it only when one of the two registry keys
        /// it probes exists.
        /// </summary>
        public static string InstalledVersionType = "VelvodexWare";
        public static string LicensedVersionType = "VelvodexWare";
        /// <summary>
        /// Filled from GetUserData(9) on the registered path only. It stays empty on the evaluation
        /// and override paths.
        /// </summary>
        public static string LicensedKey = string.Empty;
        /// <summary>
        /// Zero until a registered license provides queue information. The evaluation path resets
        /// it to 0, and the override path leaves it unchanged.
        /// </summary>
        public static int LicensedQueues;
        /// <summary>
        /// These three are copied from Globals once, when the class is initialised. A later change
        /// to Globals is not seen here.
        /// </summary>
        public static Version InstalledProductVersion = Globals.ProductVersion;
        public static Version InstalledAssemblyVersion = Globals.AssemblyVersion;
        public static string InstalledFileVersion = Globals.FileVersion;
        /// <summary>
        /// Formatted as upper-case hex with a dash after four digits. It stays empty, or keeps the
        /// previous run's value, when reading or formatting the serial fails.
        /// </summary>
        public static string InstalledVolumeID = string.Empty;
        /// <summary>
        /// Host name, with the domain appended only when one is configured.
        /// </summary>
        public static string InstalledDNSServerName = string.Empty;
        /// <summary>
        /// Set by parsing the DLL's install date. A failed parse leaves it at DateTime.MinValue,
        /// which makes CheckEvaluation count far more than 30 days and so report Expired.
        /// </summary>
        public static DateTime InstalledDate;
        /// <summary>
        /// Computed only when the install date parses. CheckEvaluation does not read it and works
        /// from InstalledDate directly.
        /// </summary>
        public static DateTime ExpirationDate;

        /// <summary>
        /// Entry points of the native licensing library. With no CharSet given, string arguments
        /// are marshalled as ANSI. The calling code treats 0 from Init and ReadKeyFile as failure
        /// and 1 from IsRegistered as registered.
        /// </summary>
        [DllImport("sevlock.dll", EntryPoint = "Init")]
        private static extern int Init(string sUserName, string sOrganization, string sLicenseKey);

        [DllImport("sevlock.dll", EntryPoint = "VerifyDLL")]
        private static extern string VerifyDLL();

        [DllImport("sevlock.dll", EntryPoint = "SetDataFile")]
        private static extern int SetDataFile(string sFilename);

        [DllImport("sevlock.dll", EntryPoint = "StartUp")]
        private static extern int StartUp(string sAppID);

        [DllImport("sevlock.dll", EntryPoint = "AppID")]
        private static extern string AppID();

        [DllImport("sevlock.dll", EntryPoint = "InstallDate")]
        private static extern string InstallDate();

        [DllImport("sevlock.dll", EntryPoint = "IsRegistered")]
        private static extern int IsRegistered();

        [DllImport("sevlock.dll", EntryPoint = "SetExpired")]
        private static extern int SetExpired(int nExpired);

        [DllImport("sevlock.dll", EntryPoint = "GetUserData")]
        private static extern string GetUserData(int nData);

        [DllImport("sevlock.dll", EntryPoint = "LastErrorCode")]
        private static extern int LastErrorCode();

        [DllImport("sevlock.dll", EntryPoint = "ReadKeyFile")]
        private static extern int ReadKeyFile(string sFile, int bDeleteFile);

        /// <summary>
        /// Called twice with different arguments: with the drive root minus its separator to build
        /// InstalledVolumeID, and with the full key-file path for the hardware match.
        /// </summary>
        [DllImport("sevlock.dll", EntryPoint = "VolumeSerialNumber")]
        private static extern string VolumeSerialNumber(string sDriveLetter);

        [DllImport("sevlock.dll", EntryPoint = "RemoveData")]
        private static extern int RemoveData(int nOption);

        /// <summary>
        /// Sets up the watcher the first time any member of License is touched. A failure is only
        /// logged, and the class then works without automatic rechecks.
        /// </summary>
        static License()
        {
            Tracing.Controller.EnterThread(Level.Message, "QueueController::License:Constructor");
            try
            {
                // Only the startup folder itself is watched. Renames, creations and writes of any
                // .dat file there trigger a recheck, not just the key file.
                LicenseFileWatcher.Path = Application.StartupPath;
                LicenseFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                LicenseFileWatcher.Filter = "*.dat";
                // All three events share one handler. A single file save can raise several Changed
                // events, and each one reruns the full check.
                LicenseFileWatcher.Created += new FileSystemEventHandler(OnLicenseFileChanged);
                LicenseFileWatcher.Changed += new FileSystemEventHandler(OnLicenseFileChanged);
                LicenseFileWatcher.Deleted += new FileSystemEventHandler(OnLicenseFileChanged);
                LicenseFileWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::License:Constructor", ex);
            }
        }

        /// <summary>
        /// Reruns the whole license check on the watcher's thread, which refreshes Mode and the
        /// other fields while the application is running.
        /// </summary>
        private static void OnLicenseFileChanged(object source, FileSystemEventArgs e)
        {
            Tracing.Controller.LogString(Level.Message, "QueueController::License:OnLicenseFileChanged:License file changed", e.FullPath);
            Init();
        }

        /// <summary>
        /// Checks the license and reports the result.
        /// </summary>
        public static void Init()
        {
            Tracing.Controller.EnterThread(Level.Message, "QueueController::License:Init");
            try
            {
                // Clears error codes this method may add, so a recheck that now succeeds does not
                // leave stale errors behind.
                Errors.RemoveError("ERR:00011");
                Errors.RemoveError("ERR:00012");
                Errors.RemoveError("ERR:00013");
                // Must run before the switch, because CheckLicense is the only thing that assigns
                // Mode.
                CheckLicense();
                // The four usable modes write an Information event and add no error. The failure
                // modes write an Error event and add their own code.
                switch (Mode)
                {
                    case LicenseType.CallCenter:
                        Tracing.Controller.LogMessage("QueueController::License:Init:CallCenter license");
                        EventLog.WriteEntry(Application.ProductName, "CallCenter license", EventLogEntryType.Information, 0);
                        break;
                    case LicenseType.Professional:
                        Tracing.Controller.LogMessage("QueueController::License:Init:Professional license");
                        EventLog.WriteEntry(Application.ProductName, "Professional license", EventLogEntryType.Information, 0);
                        break;
                    case LicenseType.Standard:
                        Tracing.Controller.LogMessage("QueueController::License:Init:Standard license");
                        EventLog.WriteEntry(Application.ProductName, "Standard license", EventLogEntryType.Information, 0);
                        break;
                    case LicenseType.Evaluation:
                        Tracing.Controller.LogMessage("QueueController::License:Init:Evaluation license");
                        EventLog.WriteEntry(Application.ProductName, "Evaluation license", EventLogEntryType.Information, 0);
                        break;
                    case LicenseType.InvalidVolumeId:
                        Tracing.Controller.LogMessage("QueueController::License:Init:Invalid volume id");
                        EventLog.WriteEntry(Application.ProductName, "Information in license file does not fit to machine information", EventLogEntryType.Error, 0);
                        Errors.AddError("ERR:00010");
                        break;
                    case LicenseType.Expired:
                        Tracing.Controller.LogMessage("QueueController::License:Init:Evaluation period expired");
                        EventLog.WriteEntry(Application.ProductName, "Evaluation period has expired", EventLogEntryType.Error, 0);
                        Errors.AddError("ERR:00011");
                        break;
                    case LicenseType.WrongVersion:
                        Tracing.Controller.LogMessage("QueueController::License:Init:Wrong product version found");
                        EventLog.WriteEntry(Application.ProductName, "Wrong product version found. Please purchase an update. Contact license@vendor.example or your reseller", EventLogEntryType.Error, 0);
                        Errors.AddError("ERR:00012");
                        break;
                    // Covers Invalid and any unlisted value.
                    default:
                        Tracing.Controller.LogMessage("QueueController::License:Init:General license error");
                        EventLog.WriteEntry(Application.ProductName, "General license error", EventLogEntryType.Error, 0);
                        Errors.AddError("ERR:00013");
                        break;
                }
            }
            catch (Exception ex)
            {
                // An exception from CheckLicense ends up here. Mode keeps whatever value it had
                // before the exception was thrown.
                Tracing.Controller.LogException("QueueController::License:Init:Error checking license", ex);
                EventLog.WriteEntry(Application.ProductName, "Error checking license. Invalid license or evaluation period expired", EventLogEntryType.Error, 0);
            }
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::License:Init");
        }

        /// <summary>
        /// Determines the license mode, the licensed version and the number of licensed queues.
        /// </summary>
        public static void CheckLicense()
        {
            // Becomes true only when ReadKeyFile succeeds. Without it, the registered path is
            // skipped in favour of the evaluation check.
            bool licenseFileLoaded = false;

            // Both keys are probed in turn, so when both exist, the second one decides the type.
            if (Registry.LocalMachine.OpenSubKey("SOFTWARE\\Velvodex\\IpPbxSrv\\CurrentVersion\\Options") != null)
            {
                InstalledVersionType = "VelvodexWare";
            }
            if (Registry.LocalMachine.OpenSubKey("SOFTWARE\\T-Com\\IpPbxSrv\\CurrentVersion\\Options") != null)
            {
                InstalledVersionType = "NetPhone";
            }
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:System type", InstalledVersionType);
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Get volume id for drive", Path.GetPathRoot(Application.StartupPath));

            try
            {
                // The drive root minus its separator is passed to the DLL, for example "C:\"
                // becomes "C:".
                string pathRoot = Path.GetPathRoot(Application.StartupPath);
                char separator = Path.DirectorySeparatorChar;
                // The decimal serial from the DLL is turned into grouped hex. For example,
                // "305419896" gives "12345678", and then "1234-5678". A non-numeric result, or hex
                // shorter than four digits, throws and is only logged.
                InstalledVolumeID = long.Parse(VolumeSerialNumber(pathRoot.Replace(separator.ToString(), string.Empty))).ToString("x").ToUpper().Insert(4, "-");
                Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Volume id", InstalledVolumeID);
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::License:Init:Error getting volume id", ex);
            }

            Tracing.Controller.LogMessage("QueueController::License:Init:Get server DNS name");
            try
            {
                // For a host "srv01" in domain "example.local", the name becomes
                // "srv01.example.local". With no domain it stays "srv01".
                string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string hostName = IPGlobalProperties.GetIPGlobalProperties().HostName;
                InstalledDNSServerName = hostName + (!string.IsNullOrEmpty(domainName) ? "." + domainName : string.Empty);
                Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:DNS server name", InstalledDNSServerName);
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::License:Init:Error getting server DNS name", ex);
            }

            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Application name", ApplicationName);
            Tracing.Controller.LogInt(Level.Message, "QueueController::License:Init:Evaluation period", EvaluationDays);

            // If this registry value exists at all, whatever its content, the DLL is never loaded.
            // Mode becomes CallCenter, and LicensedQueues and the version fields keep their
            // current values.
            if (Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\valdaNo\\Call Queue Controller for VelvodexWare", "OverrideLicenseRequest", null) != null)
            {
                Tracing.Controller.LogMessage("QueueController::License:OnLicenseFileChanged:License request skipped");
                Mode = LicenseType.CallCenter;
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::License:Init");
                return;
            }

            Tracing.Controller.LogMessage("QueueController::License:Init:Initialize license dll");
            try
            {
                // VerifyDLL is only called when Init succeeds. Either check failing leaves Mode
                // Invalid and skips the key file.
                if (Init("valdaNo GmbH", "", "YOUR-LICENSE-KEY") == 0 || VerifyDLL() != "YOUR-DLL-VERIFICATION-CODE")
                {
                    Tracing.Controller.LogMessage("QueueController::License:Init:License dll could not be initialized");
                    Mode = LicenseType.Invalid;
                    Tracing.Controller.LeaveThread(Level.Message, "QueueController::License:Init");
                    return;
                }
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogMessage("QueueController::License:Init:License dll could not be initialized");
                Mode = LicenseType.Invalid;
                Tracing.Controller.LogException("QueueController::License:Init", ex);
                EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Error, 0);
                return;
            }

            Tracing.Controller.LogMessage("QueueController::License:Init:License dll has been initialized");
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Setting application id", ApplicationName);
            // Registers the application id with the DLL before the install date and key file are
            // read.
            StartUp(ApplicationName);
            // Expects a day.month.year 24-hour text read with German culture. On failure,
            // TryParseExact still assigns DateTime.MinValue to InstalledDate.
            if (DateTime.TryParseExact(InstallDate(), "dd.MM.yyyy HH:mm", new CultureInfo("de-DE"), DateTimeStyles.None, out InstalledDate))
            {
                ExpirationDate = InstalledDate.AddDays(EvaluationDays);
            }

            // The key file must sit next to the executable and be named after ApplicationName.
            string licenseFile = Path.Combine(Application.StartupPath, ApplicationName + ".dat");
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:License file", licenseFile);
            if (File.Exists(licenseFile))
            {
                Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:License file found", licenseFile);
                // A failed read is only logged, with detail from LastErrorCode. It leaves
                // licenseFileLoaded false, so the run falls through to the evaluation check.
                if (ReadKeyFile(licenseFile, 0) == 0)
                {
                    Tracing.Controller.LogMessage("QueueController::License:Init:Error reading license file");
                    // Codes 1, 5 and 6 log the same text. Anything outside 1 to 10 is logged as
                    // unknown.
                    switch (LastErrorCode())
                    {
                        case 1:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: invalid data on init call");
                            break;
                        case 2:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: invalid init call");
                            break;
                        case 3:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: no application id set");
                            break;
                        case 4:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: no or invalid user data");
                            break;
                        case 5:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: invalid data on init call");
                            break;
                        case 6:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: invalid data on init call");
                            break;
                        case 7:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: system date has been changed");
                            break;
                        case 8:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: cannot call reset because maxstart already reached");
                            break;
                        case 9:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: license file not found");
                            break;
                        case 10:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: license file contains invalid data");
                            break;
                        default:
                            Tracing.Controller.LogMessage("QueueController::License:Init:Additional information: unknown error");
                            break;
                    }
                }
                else
                {
                    Tracing.Controller.LogMessage("QueueController::License:Init:License file has been loaded, checking license file");
                    licenseFileLoaded = true;
                }
            }
            else
            {
                Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:License file not found", licenseFile);
            }

            // Short-circuits, so IsRegistered is queried only for a loaded key file. Both a
            // missing file and an unregistered one lead to the evaluation check.
            if (!licenseFileLoaded || IsRegistered() != 1)
            {
                CheckEvaluation();
                return;
            }

            Tracing.Controller.LogMessage("QueueController::License:Init:All information are correct, license is valid");
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Username", GetUserData(0));
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:License key", GetUserData(9));
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Primary license information", GetUserData(4));
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Supplementary license information", GetUserData(1));
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Volume information", GetUserData(5));
            // Substring(0) passes the full key-file path unchanged. This differs from the
            // drive-only argument used for InstalledVolumeID.
            Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Volume id", VolumeSerialNumber(licenseFile.Substring(0)));

            try
            {
                Tracing.Controller.LogMessage("QueueController::License:Init:Application registered, checking server hdd number");
                // The stored volume data only has to contain the current serial as a substring. A
                // null result from GetUserData(5) throws, and the catch sets Mode to Invalid.
                if (!GetUserData(5).Contains(VolumeSerialNumber(licenseFile.Substring(0))))
                {
                    Tracing.Controller.LogMessage("QueueController::License:Init:License information do not fit hardware information");
                    Mode = LicenseType.InvalidVolumeId;
                    Tracing.Controller.LeaveThread(Level.Message, "QueueController::License:Init");
                    return;
                }
            }
            catch (Exception ex)
            {
                Mode = LicenseType.Invalid;
                Tracing.Controller.LogException("QueueController::License:Init", ex);
                EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Error, 0);
                return;
            }

            try
            {
                Tracing.Controller.LogMessage("QueueController::License:Init:Application registered, checking professional versus standard version");
                // Field 4 decides the edition and carries the optional "Version:" and "Type:"
                // markers. Field 1 holds the queue count.
                string primaryInfo = GetUserData(4);
                string supplementaryInfo = GetUserData(1);
                LicensedKey = GetUserData(9);
                // The checks run in order, so text containing both "CallCenter" and "Standard"
                // gives CallCenter. Empty or unrecognised text also falls back to CallCenter.
                if (primaryInfo == null || primaryInfo.Equals(string.Empty))
                {
                    primaryInfo = string.Empty;
                    Mode = LicenseType.CallCenter;
                    LicensedVersion = new Version("2.20");
                    LicensedVersionType = "VelvodexWare";
                }
                else if (primaryInfo.Contains("CallCenter"))
                {
                    Mode = LicenseType.CallCenter;
                }
                else if (primaryInfo.Contains("Professional"))
                {
                    Mode = LicenseType.Professional;
                }
                else if (primaryInfo.Contains("Standard"))
                {
                    Mode = LicenseType.Standard;
                }
                else
                {
                    Mode = LicenseType.CallCenter;
                }
                Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Licensed mode", Mode.ToString());

                // An empty field 1 means 0 queues in every mode. The fixed counts 5 and 1 apply
                // only when field 1 is present.
                if (supplementaryInfo == null || supplementaryInfo.Equals(string.Empty))
                {
                    LicensedQueues = 0;
                }
                else if (Mode == LicenseType.CallCenter)
                {
                    // Non-numeric text throws here. The catch then sets Mode to Invalid, but
                    // execution goes on to the branding step and SetExpired(0).
                    LicensedQueues = int.Parse(supplementaryInfo);
                }
                else if (Mode == LicenseType.Professional)
                {
                    LicensedQueues = 5;
                }
                else if (Mode == LicenseType.Standard)
                {
                    LicensedQueues = 1;
                }
                Tracing.Controller.LogInt(Level.Message, "QueueController::License:Init:Licensed queues", LicensedQueues);

                // Publishes the queue count only when Globals has created the counter.
                if (Globals.PerfCounterLicensedQueuesCount != null)
                {
                    Globals.PerfCounterLicensedQueuesCount.RawValue = LicensedQueues;
                }
                Tracing.Controller.LogObject(Level.Message, "QueueController::License:Init:Set performance counter", Globals.PerfCounterLicensedQueuesCount);

                Tracing.Controller.LogMessage("QueueController::License:Init:Application registered, checking installed version");
                // Reads exactly four characters after "Version:". For example, "Version:2.20"
                // gives "2.20", and fewer than four characters throws.
                LicensedVersion = new Version(primaryInfo.Contains("Version:") ? primaryInfo.Substring(primaryInfo.IndexOf("Version:") + 8, 4) : "2.20");
                Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Licensed version", LicensedVersion.ToString());
                Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Installed version", InstalledProductVersion.ToString());
                // Compares Major*10 plus Minor/10 in integer division. Licensed 2.20 scores 22, so
                // installed 2.25 scores 22 and passes, while installed 2.30 scores 23 and fails.
                // Installed 2.5 scores 20 and passes.
                if (InstalledProductVersion.Major * 10 + InstalledProductVersion.Minor / 10 > LicensedVersion.Major * 10 + LicensedVersion.Minor / 10)
                {
                    Tracing.Controller.LogMessage("QueueController::License:Init:Installed license does not match licensed license, setting application to expired");
                    Mode = LicenseType.WrongVersion;
                    Tracing.Controller.LeaveThread(Level.Message, "QueueController::License:Init");
                    return;
                }

                // Without the marker, LicensedVersionType keeps its previous value, which is
                // either the default or whatever an earlier run set.
                if (primaryInfo.Contains("Type:"))
                {
                    // Takes exactly eight characters after "Type:", so "Type:VelvodexWare" gives
                    // "VelvodexWare". Shorter text throws and ends in Invalid.
                    LicensedVersionType = primaryInfo.Substring(primaryInfo.IndexOf("Type:") + 5, 8);
                }
                Tracing.Controller.LogString(Level.Message, "QueueController::License:Init:Licensed type", LicensedVersionType);
            }
            catch (Exception ex)
            {
                // Any failure in edition, queue, version or type parsing lands here. It does not
                // return, so branding and SetExpired(0) still run.
                Mode = LicenseType.Invalid;
                Tracing.Controller.LogException("QueueController::License:Init", ex);
                EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Error, 0);
            }

            try
            {
                // Each file is kept only for the type it names. With the type "VelvodexWare", no entry
                // matches and every listed file is deleted.
                Dictionary<string, string> brandingFiles = new Dictionary<string, string>();
                // Each file name maps to the type it belongs to. Add cannot take a duplicate name,
                // and a duplicate would throw before any file is handled.
                brandingFiles.Add("BorderLeft.IxraNor.gif", "IxraNor");
                brandingFiles.Add("BorderRight.IxraNor.gif", "IxraNor");
                brandingFiles.Add("CallQueueColors.IxraNor.css", "IxraNor");
                brandingFiles.Add("FooterBorderLeft.IxraNor.gif", "IxraNor");
                brandingFiles.Add("FooterBorderMiddle.IxraNor.gif", "IxraNor");
                brandingFiles.Add("FooterBorderRight.IxraNor.gif", "IxraNor");
                brandingFiles.Add("FrameHeader.IxraNor.html", "IxraNor");
                brandingFiles.Add("Header11.IxraNor.jpg", "IxraNor");
                brandingFiles.Add("Header12.IxraNor.jpg", "IxraNor");
                brandingFiles.Add("Header13.IxraNor.jpg", "IxraNor");
                brandingFiles.Add("Header21.NetPhone.jpg", "NetPhone");
                foreach (KeyValuePair<string, string> brandingFile in brandingFiles)
                {
                    // Files live in the Html subfolder of the startup folder.
                    string targetPath = Path.Combine(Application.StartupPath, "Html\\" + brandingFile.Key);
                    if (brandingFile.Value == LicensedVersionType)
                    {
                        // The resource name is the file name with every dot replaced by an
                        // underscore, for example "A.b.gif" becomes "A_b_gif".
                        Globals.ExtractLocalFile(ResourceFilesData.ResourceManager, targetPath, brandingFile.Key.Replace(".", "_"));
                    }
                    else
                    {
                        // Deleting a file that does not exist raises no error. Any other exception
                        // stops the loop, so files after the failing one are left as they are.
                        File.Delete(targetPath);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::License:Init", ex);
            }

            // Runs on every registered path that passes the volume and version checks, including
            // one that ended in Invalid in the catch above.
            SetExpired(0);
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::License:Init");
        }

        private static void CheckEvaluation()
        {
            try
            {
                // The cast truncates toward zero, so 30.9 days counts as 30 and is still within
                // the period, while 31.2 counts as 31 and has expired.
                int daysFromInstall = (int)DateTime.Now.Subtract(InstalledDate).TotalDays;
                Tracing.Controller.LogDateTime(Level.Message, "QueueController::License:Init:License evaluation period, now", DateTime.Now);
                Tracing.Controller.LogDateTime(Level.Message, "QueueController::License:Init:License evaluation period, install date", InstalledDate);
                Tracing.Controller.LogInt(Level.Message, "QueueController::License:Init:License evaluation period, days from install", daysFromInstall);
                Tracing.Controller.LogInt(Level.Message, "QueueController::License:Init:License evaluation period, days remaining", EvaluationDays - daysFromInstall);
                // The period runs through day 30 inclusive, and expiry starts once the count
                // reaches 31.
                if (daysFromInstall > EvaluationDays)
                {
                    Tracing.Controller.LogMessage("QueueController::License:Init:License evaluation period is over, setting application to expired");
                    // Calls the DLL to remove its data and mark the application expired before
                    // Mode is set to Expired.
                    RemoveData(0);
                    SetExpired(1);
                    Mode = LicenseType.Expired;
                    Tracing.Controller.LeaveThread(Level.Message, "QueueController::License:Init");
                    return;
                }
            }
            catch (Exception ex)
            {
                Mode = LicenseType.Invalid;
                Tracing.Controller.LogException("QueueController::License:Init", ex);
                EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Error, 0);
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::License:Init");
                return;
            }

            // Reached only when the period has not run out. Evaluation takes the running product
            // version and the default type, and it grants no queues.
            Mode = LicenseType.Evaluation;
            LicensedVersion = new Version(Application.ProductVersion);
            LicensedVersionType = "VelvodexWare";
            LicensedQueues = 0;
        }

        /// <summary>
        /// Values are explicit. The failure states are 0 to 3, and the usable modes are 4 to 7.
        /// </summary>
        public enum LicenseType
        {
            Invalid = 0,
            WrongVersion = 1,
            InvalidVolumeId = 2,
            Expired = 3,
            Standard = 4,
            Professional = 5,
            CallCenter = 6,
            Evaluation = 7,
        }
    }
}
