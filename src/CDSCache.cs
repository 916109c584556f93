/*
 * Caches users, groups, memberships and internal numbers from the configuration library, and
 * replicates local script, sound, skin, config and HTML files through its file store. Three worker
 * threads each reload a whole table when a change handler wakes them, publishing into dictionaries
 * behind reader-writer locks; Init starts them users, groups, numbers in turn because the number
 * pass reads the other two maps. Master or standalone servers upload watched folders; a standby
 * polls and downloads what the master announces through help files. The other methods move users
 * between a group and its "(logged off)" and "(sorted)" twins, driven by per-user INI files, and
 * edit phone call entries.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;
using Gurock.SmartInspect;

using SWConfigDataClientLib;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.Users;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataClientLib.DBContentChangeManagement;
using SWConfigDataClientLib.Proxies.GlobalConfig;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.Groups;
using IppbxServer = SWConfigDataClientLib.Proxies.IppbxServer;

using SWConfigDataSharedLib.Exceptions;

using IpPbxSrv;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Diagnostics;

namespace PriviTro
{
    /// <summary>
    /// Everything here is static, so one cache exists per process and every caller shares its
    /// dictionaries, locks and threads. The threads are created in field initializers but only
    /// started by Init, and a Thread object can be started once, which is why Init tests
    /// ThreadState and otherwise just signals the wake event. Dispose releases subscriptions and
    /// watchers but leaves the threads running.
    /// </summary>
    public static class CDSCache
    {
        // Velvodex lib manager
        public static LibManager LibManager;

        // Velvodex facads
        public static AdminFacade AdminFacade;
        /// <summary>
        /// Server-side facade used only by ChangeSpecificUserPhoneCallEntry, which adds a user to a
        /// fresh collection through it and re-creates a phone call as established. It stays null if
        /// Init failed to obtain it, and the resulting exception ends that thread's attempts.
        /// </summary>
        public static IppbxServer.IppbxServerFacade ServerFacade;
        /// <summary>
        /// Live group collection. UpdateGroupsAndMemberships re-queries it into PrimaryCollection
        /// on every pass, and CheckGroups and AddRemoveUserToOrFromGroup add groups and edit
        /// membership entries on it directly before saving with Update, under the LockGroups write
        /// lock.
        /// </summary>
        public static GroupEnum Groups;
        /// <summary>
        /// Live user collection, reloaded by UpdateUsers and extended by CheckUsers.
        /// UserNameToUserObject stores entries of this collection, so lookups hand out the objects
        /// of the last reload rather than copies.
        /// </summary>
        public static UserEnum Users;
        /// <summary>
        /// Queried once per cached user by UpdateInternalNumbers to read that user's number
        /// mappings.
        /// </summary>
        public static PhoneClientFacade PhoneClientFacade;
        /// <summary>
        /// File store used by the replication threads: listing by name, scope, category and owner,
        /// adding files with an MD5 description, deleting by FileID, reading file buffers and
        /// clearing its local cache.
        /// </summary>
        public static FilesFacade FilesFacade;
        /// <summary>
        /// Replaced wholesale by Init, GlobalConfigEntry_TableChanged and ReloadConfiguration. The
        /// latter two lock on the object currently held before swapping it, so the field has to be
        /// non-null by then, since lock on null throws ArgumentNullException.
        /// </summary>
        public static GlobalConfigEntry GlobalConfigEntry;
        public static GlobalConfigItems GlobalConfigItems;
        /// <summary>
        /// Never assigned in this class. AddRemoveUserToOrFromAllGroups and
        /// AddRemoveUserToOrFromGroup return NotOK, and CheckLogonState returns at once, while it
        /// is null, so it has to be set from outside before they can act.
        /// </summary>
        public static PBXConfig PBXConfigCDS;
        public static PBXConfig PBXConfigScripting;
        public static PBXConfig PBXConfigLogon;

        // Velvodex server config
        public static bool IsStandAlone;
        /// <summary>
        /// Role flags set once by Init from the registry value StandbyType: "Master" sets
        /// IsMasterServer, "Standby" sets IsStandbyServer, and anything else, including a missing
        /// key or value, leaves IsStandAlone true. Master and standalone servers create the
        /// QueueController user and upload files; only a master writes replication help files and
        /// watches the config and HTML folders; only a standby downloads.
        /// </summary>
        public static bool IsMasterServer;
        /// <summary>
        /// Holds this machine's name only when Init found the master role, and StandbyServer
        /// likewise for the standby role; neither is read in this class.
        /// </summary>
        public static string MasterServer;
        public static bool IsStandbyServer;
        public static string StandbyServer;

        // Users data
        public static string EveryOneGroup = "EveryOne";
        /// <summary>
        /// Both defaults are replaced by the reload passes: UpdateGroupsAndMemberships stores the
        /// name of the group flagged IsEveryoneGroup in EveryOneGroup, and UpdateUsers stores the
        /// name of the user flagged ConferenceUser here. Group functions map a requested name of
        /// "EveryOne", in any case, to EveryOneGroup.
        /// </summary>
        public static string ConferenceUser = "Conference";
        /// <summary>
        /// Null until UpdateUsers finds a user named "QueueController" or CheckUsers creates one;
        /// DownloadFiles can also look it up from the cache. User-scoped files are owned by this
        /// user, so the config and HTML replication paths wait for it. It is never cleared once
        /// set.
        /// </summary>
        public static UserEntry QueueControllerUser;
        /// <summary>
        /// The three user maps are written together by UpdateUsers under the LockUsers write lock.
        /// Keys are only added or overwritten, never removed, so a user deleted or renamed in the
        /// store keeps its old entries for the life of the process.
        /// </summary>
        private static readonly Dictionary<int, String> UserIDToUserName = new Dictionary<int, String>();
        private static readonly Dictionary<String, int> UserNameToUserID = new Dictionary<String, int>();
        private static readonly Dictionary<String, UserEntry> UserNameToUserObject = new Dictionary<String, UserEntry>();

        // Groups data
        private static readonly Dictionary<int, String> GroupIDToGroupName = new Dictionary<int, String>();
        /// <summary>
        /// Group maps follow the same rule as the user maps: added or overwritten under the
        /// LockGroups write lock on each groups pass and never pruned.
        /// </summary>
        private static readonly Dictionary<String, int> GroupNameToGroupID = new Dictionary<String, int>();
        /// <summary>
        /// Member user IDs per group, in ascending membership Position. Each groups pass assigns a
        /// fresh list per group, and AddRemoveUserToOrFromGroup edits the lists in place between
        /// passes. TryGetGroupMembersFromGroupID hands out copies, so callers never hold these
        /// lists themselves.
        /// </summary>
        public static readonly Dictionary<int, List<int>> GroupIDToGroupMembers = new Dictionary<int, List<int>>();
        /// <summary>
        /// Name-to-time of the last CheckGroups run for that name, used to skip a name checked
        /// within the last 5 seconds. Guarded by its own monitor rather than LockGroups.
        /// </summary>
        private static readonly Dictionary<String, DateTime> CheckedGroups = new Dictionary<String, DateTime>();

        // Numbers data
        private static readonly Dictionary<int, String> InternalNumberUserIDToUserNumber = new Dictionary<int, String>();
        /// <summary>
        /// Number maps written by UpdateInternalNumbers one entry at a time under the LockNumbers
        /// write lock; like the other maps, entries are only added or overwritten.
        /// </summary>
        private static readonly Dictionary<int, String> InternalNumberGroupIDToGroupNumber = new Dictionary<int, String>();
        private static readonly Dictionary<String, int> InternalUserNumberToUserID = new Dictionary<String, int>();
        private static readonly Dictionary<String, int> InternalGroupNumberToGroupID = new Dictionary<String, int>();

        // Cache download/upload
        private static bool InitialDownload;
        /// <summary>
        /// Each subscription is created once, by its worker after the first successful load, so a
        /// table's changes are only reported after its cache is filled; Dispose removes and nulls
        /// them. InitialDownload, above, turns true after a standby's first full download run.
        /// </summary>
        private static ChangeInterest UsersChangeInterest;
        private static ChangeInterest GroupsChangeInterest;
        private static ChangeInterest MembersChangeInterest;
        private static ChangeInterest InternalNumbersChangeInterest;
        private static ChangeInterest GlobalConfigEntryChangeInterest;
        /// <summary>
        /// Folder watchers, created lazily by UploadFiles on master or standalone servers after the
        /// existing files in that folder have been uploaded; the logon-group, queue and custom HTML
        /// ones further require the master role and QueueControllerUser.
        /// </summary>
        private static FileSystemWatcher UploadScriptsFileWatcher;
        private static FileSystemWatcher UploadAnnouncementsFileWatcher;
        private static FileSystemWatcher UploadSkinsFileWatcher;
        private static FileSystemWatcher UploadHtmlCustomFileWatcher;
        private static FileSystemWatcher UploadConfigLogonGroupsFileWatcher;
        private static FileSystemWatcher UploadConfigQueuesFileWatcher;

        // Cache threads
        private static readonly Thread UpdateUsersThread = new Thread(UpdateUsers);
        /// <summary>
        /// Each reload worker pairs an auto-reset wake event with a manual-reset finished event.
        /// The worker sets its finished event after every pass, successful or not; Init and
        /// ReloadConfiguration reset it, wake the worker and wait on it to learn that a pass has
        /// completed.
        /// </summary>
        private static readonly AutoResetEvent UpdateUsersThreadEvent = new AutoResetEvent(false);
        private static readonly ManualResetEvent UpdateUsersThreadFinishedEvent = new ManualResetEvent(false);
        private static readonly Thread UpdateGroupsThread = new Thread(UpdateGroupsAndMemberships);
        private static readonly AutoResetEvent UpdateGroupsThreadEvent = new AutoResetEvent(false);
        private static readonly ManualResetEvent UpdateGroupsThreadFinishedEvent = new ManualResetEvent(false);
        private static readonly Thread UpdateInternalNumbersThread = new Thread(UpdateInternalNumbers);
        private static readonly AutoResetEvent UpdateInternalNumbersThreadEvent = new AutoResetEvent(false);
        private static readonly ManualResetEvent UpdateInternalNumbersThreadFinishedEvent = new ManualResetEvent(false);
        /// <summary>
        /// The upload thread blocks on an auto-reset event that UpdateUsers sets after its first
        /// load and the watcher handlers set on every file event.
        /// </summary>
        private static readonly Thread UploadFilesThread = new Thread(UploadFiles);
        private static readonly AutoResetEvent UploadFilesThreadEvent = new AutoResetEvent(false);
        private static readonly Thread DownloadFilesThread = new Thread(DownloadFiles);
        /// <summary>
        /// Manual-reset and never reset in this class: after UpdateUsers sets it once on a standby,
        /// WaitOne in DownloadFiles returns immediately from then on and the download loop runs
        /// every 10 seconds, paced only by its sleep.
        /// </summary>
        private static readonly ManualResetEvent DownloadFilesThreadEvent = new ManualResetEvent(false);

        // Mutexes
        private static readonly ReaderWriterLockSlim LockUsers = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        /// <summary>
        /// Recursion is enabled because lock holders call the public readers:
        /// UpdateGroupsAndMemberships holds the write lock while CheckGroups takes an upgradeable
        /// lock and ContainsGroupName a read lock on the same thread. Recursion still does not
        /// allow going from a read lock to an upgradeable or write lock, so a thread holding a read
        /// lock must not call a method that upgrades or writes the same lock; that throws
        /// LockRecursionException.
        /// </summary>
        private static readonly ReaderWriterLockSlim LockGroups = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);
        private static readonly ReaderWriterLockSlim LockNumbers = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        // Queues
        private static readonly Queue<FileSystemEventArgs> UploadChangedFilesQueue = new Queue<FileSystemEventArgs>();
        /// <summary>
        /// Both upload queues are guarded by the monitor of UploadChangedFilesQueue: the two
        /// handlers enqueue, and UploadFiles drains both, inside lock on that one object.
        /// </summary>
        private static readonly Queue<RenamedEventArgs> UploadRenamedFilesQueue = new Queue<RenamedEventArgs>();
        /// <summary>
        /// The three execution queues only count pending notifications. Workers never read the
        /// events; each pass reloads the whole table and clears its queue, so what matters is only
        /// whether items arrived after the clear.
        /// </summary>
        private static readonly Queue<DBChangeEventArgs> UsersExecutionQueue = new Queue<DBChangeEventArgs>();
        private static readonly Queue<DBChangeEventArgs> GroupsExecutionQueue = new Queue<DBChangeEventArgs>();
        private static readonly Queue<DBChangeEventArgs> InternalNumbersExecutionQueue = new Queue<DBChangeEventArgs>();
        /// <summary>
        /// Set by CheckGroups whenever it creates a group and cleared at the end of a complete
        /// number pass. While set, Groups_TableChanged also wakes the number thread, so numbers of
        /// newly created groups are read once the groups notification arrives.
        /// </summary>
        private static bool UpdateInternalNumbersOnNextGroupsUpdate;

        #region INI FILE

        /// <summary>
        /// Writes one key=value into an INI section, creating the file when it is missing. This
        /// import uses the Unicode entry point, unlike the two section readers below.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "WritePrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFilename);

        /// <summary>
        /// Reads one INI value into a caller-sized StringBuilder and returns lpDefault when the key
        /// or section is missing; callers pass 255 characters and defaults such as "Undefined" or
        /// "0" to recognise absence.
        /// </summary>
        [DllImport("KERNEL32.DLL", EntryPoint = "GetPrivateProfileStringW", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnString, int nSize, string lpFilename);

        /// <summary>
        /// No CharSet is given, so the ANSI variant is bound and the buffer holds single-byte
        /// characters, which is why callers read it with Marshal.ReadByte. The buffer receives
        /// key=value strings each ended by a null, plus a final null, and the return value counts
        /// characters without that final null.
        /// </summary>
        [DllImport("KERNEL32.DLL", SetLastError = true)]
        private static extern int GetPrivateProfileSection(string lpAppName, IntPtr lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// Same ANSI buffer layout as GetPrivateProfileSection, but lists section names,
        /// name\0name\0\0, with the count again excluding the final null.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileSectionNames(IntPtr lpszReturnBuffer, int nSize, string lpFileName);

        #endregion

        #region INIT/DESTRUCT

        /// <summary>
        /// Fetches each facade in its own try so one failure is logged and leaves only that field
        /// null, then reads the server role and starts the threads. The three reload workers are
        /// run one after another, each waited on for up to 10 seconds, so Init can block for about
        /// 30 seconds; a timeout is not reported and Init continues with whatever has loaded.
        /// Calling Init again wakes the running workers instead of starting new ones.
        /// </summary>
        public static void Init()
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:Init");
            Tracing.Controller.LogMessage("QueueController::CDSCache:Init:Initializing CDS cache");

            // Init has no return value; a failed facade is only traced, and later methods either
            // test AdminFacade for null or fail when they reach the missing facade.
            try
            {
                AdminFacade = LibManager.GetAdminFacade();
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }
            try
            {
                Groups = LibManager.GetGroupEnum();
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }
            try
            {
                Users = LibManager.GetUserEnum();
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }
            try
            {
                PhoneClientFacade = LibManager.GetPhoneClientFacade();
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }
            try
            {
                ServerFacade = LibManager.GetIppbxServerFacade();
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }
            try
            {
                // First read of the global configuration; it is read again after the change
                // subscription is added further down.
                GlobalConfigEntry = LibManager.GetGlobalConfigEnum().GetCurrentObject();
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }
            try
            {
                GlobalConfigItems = LibManager.GetGlobalConfigItems();
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }
            try
            {
                FilesFacade = LibManager.GetFilesFacade();
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }
            #region SERVER

            // Standalone is the default and stays so unless the role value says otherwise; an
            // exception inside this block only gets logged, leaving the flags as far as they had
            // been set.
            try
            {
                    // Set standalone server state
                    IsStandAlone = true;

                    // Read registry keys for Velvodex server type
                    RegistryKey CurrentSoftwareKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\T-Com\IpPbxSrv\CurrentVersion\Options") ?? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Velvodex\IpPbxSrv\CurrentVersion\Options");
                    // The first options key is preferred and the second is opened only when the
                    // first is missing; without either, the server stays standalone.
                    if (CurrentSoftwareKey != null)
                    {
                        // The value defaults to an empty string, so a missing StandbyType matches
                        // neither branch. Both comparisons ignore case, so "master" and "MASTER"
                        // select the master role alike.
                        String Type = CurrentSoftwareKey.GetValue("StandbyType", String.Empty).ToString();
                        if (Type.Equals("Master",StringComparison.OrdinalIgnoreCase))
                        {
                            Tracing.Controller.LogMessage("QueueController::CDSCache:Init:Server is Master Velvodex server");

                            IsMasterServer = true;
                            IsStandAlone = false;

                            // Only the master records its own name; on a standby or standalone
                            // server MasterServer stays null.
                            MasterServer = Environment.MachineName;
                        }
                        else if (Type.Equals("Standby",StringComparison.OrdinalIgnoreCase))
                        {
                            Tracing.Controller.LogMessage("QueueController::CDSCache:Init:Server is Standby Velvodex server");

                            IsStandbyServer = true;
                            IsStandAlone = false;
                            StandbyServer = Environment.MachineName;
                        }
                    }
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }

            #endregion

            #region THREADS

            // The replication threads are started before the reload workers but only block on
            // their events until UpdateUsers first signals them. As background threads they do not
            // keep the process alive at exit.
            try
            {
                    //**************************
                    // Start replication threads
                    //**************************
                    if (UploadFilesThread.ThreadState == System.Threading.ThreadState.Unstarted)
                    {
                        UploadFilesThread.IsBackground = true;
                        UploadFilesThread.Start();
                    }
                    if (DownloadFilesThread.ThreadState == System.Threading.ThreadState.Unstarted)
                    {
                        DownloadFilesThread.IsBackground = true;
                        DownloadFilesThread.Start();
                    }

                    //***********************
                    // Start users data thread
                    //***********************
                    UpdateUsersThreadFinishedEvent.Reset();
                    // All three finished events are reset before any worker is woken, so each
                    // WaitOne below returns only for a pass that ends after this point, not for
                    // one that finished earlier.
                    UpdateGroupsThreadFinishedEvent.Reset();
                    UpdateInternalNumbersThreadFinishedEvent.Reset();
                    if (UpdateUsersThread.ThreadState == System.Threading.ThreadState.Unstarted)
                    {
                        // Start thread
                        UpdateUsersThread.IsBackground = true;
                        UpdateUsersThread.Start();
                    }
                    else
                    {
                        // Wake up thread
                        UpdateUsersThreadEvent.Set();
                    }
                    // WaitOne returns false after 10 seconds without the pass finishing; the
                    // result is ignored, so the groups worker may start before the user maps are
                    // filled.
                    UpdateUsersThreadFinishedEvent.WaitOne(10000);

                    //************************
                    // Start groups data thread
                    //************************
                    if (UpdateGroupsThread.ThreadState == System.Threading.ThreadState.Unstarted)
                    {
                        // Start thread
                        UpdateGroupsThread.IsBackground = true;
                        UpdateGroupsThread.Start();
                    }
                    else
                    {
                        // Wake up thread
                        UpdateGroupsThreadEvent.Set();
                    }
                    // The groups pass also calls CheckGroups for the two control groups, so on
                    // first start this wait can include creating them in the store.
                    UpdateGroupsThreadFinishedEvent.WaitOne(10000);

                    //****************************
                    // Start internal number thread
                    //****************************
                    if (UpdateInternalNumbersThread.ThreadState == System.Threading.ThreadState.Unstarted)
                    {
                        // Start thread
                        UpdateInternalNumbersThread.IsBackground = true;
                        UpdateInternalNumbersThread.Start();
                    }
                    else
                    {
                        // Wake up thread
                        UpdateInternalNumbersThreadEvent.Set();
                    }
                    // The number pass reads the user and group maps under their read locks, which
                    // is why it is started last; if an earlier wait timed out it may see maps that
                    // are not yet filled.
                    UpdateInternalNumbersThreadFinishedEvent.WaitOne(10000);

                    //***********************
                    // Catch global config changes
                    //***********************
                    if (GlobalConfigEntryChangeInterest == null)
                    {
                        // Create new change interest
                        GlobalConfigEntryChangeInterest = new ChangeInterest();

                        // Set it
                        GlobalConfigEntryChangeInterest.SetTableOfInterest("GlobalConfig");
                        GlobalConfigEntryChangeInterest.SubscriberText = "GlobalConfig";
                        GlobalConfigEntryChangeInterest.TableChanged += new EntryChanged(GlobalConfigEntry_TableChanged);

                        // Add it
                        LibManager.AddInterest(GlobalConfigEntryChangeInterest);
                        // Created only on the first Init. The entry is read again after the
                        // subscription is in place, so a change made between the first read and
                        // subscribing is still picked up.
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Init:Global config change interest added", GlobalConfigEntryChangeInterest);

                        // Update config
                        GlobalConfigEntry = LibManager.GetGlobalConfigEnum().GetCurrentObject();
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Init:Updating config entry from VelvodexWare", GlobalConfigEntry);
                    }
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Init", e);
            }

            #endregion

            // Leave
            Tracing.Controller.LogMessage("QueueController::CDSCache:Init:CDS cache Initialized");
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:Init");
        }

        /// <summary>
        /// Called by the Users change subscription. It only records that something changed and
        /// signals the worker; the event arguments are never examined. The queue is logged after
        /// the lock is released.
        /// </summary>
        private static void Users_TableChanged(object sender, DBChangeEventArgs e)
        {
            // Enter
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDSCache:UsersChanged");

            // Trace message
            Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:UsersChanged:Change event received, enqueing change event", e);

            // Add change event to queue
            lock (UsersExecutionQueue) { UsersExecutionQueue.Enqueue(e); }

            // Wake up thread
            UpdateUsersThreadEvent.Set();

            // Debug log
            Tracing.Controller.LogCollection(Level.Verbose, "QueueController::CDSCache:UsersChanged:Execution queue", UsersExecutionQueue);

            // Leave
            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDSCache:UsersChanged");
        }

        /// <summary>
        /// Same pattern for the Groups table, with one addition: while
        /// UpdateInternalNumbersOnNextGroupsUpdate is set, the number worker is woken too, so
        /// numbers of groups just created by CheckGroups get read.
        /// </summary>
        private static void Groups_TableChanged(object sender, DBChangeEventArgs e)
        {
            // Enter
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDSCache:GroupsChanged");

            // Trace message
            Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:GroupsChanged:Change event received, enqueing change event", e);

            // Add change event to queue
            lock (GroupsExecutionQueue) { GroupsExecutionQueue.Enqueue(e); }
            
            // Wake up thread
            UpdateGroupsThreadEvent.Set();

            // Wake up second thread
            if(UpdateInternalNumbersOnNextGroupsUpdate)
                UpdateInternalNumbersThreadEvent.Set();

            // Debug log
            Tracing.Controller.LogCollection(Level.Verbose, "QueueController::CDSCache:UsersChanged:Execution queue", GroupsExecutionQueue);

            // Leave
            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDSCache:GroupsChanged");
        }

        /// <summary>
        /// Membership changes go into the groups queue and wake the groups worker, because that
        /// pass rebuilds member lists along with the group maps. Unlike group changes, they never
        /// wake the number worker.
        /// </summary>
        private static void Members_TableChanged(object sender, DBChangeEventArgs e)
        {
            // Enter
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDSCache:MembersChanged");

            // Trace message
            Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:MembersChanged:Change event received, enqueing change event", e);

            // Add change event to queue
            lock (GroupsExecutionQueue) { GroupsExecutionQueue.Enqueue(e); }

            // Wake up thread
            UpdateGroupsThreadEvent.Set();

            // Leave
            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDSCache:MembersChanged");
        }

        /// <summary>
        /// Wakes the number worker, whose next pass re-reads mappings for every cached user and
        /// group.
        /// </summary>
        private static void InternalNumbers_TableChanged(object sender, DBChangeEventArgs e)
        {
            // Enter
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDSCache:InternalNumbersChanged");

            // Trace message
            Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:InternalNumbersChanged:Change event received, enqueing change event", e);

            // Add change event to queue
            lock (InternalNumbersExecutionQueue) { InternalNumbersExecutionQueue.Enqueue(e); }

            // Wake up thread
            UpdateInternalNumbersThreadEvent.Set();

            // Leave
            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDSCache:InternalNumbersChanged");
        }

        /// <summary>
        /// Re-reads the global configuration synchronously on the notification call, without
        /// queueing. The monitor taken is the entry object held before the assignment.
        /// </summary>
        private static void GlobalConfigEntry_TableChanged(object sender, DBChangeEventArgs e)
        {
            // Enter
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDSCache:GlobalConfigEntryChanged");

            // Trace message
            Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:GlobalConfigEntryChanged:Change event received", e);

            // Update global config value from VelvodexWare
            lock (GlobalConfigEntry) { GlobalConfigEntry = LibManager.GetGlobalConfigEnum().GetCurrentObject(); }
            Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Init:Updating config entry from VelvodexWare", GlobalConfigEntry);

            // Leave
            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDSCache:GlobalConfigEntryChanged");
        }

        /// <summary>
        /// Forces a reload of users, groups and numbers, waits up to 30 seconds in total for all
        /// three finished events, then re-reads the global configuration. Retry loops call it after
        /// a NotSuccessful result before trying again. A pass already running when this is called
        /// sets its finished event when it ends, so WaitAll can return on that pass; the wake event
        /// set here may then make the worker run once more afterwards.
        /// </summary>
        public static void ReloadConfiguration()
        {
            // Enter
            Tracing.Controller.LogMessage("QueueController::CDSCache:ReloadConfiguration:Reloading configuration");

            // Wake up threads
            WaitHandle[] Events = { UpdateUsersThreadFinishedEvent, UpdateGroupsThreadFinishedEvent, UpdateInternalNumbersThreadFinishedEvent };
            // Each finished event is reset before its wake event is set; the other order could let
            // a fast pass set finished before the reset and leave WaitAll waiting for the whole
            // timeout.
            UpdateUsersThreadFinishedEvent.Reset();
            UpdateUsersThreadEvent.Set();
            UpdateGroupsThreadFinishedEvent.Reset();
            UpdateGroupsThreadEvent.Set();
            UpdateInternalNumbersThreadFinishedEvent.Reset();
            UpdateInternalNumbersThreadEvent.Set();
            // The boolean result is ignored; after 30 seconds the method goes on even if a worker
            // is still loading.
            WaitHandle.WaitAll(Events, 30000);

            // Update config entry
            lock (GlobalConfigEntry) { GlobalConfigEntry = LibManager.GetGlobalConfigEnum().GetCurrentObject(); }

            // Leave
            Tracing.Controller.LogMessage("QueueController::CDSCache:ReloadConfiguration:Configuration reloaded");
        }

        #endregion

        #region USER METHODS

        /// <summary>
        /// Worker loop for the user maps. Each pass takes the LockUsers write lock for the whole
        /// reload, including the remote query, so every user lookup blocks until the pass ends.
        /// After the pass the loop decides whether to pause, rerun at once or wait, based on how
        /// many notifications arrived meanwhile.
        /// </summary>
        private static void UpdateUsers()
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:UpdateUsers");
            
            // Infinite loop
            while (true)
            {
                // The queue is cleared and the wake event reset together under the queue monitor,
                // before the reload. A notification enqueued after that point therefore survives
                // the pass and triggers another, while one enqueued earlier is covered by this
                // reload.
                try
                {
                    // Debug log
                    Tracing.Controller.LogCollection(Level.Message, "QueueController::CDSCache:UpdateUsers:Updating users from VelvodexWare", UsersExecutionQueue);
                    
                    // Lock resource
                    LockUsers.EnterWriteLock();

                    // Debug log
                    Tracing.Controller.LogMessage("QueueController::CDSCache:UpdateUsers:Execute name filter");

                    // Clear queue
                    lock (UsersExecutionQueue)
                    {
                        // Execution queue
                        UsersExecutionQueue.Clear();

                        // Reset thread
                        UpdateUsersThreadEvent.Reset();
                    }

                    // Update users
                    Users.ExecuteNameFilter("%", new SWConfigDataClientLib.Data.OrderByList());
                    // ExecuteNameFilter with "%" and an empty OrderByList refills
                    // Users.PrimaryCollection, which the loop below walks; the maps are then
                    // updated entry by entry.
                    Tracing.Controller.LogCollection(Level.Message, "QueueController::CDSCache:UpdateUsers:Name filter executed", Users.PrimaryCollection);

                    // Go through all users
                    foreach (UserEntry User in Users.PrimaryCollection)
                    {
                        // Conference user
                        if (User.ConferenceUser)
                            ConferenceUser = User.Name;

                        // QueueControllerDefaultUser
                        else if (User.Name == "QueueController")
                            QueueControllerUser = User;

                        // Add to internal hashtables
                        UserIDToUserName[User.UserID] = User.Name;
                        // Entries are overwritten by ID and by name, so a rename leaves the old
                        // name in UserNameToUserID and UserNameToUserObject. The conference test
                        // comes first, so a conference user is never also taken as
                        // QueueControllerUser.
                        UserNameToUserID[User.Name] = User.UserID;
                        UserNameToUserObject[User.Name] = User;
                    }

                    // Debug log
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:UpdateUsers:Conference user", ConferenceUser);
                    // QueueControllerUser is only ever assigned, not cleared, so it keeps the last
                    // entry found even if the user later disappears from the store.
                    if (QueueControllerUser != null)
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:UpdateUsers:QueueController user", QueueControllerUser);
                    Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:UpdateUsers:Users ids", UserIDToUserName);
                    Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:UpdateUsers:Users names", UserNameToUserID);

                    // Check queue controller default user
                    Tracing.Controller.LogMessage("QueueController::CDSCache:UpdateUsers:Check queue controller default user");
                    // Only master and standalone servers create the QueueController user.
                    // CheckUsers takes an upgradeable LockUsers lock while this thread holds the
                    // write lock, which the recursion policy allows. CheckUsers does not put the
                    // new user into the maps; only a later users pass does.
                    if(IsMasterServer || IsStandAlone)
                        CheckUsers("QueueController");

                    // Users change interest
                    if (UsersChangeInterest == null)
                    {
                        // Create new change interest
                        UsersChangeInterest = new ChangeInterest();

                        // Set it
                        UsersChangeInterest.SetTableOfInterest("Users");
                        UsersChangeInterest.SubscriberText = "Users";
                        UsersChangeInterest.TableChanged += new EntryChanged(Users_TableChanged);

                        // Add it
                        LibManager.AddInterest(UsersChangeInterest);
                        // The first signal for the upload thread comes from here, since the
                        // watchers that also signal it are only created by that thread;
                        // replication therefore starts after the first user load, when
                        // QueueControllerUser can be known.
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:UpdateUsers:Users change interest added", UsersChangeInterest);

                        // Set event to update file interests
                        if(IsMasterServer || IsStandAlone)
                            UploadFilesThreadEvent.Set();
                        // The standby's download loop is started from here; because its event is
                        // never reset, this single Set keeps it polling from then on.
                        if(IsStandbyServer)
                            DownloadFilesThreadEvent.Set();
                    }
                }
                catch (ThreadAbortException)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:UpdateUsers:Exit thread");
                    // Ends the loop when the thread is aborted; the finally still releases the
                    // lock and sets the finished event.
                    break;
                }
                catch (Exception e)
                {
                    // Trace message
                    Tracing.Controller.LogException("QueueController::CDSCache:UpdateUsers", e);

                    // Error -> wake up thread to do it again
                    UpdateUsersThreadEvent.Set();

                    // Sleep
                    Thread.Sleep(1000);
                }
                finally
                {
                    // Release
                    LockUsers.ExitWriteLock();
                    // Set even after a failure, so waiters in Init and ReloadConfiguration are
                    // released either way. After the finally, more than 3 queued notifications
                    // pause 3 seconds so a burst collapses into one reload, 1 to 3 rerun at once,
                    // and 0 waits for the next wake. After an exception the wake event was set, so
                    // WaitOne returns at once and the pass is retried about a second later. The
                    // count is read without the queue monitor.
                    UpdateUsersThreadFinishedEvent.Set();
                }

                // More than 3 changes -> pause a while to process changes at a time
                if (UsersExecutionQueue.Count > 3)
                    Thread.Sleep(3000);

                // Nothing to do, so wait for timeout event
                else if (UsersExecutionQueue.Count == 0)
                    UpdateUsersThreadEvent.WaitOne();
            }

            // Leave
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:UpdateUsers");
        }

        /// <summary>
        /// The Try and Contains readers share one shape: take the read lock of their map family,
        /// query one dictionary, release in finally. Results reflect the last pass and can change
        /// right after return.
        /// </summary>
        public static Boolean TryGetUserNameFromUserID(int UserID, out String UserName)
        {
            try
            {
                LockUsers.EnterReadLock();
                return UserIDToUserName.TryGetValue(UserID, out UserName);
            }
            finally
            {
                LockUsers.ExitReadLock();
            }
        }

        /// <summary>
        /// CheckUsers calls this while holding the upgradeable LockUsers lock; the read lock is
        /// then re-entered recursively on the same thread.
        /// </summary>
        public static Boolean ContainsUserName(String UserName)
        {
            try
            {
                LockUsers.EnterReadLock();
                return UserNameToUserID.ContainsKey(UserName);
            }
            finally
            {
                LockUsers.ExitReadLock();
            }
        }

        /// <summary>
        /// Returns false and UserID 0 for unknown names; several callers ignore the result and go
        /// on with 0.
        /// </summary>
        public static Boolean TryGetUserIDFromUserName(String UserName, out int UserID)
        {
            try
            {
                LockUsers.EnterReadLock();
                return UserNameToUserID.TryGetValue(UserName, out UserID);
            }
            finally
            {
                LockUsers.ExitReadLock();
            }
        }

        public static Boolean ContainsUserID(int UserID)
        {
            try
            {
                LockUsers.EnterReadLock();
                return UserIDToUserName.ContainsKey(UserID);
            }
            finally
            {
                LockUsers.ExitReadLock();
            }
        }

        public static Boolean TryGetUserObjectFromUserName(String UserName, out UserEntry UserObject)
        {
            try
            {
                LockUsers.EnterReadLock();
                // Returns the UserEntry reference stored by the last users pass, not a copy.
                return UserNameToUserObject.TryGetValue(UserName, out UserObject);
            }
            finally
            {
                LockUsers.ExitReadLock();
            }
        }

        #endregion

        #region GROUP METHODS

        /// <summary>
        /// Worker loop for the group maps and member lists, with the same pass, wake and backoff
        /// rules as UpdateUsers but under LockGroups. Every pass also runs CheckGroups for the two
        /// control groups, which may create them in the store, and subscribes to both the Groups
        /// and Membership tables after the first success.
        /// </summary>
        private static void UpdateGroupsAndMemberships()
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships");

            // Infinite loop
            while (true)
            {
                try
                {
                    // Debug log
                    Tracing.Controller.LogCollection(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships:Updating groups from VelvodexWare", GroupsExecutionQueue);
                    
                    // Lock resource
                    LockGroups.EnterWriteLock();
                    
                    // Debug log
                    Tracing.Controller.LogMessage("QueueController::CDSCache:UpdateGroupsAndMemberships:Executing name filter");

                    // Clear queue
                    lock (GroupsExecutionQueue)
                    {
                        // Execution queue
                        GroupsExecutionQueue.Clear();

                        // Reset thread
                        UpdateGroupsThreadEvent.Reset();
                    }

                    // Update groups
                    Groups.ExecuteNameFilter("%", new SWConfigDataClientLib.Data.OrderByList());
                    // Groups missing from the refilled collection are not visited below, so they
                    // keep their map entries and their last member list.
                    Tracing.Controller.LogCollection(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships:Name filter executed", Groups.PrimaryCollection);

                    // Go through all groups
                    foreach (GroupEntry Group in Groups.PrimaryCollection)
                    {
                        // Everyone group
                        if (Group.IsEveryoneGroup)
                            EveryOneGroup = Group.Name;

                        // Add to internal hashtables
                        GroupIDToGroupName[Group.GroupID] = Group.Name;
                        GroupNameToGroupID[Group.Name] = Group.GroupID;
                        // A fresh list replaces any earlier one for this ID, discarding in-place
                        // edits AddRemoveUserToOrFromGroup made since the last pass in favour of
                        // the stored memberships.
                        GroupIDToGroupMembers[Group.GroupID] = new List<int>();

                        // Create and sort collection from membership collection for group
                        MembershipEntrySortableCollection SortedGroupCollection = Group.MembershipEntryCollection.CreateSortableFilterCollection();
                        // Sorting a filter copy by Position puts members in stored calling order;
                        // users 30, 10, 20 with positions 2, 0, 1 become the list 10, 20, 30.
                        SortedGroupCollection.Sort(MembershipEntrySortableCollection.SortableAttributes.Position);
                        // Go through sorted group collection
                        foreach (MembershipEntry Member in SortedGroupCollection)
                        {
                            // Add to internal hashtables
                            GroupIDToGroupMembers[Group.GroupID].Add(Member.UserID);
                        }
                    }

                    // Debug log
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships:EveryOne group", EveryOneGroup);
                    Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships:Groups ids", GroupIDToGroupName);
                    Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships:Groups names", GroupNameToGroupID);
                    Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships:Memberships", GroupIDToGroupMembers);

                    // Check queue controller default groups
                    Tracing.Controller.LogMessage("QueueController::CDSCache:UpdateGroupsAndMemberships:Check queue controller default groups");
                    // Both control groups are checked on every pass regardless of server role.
                    // CheckGroups skips a name it checked less than 5 seconds ago, so bursts of
                    // passes do not repeat the store work.
                    CheckGroups("Queue (global logon control)");
                    CheckGroups("Queue (global autologon control)");

                    // Groups change interest
                    if (GroupsChangeInterest == null)
                    {
                        // Create new change interest
                        GroupsChangeInterest = new ChangeInterest();

                        // Set it
                        GroupsChangeInterest.SetTableOfInterest("Groups");
                        GroupsChangeInterest.SubscriberText = "Groups";
                        GroupsChangeInterest.TableChanged += new EntryChanged(Groups_TableChanged);

                        // Add it
                        LibManager.AddInterest(GroupsChangeInterest);
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships:Groups change interest added", GroupsChangeInterest);
                    }

                    // Memberships change interest
                    if (MembersChangeInterest == null)
                    {
                        // Create new change interest
                        MembersChangeInterest = new ChangeInterest();

                        // Set it
                        MembersChangeInterest.SetTableOfInterest("Membership");
                        MembersChangeInterest.SubscriberText = "Membership";
                        MembersChangeInterest.TableChanged += new EntryChanged(Members_TableChanged);

                        // Add it
                        LibManager.AddInterest(MembersChangeInterest);
                        // Both subscriptions are created once. Membership notifications share this
                        // worker's queue, so a change to members alone also triggers a full groups
                        // reload.
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships:Membership change interest added", MembersChangeInterest);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:UpdateGroupsAndMemberships:Exit thread");
                    break;
                }
                catch (Exception e)
                {
                    // Trace message
                    Tracing.Controller.LogException("QueueController::CDSCache:UpdateGroupsAndMemberships", e);

                    // Error -> wake up thread to do it again
                    UpdateGroupsThreadEvent.Set();

                    // Sleep
                    Thread.Sleep(1000);
                }
                finally
                {
                    // Release
                    LockGroups.ExitWriteLock();
                    // Released and signalled even after a failure; the backoff after the finally
                    // matches UpdateUsers.
                    UpdateGroupsThreadFinishedEvent.Set();
                }

                // More than 3 changes -> pause a while to process changes at a time
                if (GroupsExecutionQueue.Count > 3)
                    Thread.Sleep(3000);

                // Nothing to do, so wait for timeout event
                else if (GroupsExecutionQueue.Count == 0)
                    UpdateGroupsThreadEvent.WaitOne();
            }

            // Leave
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:UpdateGroupsAndMemberships");
        }

        /// <summary>
        /// After a group rename the ID maps to the new name while the old name still resolves to
        /// the ID, because neither map is pruned.
        /// </summary>
        public static Boolean TryGetGroupNameFromGroupID(int GroupID, out String GroupName)
        {
            try
            {
                LockGroups.EnterReadLock();
                return GroupIDToGroupName.TryGetValue(GroupID, out GroupName);
            }
            finally
            {
                LockGroups.ExitReadLock();
            }
        }

        public static Boolean ContainsGroupName(String GroupName)
        {
            try
            {
                LockGroups.EnterReadLock();
                return GroupNameToGroupID.ContainsKey(GroupName);
            }
            finally
            {
                LockGroups.ExitReadLock();
            }
        }

        /// <summary>
        /// Name lookups use the dictionary's default ordinal comparer, so they are exact and
        /// case-sensitive: "sales" does not find "Sales". Only "EveryOne" is matched ignoring case,
        /// by the callers that map it.
        /// </summary>
        public static Boolean TryGetGroupIDFromGroupName(String GroupName, out int GroupID)
        {
            try
            {
                LockGroups.EnterReadLock();
                return GroupNameToGroupID.TryGetValue(GroupName, out GroupID);
            }
            finally
            {
                LockGroups.ExitReadLock();
            }
        }

        public static Boolean ContainsGroupID(int GroupID)
        {
            try
            {
                LockGroups.EnterReadLock();
                return GroupIDToGroupName.ContainsKey(GroupID);
            }
            finally
            {
                LockGroups.ExitReadLock();
            }
        }

        /// <summary>
        /// Copies the member list so the caller can read or change it without LockGroups. On a miss
        /// it returns false with an empty list, never null; an unknown ID such as 99 yields false
        /// and a list of count 0.
        /// </summary>
        public static Boolean TryGetGroupMembersFromGroupID(int GroupID, out List<int> GroupMembers)
        {
            try
            {
                LockGroups.EnterReadLock();
                List<int> Members;
                Boolean Result = GroupIDToGroupMembers.TryGetValue(GroupID, out Members);
                GroupMembers = Members != null ? new List<int>(Members) : new List<int>();
                return Result;
            }
            finally
            {
                LockGroups.ExitReadLock();
            }
        }

        #endregion

        #region NUMBER METHODS

        /// <summary>
        /// Worker loop for the internal number maps. Unlike the other workers it holds no single
        /// write lock for the pass: it reads the user and group maps under their read locks and
        /// writes each entry under a short LockNumbers write lock, so readers can see the maps half
        /// refreshed. Wake, backoff and finished-event rules match UpdateUsers.
        /// </summary>
        private static void UpdateInternalNumbers()
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:UpdateInternalNumbers");

            // Infinite loop
            while (true)
            {
                // The queue is cleared and the wake event reset before reading, so a numbers or
                // groups notification that arrives during the pass triggers one more pass.
                try
                {
                    // Debug log
                    Tracing.Controller.LogCollection(Level.Message, "QueueController::CDSCache:UpdateInternalNumbers:Updating internal numbers from VelvodexWare", InternalNumbersExecutionQueue);
                    
                    // Clear queue
                    lock (InternalNumbersExecutionQueue)
                    {
                        // Execution queue
                        InternalNumbersExecutionQueue.Clear();

                        // Reset thread
                        UpdateInternalNumbersThreadEvent.Reset();
                    }

                    // The user map read lock is held across one remote call per user, so a users
                    // reload waits until all of this user loop's mappings have been fetched.
                    try
                    {
                        // Lock resource
                        LockUsers.EnterReadLock();

                        // Go through all users
                        foreach (KeyValuePair<String, int> UserField in UserNameToUserID)
                        {
                            // Only rows whose Name equals the user's name are kept; the other rows
                            // are group mappings returned by the same call. Example: user "user1"
                            // with ID 12 and rows user1→201 and Sales→300 yields 12→"201" and
                            // "201"→12. With two own rows, ID 12 keeps the later number while both
                            // numbers map back to 12.
                            try
                            {
                                // Lock resource
                                LockNumbers.EnterWriteLock();

                                // Get user and group mappings
                                foreach (UserNumberMappingViewEntry UserMappingField in PhoneClientFacade.GetUserAndGroupMappings(UserField.Value))
                                {
                                    // Only get user mappings
                                    if (UserMappingField.Name != UserField.Key)
                                        continue;

                                    // Add to internal hashtables
                                    InternalNumberUserIDToUserNumber[UserField.Value] = UserMappingField.InternalNumber;
                                    InternalUserNumberToUserID[UserMappingField.InternalNumber] = UserField.Value;
                                }
                            }
                            finally
                            {
                                // Release resource
                                LockNumbers.ExitWriteLock();
                            }
                        }

                        // Debug log
                        Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:UpdateInternalNumbers:Internal user number ids", InternalNumberUserIDToUserNumber);
                        Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:UpdateInternalNumbers:Internal user number numbers", InternalUserNumberToUserID);
                    }
                    finally
                    {
                        // Release resource
                        LockUsers.ExitReadLock();
                    }

                    // Groups are taken from GroupNameToGroupID under its read lock; names no
                    // longer present in the live Groups collection are skipped because that map
                    // still holds names of deleted groups. The flag
                    // UpdateInternalNumbersOnNextGroupsUpdate is cleared only after this whole
                    // loop, so an exception before that leaves it set.
                    try
                    {
                        // Lock resource
                        LockGroups.EnterReadLock();

                        // Go through all groups
                        foreach (KeyValuePair<String, int> GroupField in GroupNameToGroupID)
                        {
                            try
                            {
                                // Lock resource
                                LockNumbers.EnterWriteLock();

                                // Only get full groups, group exists?
                                if(!Groups.containsGroupByName(GroupField.Key))
                                    continue;

                                // Go internal numbers of group
                                foreach (InternalNumberEntry GroupMappingField in Groups.getGroupEntryFromCollection(GroupField.Key).InternalNumberEntryCollection)
                                {
                                    // Add to internal hashtables
                                    if (!GroupMappingField.IsGroupIDNull)
                                    {
                                        InternalNumberGroupIDToGroupNumber[GroupMappingField.GroupID] = GroupMappingField.Number;
                                        // Only number entries with a group ID are stored. Each
                                        // number maps back to its group, and a group with several
                                        // numbers keeps the last one in
                                        // InternalNumberGroupIDToGroupNumber.
                                        InternalGroupNumberToGroupID[GroupMappingField.Number] = GroupMappingField.GroupID;
                                    }
                                }
                            }
                            finally
                            {
                                // Release resource
                                LockNumbers.ExitWriteLock();
                            }
                        }

                        // Internal numbers are up to date
                        UpdateInternalNumbersOnNextGroupsUpdate = false;

                        // Debug log
                        Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:UpdateInternalNumbers:Internal group number ids", InternalNumberGroupIDToGroupNumber);
                        Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:UpdateInternalNumbers:Internal group number numbers", InternalGroupNumberToGroupID);
                    }
                    finally
                    {
                        // Release resource
                        LockGroups.ExitReadLock();
                    }

                    // Internal numbers change interest
                    if (InternalNumbersChangeInterest == null)
                    {
                        // Create new change interest
                        InternalNumbersChangeInterest = new ChangeInterest();

                        // Set it
                        InternalNumbersChangeInterest.SetTableOfInterest("InternalNumbers");
                        InternalNumbersChangeInterest.SubscriberText = "InternalNumbers";
                        InternalNumbersChangeInterest.TableChanged += new EntryChanged(InternalNumbers_TableChanged);

                        // Add it
                        LibManager.AddInterest(InternalNumbersChangeInterest);
                        // Subscribed once, after the first pass that gets this far; a failure
                        // earlier in a pass leaves it unsubscribed until the retry that follows an
                        // exception gets through.
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:UpdateInternalNumbers:Internal numbers change interest added", InternalNumbersChangeInterest);
                    }
                }
                catch (ThreadAbortException)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:UpdateInternalNumbers:Exit thread");
                    break;
                }
                catch (Exception e)
                {
                    // Trace message
                    Tracing.Controller.LogException("QueueController::CDSCache:UpdateInternalNumbers", e);

                    // Error -> wake up thread to do it again
                    UpdateInternalNumbersThreadEvent.Set();

                    // Sleep
                    Thread.Sleep(1000);
                }
                finally
                {
                    // Release
                    UpdateInternalNumbersThreadFinishedEvent.Set();
                }

                // More than 3 changes -> pause a while to process changes at a time
                if (InternalNumbersExecutionQueue.Count > 3)
                    Thread.Sleep(3000);

                // Nothing to do, so wait for timeout event
                else if (InternalNumbersExecutionQueue.Count == 0)
                    UpdateInternalNumbersThreadEvent.WaitOne();
            }

            // Leave
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:UpdateInternalNumbers");
        }

        /// <summary>
        /// Number readers share LockNumbers; since the worker writes entry by entry, a lookup right
        /// after a numbers change may still return the previous value.
        /// </summary>
        public static Boolean TryGetUserNumberFromUserID(int UserID, out String UserNumber)
        {
            try
            {
                LockNumbers.EnterReadLock();
                return InternalNumberUserIDToUserNumber.TryGetValue(UserID, out UserNumber);
            }
            finally
            {
                LockNumbers.ExitReadLock();
            }
        }

        public static Boolean ContainsInternalUserNumber(String UserNumber)
        {
            try
            {
                LockNumbers.EnterReadLock();
                return InternalUserNumberToUserID.ContainsKey(UserNumber);
            }
            finally
            {
                LockNumbers.ExitReadLock();
            }
        }

        public static Boolean TryGetUserIDFromInternalNumber(String InternalNumber, out int UserID)
        {
            try
            {
                LockNumbers.EnterReadLock();
                return InternalUserNumberToUserID.TryGetValue(InternalNumber, out UserID);
            }
            finally
            {
                LockNumbers.ExitReadLock();
            }
        }

        public static Boolean TryGetGroupNumberFromGroupID(int GroupID, out String GroupNumber)
        {
            try
            {
                LockNumbers.EnterReadLock();
                return InternalNumberGroupIDToGroupNumber.TryGetValue(GroupID, out GroupNumber);
            }
            finally
            {
                LockNumbers.ExitReadLock();
            }
        }

        public static Boolean ContainsInternalGroupNumber(String GroupNumber)
        {
            try
            {
                LockNumbers.EnterReadLock();
                return InternalGroupNumberToGroupID.ContainsKey(GroupNumber);
            }
            finally
            {
                LockNumbers.ExitReadLock();
            }
        }

        public static Boolean TryGetGroupIDFromInternalNumber(String InternalNumber, out int GroupID)
        {
            try
            {
                LockNumbers.EnterReadLock();
                return InternalGroupNumberToGroupID.TryGetValue(InternalNumber, out GroupID);
            }
            finally
            {
                LockNumbers.ExitReadLock();
            }
        }

        #endregion

        #region REPLICATION METHODS

        /// <summary>
        /// Upload and watcher loop for master and standalone servers. Each wake drains the
        /// changed-file queue, then the renamed-file queue, creates each watcher that is still
        /// missing after uploading that folder's existing files, and finally clears the file
        /// store's local cache. An exception anywhere, such as a missing folder passed to
        /// Directory.GetFiles, skips the rest of the pass; watchers not yet created are tried again
        /// on the next wake.
        /// </summary>
        private static void UploadFiles()
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:Replication");
            
            // Infinite loop
            while (true)
            {
                try
                {
                    // Wait for file change notification
                    UploadFilesThreadEvent.WaitOne();

                    #region UPLOAD CHANGED FILES

                    // Debug log
                    Tracing.Controller.LogCollection(Level.Message, "QueueController::CDSCache:Replication:Uploading files to VelvodexWare", UploadChangedFilesQueue);

                    // Lock queue
                    lock (UploadChangedFilesQueue)
                    {
                        // All changed files upload
                        while (UploadChangedFilesQueue.Count != 0)
                        {
                            FileSystemEventArgs E = null;
                            // Peek rather than Dequeue: the event leaves the queue only when its
                            // upload or delete did not return NotSuccessful. On NotSuccessful the
                            // loop sleeps a second and retries the same head while still holding
                            // the queue monitor, so the handlers block on enqueue until it gets
                            // through; NotFound, NotOK and OK all remove it. The Set calls only
                            // make the next WaitOne return at once for an extra pass.
                            E = UploadChangedFilesQueue.Peek();
                            Tracing.Controller.LogObject(Level.Verbose, "QueueController::CDSCache:Replication:File changed event arguments", E);

                            // Changed or created file...
                            if (E.ChangeType == WatcherChangeTypes.Changed || E.ChangeType == WatcherChangeTypes.Created)
                            {
                                //  Upload file...
                                if (UploadLocalFile(E.FullPath) != RESULT.NotSuccessful)

                                    // Remove upload event from queue
                                    UploadChangedFilesQueue.Dequeue();
                                else
                                {
                                    // Sleep
                                    Thread.Sleep(1000);

                                    // Wake up thread
                                    UploadFilesThreadEvent.Set();
                                }
                            }
                            // Deleted file...
                            else if (E.ChangeType == WatcherChangeTypes.Deleted)
                            {
                                // Delete file
                                if (DeleteLocalFile(E.FullPath) != RESULT.NotSuccessful)

                                    // Remove deleted event from queue
                                    UploadChangedFilesQueue.Dequeue();
                                else
                                {
                                    // Sleep
                                    Thread.Sleep(1000);

                                    // Wake up thread
                                    UploadFilesThreadEvent.Set();
                                }
                            }

                            // More files to be processed?
                            if (UploadChangedFilesQueue.Count != 0)
                                UploadFilesThreadEvent.Set();
                        }

                        // All renamed files upload
                        while (UploadRenamedFilesQueue.Count != 0)
                        {
                            // A rename deletes the stored file under the old name, ignoring that
                            // result, then uploads under the new name; only the upload result
                            // decides whether the event is dequeued.
                            RenamedEventArgs E = null;
                            E = UploadRenamedFilesQueue.Peek();
                            Tracing.Controller.LogObject(Level.Verbose, "QueueController::CDSCache:Replication:File renamed event arguments", E);

                            // Renamed file...
                            if (E.ChangeType == WatcherChangeTypes.Renamed)
                            {
                                // Delete the old one
                                DeleteLocalFile(E.OldFullPath);

                                //  Upload the new one...
                                if (UploadLocalFile(E.FullPath) != RESULT.NotSuccessful)

                                    // Remove upload event from queue
                                    UploadRenamedFilesQueue.Dequeue();
                                else
                                {
                                    // Sleep
                                    Thread.Sleep(1000);

                                    // Wake up thread
                                    UploadFilesThreadEvent.Set();
                                }
                            }

                            // More files to be processed?
                            if (UploadRenamedFilesQueue.Count != 0)
                                UploadFilesThreadEvent.Set();
                        }
                    }

                    #endregion

                    #region INIT INTERFACE SCRIPTS FILE WATCHER

                    // Scripts file watcher
                    if (UploadScriptsFileWatcher == null && (IsMasterServer || IsStandAlone))
                    {
                        // Upload all existing scripts
                        foreach (String File in Directory.GetFiles(Path.Combine(Application.StartupPath, "Scripts"), "*.ase"))
                            UploadLocalFile(File);
                        // Only *.ase and *.vbs scripts are uploaded at start-up, while the watcher
                        // below reports every file in the folder, so other script files are
                        // replicated only once they change.
                        foreach (String File in Directory.GetFiles(Path.Combine(Application.StartupPath, "Scripts"), "*.vbs"))
                            UploadLocalFile(File);

                        // Init file watcher
                        UploadScriptsFileWatcher = new FileSystemWatcher();

                        // Set directory
                        UploadScriptsFileWatcher.Path = Path.Combine(Application.StartupPath, "Scripts");
                        // FileName and LastWrite filters report creations, deletions, renames and
                        // content writes. One save can raise several Changed events, each queued
                        // separately, but repeated uploads of identical content are stopped by the
                        // hash comparison in UploadLocalFile.
                        UploadScriptsFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                        UploadScriptsFileWatcher.Filter = "*.*";

                        // Add event handling
                        UploadScriptsFileWatcher.Changed += new FileSystemEventHandler(HandleChangedFiles);
                        UploadScriptsFileWatcher.Created += new FileSystemEventHandler(HandleChangedFiles);
                        UploadScriptsFileWatcher.Deleted += new FileSystemEventHandler(HandleChangedFiles);
                        UploadScriptsFileWatcher.Renamed += new RenamedEventHandler(HandleRenamedFiles);

                        // Begin watching
                        UploadScriptsFileWatcher.EnableRaisingEvents = true;

                        // Debug log
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Replication:Scripts file watcher created", UploadScriptsFileWatcher);
                    }

                    // Announcements file watcher
                    if (UploadAnnouncementsFileWatcher == null && (IsMasterServer || IsStandAlone))
                    {
                        // Upload all existing announcements
                        foreach (String File in Directory.GetFiles(Path.Combine(Application.StartupPath, @"Scripts\Soundfiles"), "*.wav"))
                            UploadLocalFile(File);

                        // Init file watcher
                        UploadAnnouncementsFileWatcher = new FileSystemWatcher();

                        // Set directory
                        UploadAnnouncementsFileWatcher.Path = Path.Combine(Application.StartupPath, @"Scripts\Soundfiles");
                        UploadAnnouncementsFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                        UploadAnnouncementsFileWatcher.Filter = "*.wav";

                        // Add event handling
                        UploadAnnouncementsFileWatcher.Changed += new FileSystemEventHandler(HandleChangedFiles);
                        UploadAnnouncementsFileWatcher.Created += new FileSystemEventHandler(HandleChangedFiles);
                        UploadAnnouncementsFileWatcher.Deleted += new FileSystemEventHandler(HandleChangedFiles);
                        UploadAnnouncementsFileWatcher.Renamed += new RenamedEventHandler(HandleRenamedFiles);

                        // Begin watching
                        UploadAnnouncementsFileWatcher.EnableRaisingEvents = true;

                        // Debug log
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Replication:Announcements file watcher created", UploadAnnouncementsFileWatcher);
                    }

                    // Skins file watcher
                    if (UploadSkinsFileWatcher == null && (IsMasterServer || IsStandAlone))
                    {
                        // Upload all existing skins
                        foreach (String File in Directory.GetFiles(Path.Combine(Application.StartupPath, "Skins"), "*.cab"))
                            UploadLocalFile(File);

                        // Init file watcher
                        UploadSkinsFileWatcher = new FileSystemWatcher();

                        // Set directory
                        UploadSkinsFileWatcher.Path = Path.Combine(Application.StartupPath, "Skins");
                        UploadSkinsFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                        UploadSkinsFileWatcher.Filter = "*.cab";

                        // Add event handling
                        UploadSkinsFileWatcher.Changed += new FileSystemEventHandler(HandleChangedFiles);
                        UploadSkinsFileWatcher.Created += new FileSystemEventHandler(HandleChangedFiles);
                        UploadSkinsFileWatcher.Deleted += new FileSystemEventHandler(HandleChangedFiles);
                        UploadSkinsFileWatcher.Renamed += new RenamedEventHandler(HandleRenamedFiles);

                        // Begin watching
                        UploadSkinsFileWatcher.EnableRaisingEvents = true;

                        // Debug log
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Replication:Skins file watcher created", UploadSkinsFileWatcher);
                    }

                    #endregion

                    #region INIT CONFIG QUEUE CONTROLLER FILE WATCHER

                    // User config file watcher
                    if (QueueControllerUser != null && UploadConfigLogonGroupsFileWatcher == null && IsMasterServer)
                    {
                        // Upload all existing logon groups config
                        foreach (String File in Directory.GetFiles(Path.Combine(Application.StartupPath, @"Config\Logon groups"), "*.ini"))
                            UploadLocalFile(File);

                        // Init file watcher
                        UploadConfigLogonGroupsFileWatcher = new FileSystemWatcher();

                        // Set directory
                        UploadConfigLogonGroupsFileWatcher.Path = Path.Combine(Application.StartupPath, @"Config\Logon groups");
                        // The config and HTML folders hold files scoped to QueueControllerUser, so
                        // their watchers are created only on a master once that user exists; a
                        // standalone server does not watch them.
                        UploadConfigLogonGroupsFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                        UploadConfigLogonGroupsFileWatcher.Filter = "*.ini";

                        // Add event handling
                        UploadConfigLogonGroupsFileWatcher.Changed += new FileSystemEventHandler(HandleChangedFiles);
                        UploadConfigLogonGroupsFileWatcher.Created += new FileSystemEventHandler(HandleChangedFiles);
                        UploadConfigLogonGroupsFileWatcher.Deleted += new FileSystemEventHandler(HandleChangedFiles);
                        UploadConfigLogonGroupsFileWatcher.Renamed += new RenamedEventHandler(HandleRenamedFiles);

                        // Begin watching
                        UploadConfigLogonGroupsFileWatcher.EnableRaisingEvents = true;

                        // Debug log
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Replication:Logon groups file watcher created", UploadConfigLogonGroupsFileWatcher);
                    }

                    // Queue config file watcher
                    if (QueueControllerUser != null && UploadConfigQueuesFileWatcher == null && IsMasterServer)
                    {
                        // Upload all existing queues config
                        foreach (String File in Directory.GetFiles(Path.Combine(Application.StartupPath, @"Config\Queues"), "*.ini"))
                            UploadLocalFile(File);

                        // Init file watcher
                        UploadConfigQueuesFileWatcher = new FileSystemWatcher();

                        // Set directory
                        UploadConfigQueuesFileWatcher.Path = Path.Combine(Application.StartupPath, @"Config\Queues");
                        UploadConfigQueuesFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                        UploadConfigQueuesFileWatcher.Filter = "*.ini";

                        // Add event handling
                        UploadConfigQueuesFileWatcher.Changed += new FileSystemEventHandler(HandleChangedFiles);
                        UploadConfigQueuesFileWatcher.Created += new FileSystemEventHandler(HandleChangedFiles);
                        UploadConfigQueuesFileWatcher.Deleted += new FileSystemEventHandler(HandleChangedFiles);
                        UploadConfigQueuesFileWatcher.Renamed += new RenamedEventHandler(HandleRenamedFiles);

                        // Begin watching
                        UploadConfigQueuesFileWatcher.EnableRaisingEvents = true;

                        // Debug log
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Replication:Queues file watcher created", UploadConfigQueuesFileWatcher);
                    }

                    // Html file watcher
                    if (QueueControllerUser != null && UploadHtmlCustomFileWatcher == null && IsMasterServer)
                    {
                        // Upload all existing custom html files
                        foreach (String File in Directory.GetFiles(Path.Combine(Application.StartupPath, @"Html\Custom"), "*.*"))
                            UploadLocalFile(File);

                        // Init file watcher
                        UploadHtmlCustomFileWatcher = new FileSystemWatcher();

                        // Set directory
                        UploadHtmlCustomFileWatcher.Path = Path.Combine(Application.StartupPath, @"Html\Custom");
                        UploadHtmlCustomFileWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                        UploadHtmlCustomFileWatcher.Filter = "*.*";

                        // Add event handling
                        UploadHtmlCustomFileWatcher.Changed += new FileSystemEventHandler(HandleChangedFiles);
                        UploadHtmlCustomFileWatcher.Created += new FileSystemEventHandler(HandleChangedFiles);
                        UploadHtmlCustomFileWatcher.Deleted += new FileSystemEventHandler(HandleChangedFiles);
                        UploadHtmlCustomFileWatcher.Renamed += new RenamedEventHandler(HandleRenamedFiles);

                        // Begin watching
                        UploadHtmlCustomFileWatcher.EnableRaisingEvents = true;

                        // Debug log
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Replication:Html file watcher created", UploadHtmlCustomFileWatcher);
                    }

                    #endregion

                    #region CLEAR LOCAL CACHE

                    // Debug log
                    Tracing.Controller.LogVerbose("QueueController::CDSCache:Replication:Clearing local files cache");

                    // Clear local VelvodexWare file cache
                    FilesFacade.ClearLocalFileCache();

                    #endregion
                }
                catch (ThreadAbortException)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:Replication:Exit thread");
                    break;
                }
                catch (Exception e)
                {
                    // Trace message
                    Tracing.Controller.LogException("QueueController::CDSCache:Replication", e);
                }
            }

            // Leave
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:Replication");
        }

        /// <summary>
        /// Uploads one local file when the store lacks it or holds an older copy with different
        /// content. Returns NotFound if the local file is gone, NotSuccessful when the file is in
        /// use or user-scoped without QueueControllerUser, which makes the caller retry, and OK
        /// otherwise, including after unexpected exceptions, which are only logged so the caller
        /// drops the event.
        /// </summary>
        private static RESULT UploadLocalFile(String LocalFile)
        {
            // Upload file to VelvodexWare
            try
            {
                // Check local file
                if (!File.Exists(LocalFile))
                    return RESULT.NotFound;

                // Init
                String FileName = Path.GetFileName(LocalFile);
                // FileDescription stays empty unless hashing succeeds, and an empty description
                // turns off the replace test below.
                String FileDescription = String.Empty;
                String FileType = String.Empty;
                String FileCategory = String.Empty;
                Boolean ForAllUsers = true;
                Boolean UploadFile = false;
                // The category comes from the name of the file's immediate parent folder:
                // "...\Scripts\Soundfiles\hello.wav" has parent "Soundfiles" and is an all-users
                // announcement, while "...\Config\Queues\q1.ini" has parent "Queues" and is a
                // queue config file owned by QueueControllerUser.
                Boolean FileFound = false;

                // Find directory
                switch (Directory.GetParent(LocalFile).Name)
                {
                    // Call routing scripts file
                    case "Scripts":
                        FileType = "call routing";
                        ForAllUsers = true;
                        FileCategory = "CallRoutingScripts";
                        break;

                    // Announcement file
                    case "Soundfiles":
                        FileType = "announcement";
                        ForAllUsers = true;
                        FileCategory = "Announcements";
                        break;

                    // Skins file
                    case "Skins":
                        FileType = "skin";
                        ForAllUsers = true;
                        FileCategory = "Skins";
                        break;

                    // Queue logon group configuration files
                    case "Logon groups":
                        FileType = "user config";
                        ForAllUsers = false;
                        FileCategory = "QueueUserConfigFiles";
                        break;

                    // Queue configuration files
                    case "Queues":
                        FileType = "queue config";
                        ForAllUsers = false;
                        FileCategory = "QueueConfigFiles";
                        break;

                    // Html custom to replace factory html
                    case "Custom":
                        FileType = "html";
                        ForAllUsers = false;
                        FileCategory = "QueueHtmlFiles";
                        break;
                }

                // File owner failure
                if (!ForAllUsers && QueueControllerUser == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:Replication:Queue controller user not found, exit...");
                    return RESULT.NotSuccessful;
                }

                // Compute MD5 hash value from file
                if (FileType != String.Empty && FileCategory != String.Empty)
                {
                    try
                    {
                        // Compute hash value
                        using (FileStream File = System.IO.File.OpenRead(LocalFile))
                        using (System.Security.Cryptography.MD5 MD5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                        {
                            Byte[] Hash = MD5.ComputeHash(File);
                            // BitConverter.ToString renders the 16 hash bytes as hex pairs joined
                            // by dashes, 47 characters, after the "MD5:" prefix. DownloadIpPbxFile
                            // builds the same string, so both sides compare descriptions in one
                            // format.
                            FileDescription = "MD5:" + BitConverter.ToString(Hash);
                        }
                    }
                    catch (IOException)
                    {
                        // Trace message
                        Tracing.Controller.LogMessage("QueueController::CDSCache:Replication:File in use, retrying...");
                        return RESULT.NotSuccessful;
                    }
                    catch (Exception e)
                    {
                        // Trace message
                        Tracing.Controller.LogException("QueueController::CDSCache:Replication:Error computing hash value", e);
                    }

                    // Check whether there is the newest version of the file in VelvodexWare or not, check it
                    foreach (FileListEntry File in FilesFacade.GetFileList(FileName, ForAllUsers ? FileScope.All : FileScope.User, new String[] { FileCategory }, ForAllUsers ? 0 : QueueControllerUser.UserID, false))
                    {
                        // Check name (esp. no branch name)
                        if (File.Name != FileName)
                            continue;

                        // File found
                        FileFound = true;

                        // File time (don't check second precision, because file stamps from VelvodexWare are milliseconds)
                        DateTime LastWriteTime = System.IO.File.GetLastWriteTimeUtc(LocalFile);
                        DateTime CreationTime = System.IO.File.GetCreationTimeUtc(LocalFile);
                        // Only the first listed entry with exactly this name is compared. It is
                        // replaced only when the hashes differ and the stored copy is older than
                        // the local write or creation time. Example: stored 10:00, local write
                        // 10:05, different hash, so upload; stored 10:10, so keep. If hashing
                        // failed the description is empty and an existing stored file is never
                        // replaced.
                        if (FileDescription != String.Empty && File.Description != FileDescription && (File.LastModificationUTC.DateTime < LastWriteTime || File.LastModificationUTC.DateTime < CreationTime))
                            UploadFile = true;

                        // Finished
                        break;
                    }
                }
                // File not found
                if (!FileFound)
                {
                    // No entry with this exact name leads to an upload, done below only on master
                    // or standalone. A master then also stores a one-byte help file named with the
                    // new FileID in braces, owned by QueueControllerUser and described
                    // "Replication help file"; a standby lists those, downloads the referenced
                    // file by that ID, which new Guid parses back from the braced text, and
                    // deletes the help file.
                    UploadFile = true;
                }

                // Do upload if needed, replication is only allowed for master and stand alone servers
                if (UploadFile && (IsMasterServer || IsStandAlone))
                {
                    // Debug log
                    Tracing.Controller.LogString(Level.Message, String.Format("QueueController::CDSCache:Replication:Uploading {0} file", FileType), LocalFile);

                    // Upload new file
                    FileListEntry UploadedFile = FilesFacade.AddIpPbxFile(FileName, ForAllUsers ? FileScope.All : FileScope.User, FileCategory, ForAllUsers ? 0 : QueueControllerUser.UserID, false, false, FileDescription, false, false, String.Empty, LocalFile, true, true);

                    // Update file through additional empty upload -> trigger event on all queue servers -> download file on queue servers
                    if (IsMasterServer)
                    {
                        // Debug log
                        Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:Replication:Creating replication help file", UploadedFile);

                        // Upload help file
                        FilesFacade.AddIpPbxFile(String.Format("{0}{1}{2}", "{", UploadedFile.FileID, "}"), FileScope.User, FileCategory, QueueControllerUser.UserID, false, false, "Replication help file", false, false, String.Empty, new Byte[] { 255 }, true);
                    }
                }
                else
                {
                    // Debug log
                    Tracing.Controller.LogString(Level.Message, String.Format("QueueController::CDSCache:Replication:No upload needed for {0} file", FileType), LocalFile);
                }
                // OK also covers "no upload needed" and a standby skipping the upload.
                return RESULT.OK;
            }
            catch (IOException)
            {
                // Trace message
                Tracing.Controller.LogMessage("QueueController::CDSCache:Replication:File in use, retrying...");
                // An IOException, typically the file still being written, returns NotSuccessful so
                // UploadFiles keeps the event at the head of its queue and retries.
                return RESULT.NotSuccessful;
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Replication", e);
            }
            // Reached only after an unexpected exception; OK makes UploadFiles dequeue the event.
            return RESULT.OK;
        }

        /// <summary>
        /// Deletes the stored copies of a file removed or renamed locally, with the same
        /// folder-to-category mapping as UploadLocalFile. Returns OK when something was deleted,
        /// NotFound when nothing matched, NotSuccessful on any exception so the caller retries, and
        /// NotOK when the parent folder maps to no category. There is no server-role test here;
        /// UploadFiles is its only caller.
        /// </summary>
        private static RESULT DeleteLocalFile(String LocalFile)
        {
            try
            {
                // Init
                String FileName = Path.GetFileName(LocalFile);
                String FileType = String.Empty;
                String FileCategory = String.Empty;
                Boolean ForAllUsers = true;

                // Find directory
                switch (Directory.GetParent(LocalFile).Name)
                {
                    // Call routing scripts file
                    case "Scripts":
                        FileType = "call routing";
                        ForAllUsers = true;
                        FileCategory = "CallRoutingScripts";
                        break;

                    // Announcement file
                    case "Soundfiles":
                        FileType = "announcement";
                        ForAllUsers = true;
                        FileCategory = "Announcements";
                        break;

                    // Skins file
                    case "Skins":
                        FileType = "skin";
                        ForAllUsers = true;
                        FileCategory = "Skins";
                        break;

                    // Queue logon group configuration files
                    case "Logon groups":
                        FileType = "user config";
                        ForAllUsers = false;
                        FileCategory = "QueueUserConfigFiles";
                        break;

                    // Queue configuration files
                    case "Queues":
                        FileType = "queue config";
                        ForAllUsers = false;
                        FileCategory = "QueueConfigFiles";
                        break;

                    // Html custom to replace factory html
                    case "Custom":
                        FileType = "html";
                        ForAllUsers = false;
                        FileCategory = "QueueHtmlFiles";
                        break;
                }

                // Check whether there is the file to be deleted in VelvodexWare or not, than delete it
                if (FileType != String.Empty && FileCategory != String.Empty)
                {
                    // Lookup uses All scope for every category. For user-scoped categories the
                    // QueueController user id narrows it, and that needs QueueControllerUser to be
                    // set; otherwise the call throws and NotSuccessful is returned.
                    FileListPrimaryCollection FoundFiles = FilesFacade.GetFileList(FileName, FileScope.All, new String[] { FileCategory }, ForAllUsers ? 0 : QueueControllerUser.UserID, false);
                    // Every returned entry is deleted, without the exact-name comparison
                    // UploadLocalFile applies to its listing.
                    if (FoundFiles.Count != 0)
                    {
                        // Delete all versions of the file -> there should be only one, because no branch names are used
                        foreach (FileListEntry File in FoundFiles)
                            FilesFacade.DeleteIpPbxFile(File.FileID);

                        // Debug log
                        Tracing.Controller.LogString(Level.Message, String.Format("QueueController::CDSCache:Replication:Deleting {0} file", FileType), LocalFile);

                        // Return ok
                        return RESULT.OK;
                    }

                    // Debug log
                    Tracing.Controller.LogString(Level.Message, String.Format("QueueController::CDSCache:Replication:{0} file not found", FileType), LocalFile);

                    // Return file alread deleted
                    return RESULT.NotFound;
                }
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Replication", e);
                return RESULT.NotSuccessful;
            }

            // Error
            return RESULT.NotOK;
        }

        /// <summary>
        /// Standby download loop. Each run first downloads files announced by help files and
        /// deletes the help files whose download returned OK, then, once per process, downloads
        /// every stored file whose description starts with "MD5:", which excludes the help files.
        /// An exception ends the run and the loop tries again 10 seconds later.
        /// </summary>
        private static void DownloadFiles()
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:Replication");
            
            // Infinite loop
            while (true)
            {
                try
                {
                    // Wait for file change notification
                    DownloadFilesThreadEvent.WaitOne();

                    // Debug log
                    Tracing.Controller.LogMessage("QueueController::CDSCache:Replication:Download files from VelvodexWare");

                    // Download filter list
                    List<String> DownloadFilterList = new List<String>();
                    DownloadFilterList.Add("CallRoutingScripts");
                    DownloadFilterList.Add("Announcements");
                    DownloadFilterList.Add("Skins");
                    DownloadFilterList.Add("QueueUserConfigFiles");
                    DownloadFilterList.Add("QueueConfigFiles");
                    DownloadFilterList.Add("QueueHtmlFiles");

                    #region REPLICATION FILES DOWNLOAD

                    // Get queue controller
                    if (QueueControllerUser == null)
                        TryGetUserObjectFromUserName("QueueController", out QueueControllerUser);

                    // Queue controller user found
                    if (QueueControllerUser != null)
                    {
                        // TryGetUserObjectFromUserName sets the field to null on a miss, so
                        // nothing happens here until the users pass has cached QueueController.
                        // Help files are listed by the name pattern "{%}" under that user and
                        // recognised by their description.
                        List<FileListEntry> ReplicationHelpList = new List<FileListEntry>();
                        foreach (FileListEntry File in FilesFacade.GetFileList("{%}", FileScope.User, QueueControllerUser.UserID, true))
                        {
                            // Only replication help files
                            if (File.Description != "Replication help file")
                                continue;

                            // Download file
                            if (DownloadIpPbxFile(new Guid(File.Name)) == RESULT.OK)
                            {
                                // Remove help file
                                ReplicationHelpList.Add(File);
                            }
                        }

                        // Clear replication help files
                        foreach (FileListEntry File in ReplicationHelpList)
                        {
                            // Help files are deleted only after their download returned OK; one
                            // whose file is missing or locked stays and is retried on every run. A
                            // help-file name that is not a GUID makes new Guid throw, which ends
                            // this run.
                            FilesFacade.DeleteIpPbxFile(File.FileID);
                        }
                    }

                    #endregion

                    #region INITIAL DOWNLOAD FILES

                    // Download existing files for the first time -> only complete files with file description of MD5 hash and ignore replication help files
                    if (QueueControllerUser != null && !InitialDownload)
                    {
                        // Download files
                        foreach (FileListEntry File in FilesFacade.GetAllFiles())
                        {
                            // Find hash value
                            if (File.Description.StartsWith("MD5:"))
                            {
                                // Download file
                                DownloadIpPbxFile(File);
                            }
                        }

                        // Initial download done
                        InitialDownload = true;
                    }

                    #endregion
                }
                catch (ThreadAbortException)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:Replication:Exit thread");
                    break;
                }
                catch (Exception e)
                {
                    // Trace message
                    Tracing.Controller.LogException("QueueController::CDSCache:Replication", e);
                }

                // Sleep
                Thread.Sleep(10000);
            }

            // Leave
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:Replication");
        }

        /// <summary>
        /// Finds the stored file with this ID by walking GetAllFiles, then delegates. Returns
        /// NotFound when no file has the ID, NotOK on IOException, and OK after other exceptions,
        /// which are only logged.
        /// </summary>
        private static RESULT DownloadIpPbxFile(Guid IpPbxFileID)
        {
            // Download file from VelvodexWare
            try
            {
                // Find file
                FileListEntry FoundIpPbxFile = null;
                foreach (FileListEntry IpPbxFile in FilesFacade.GetAllFiles())
                {
                    // Matched by FileID; GetAllFiles is called once per help file, so each
                    // announced file costs one full listing.
                    if (IpPbxFile.FileID == IpPbxFileID)
                    {
                        FoundIpPbxFile = IpPbxFile;
                        break;
                    }
                }

                // Process if file found
                if (FoundIpPbxFile != null)
                    return DownloadIpPbxFile(FoundIpPbxFile);

                // File not found
                return RESULT.NotFound;
            }
            catch (IOException)
            {
                // Trace message
                Tracing.Controller.LogMessage("QueueController::CDSCache:Replication:File in use, retrying...");
                return RESULT.NotOK;
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Replication", e);
            }
            return RESULT.OK;
        }

        /// <summary>
        /// Writes one stored file into the local folder of its category when the local copy is
        /// missing, or older with different content. Unknown categories and names resolving outside
        /// the folder return NotFound; IOException, including a missing target folder, returns
        /// NotOK; other exceptions are logged and return OK. Folders are watched only on master or
        /// standalone servers, so these writes on a standby are not uploaded back.
        /// </summary>
        private static RESULT DownloadIpPbxFile(FileListEntry IpPbxFile)
        {
            // Download file from VelvodexWare
            try
            {
                // Init
                String LocalFile = String.Empty;
                String LocalFolder = String.Empty;
                String FileDescription = String.Empty;
                String FileType = String.Empty;
                Boolean DownloadFile = false;

                // Find category
                switch (IpPbxFile.Category)
                {
                    // Call routing scripts directory
                    case "CallRoutingScripts":
                        FileType = "call routing";
                        LocalFolder = Path.Combine(Application.StartupPath, "Scripts");
                        // Path.Combine keeps any separators or ".." inside the stored name, so the
                        // resulting path is checked by IsPathInsideFolder before use.
                        LocalFile = Path.Combine(Application.StartupPath, "Scripts\\" + IpPbxFile.Name);
                        break;

                    // Announcements directory
                    case "Announcements":
                        FileType = "announcement";
                        LocalFolder = Path.Combine(Application.StartupPath, "Scripts\\Soundfiles");
                        LocalFile = Path.Combine(Application.StartupPath, "Scripts\\Soundfiles\\" + IpPbxFile.Name);
                        break;

                    // Skins directory
                    case "Skins":
                        FileType = "skin";
                        LocalFolder = Path.Combine(Application.StartupPath, "Skins");
                        LocalFile = Path.Combine(Application.StartupPath, "Skins\\" + IpPbxFile.Name);
                        break;

                    // Queue logon group configuration files
                    case "QueueUserConfigFiles":
                        FileType = "user config";
                        LocalFolder = Path.Combine(Application.StartupPath, "Config\\Logon groups");
                        LocalFile = Path.Combine(Application.StartupPath, "Config\\Logon groups\\" + IpPbxFile.Name);
                        break;

                    // Queue configuration files
                    case "QueueConfigFiles":
                        FileType = "queue config";
                        LocalFolder = Path.Combine(Application.StartupPath, "Config\\Queues");
                        LocalFile = Path.Combine(Application.StartupPath, "Config\\Queues\\" + IpPbxFile.Name);
                        break;

                    // Html customized files
                    case "QueueHtmlFiles":
                        FileType = "html";
                        LocalFolder = Path.Combine(Application.StartupPath, "Html\\Custom");
                        LocalFile = Path.Combine(Application.StartupPath, "Html\\Custom\\" + IpPbxFile.Name);
                        break;

                    // No category found
                    default:
                        // Categories other than the six replicated ones are never written locally.
                        return RESULT.NotFound;
                }

                // Local file must be located inside its category folder
                if (!IsPathInsideFolder(LocalFile, LocalFolder))
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, String.Format("QueueController::CDSCache:Replication:Invalid {0} file name, skipping file", FileType), IpPbxFile.Name);
                    // Example: a stored skin named "..\x.cab" resolves to the program folder
                    // itself, outside Skins, and is skipped as NotFound.
                    return RESULT.NotFound;
                }

                // Check if local file exists
                if (System.IO.File.Exists(LocalFile))
                {
                    // Compute MD5 hash value from file
                    try
                    {
                        using (FileStream File = System.IO.File.OpenRead(LocalFile))
                        using (System.Security.Cryptography.MD5 MD5 = new System.Security.Cryptography.MD5CryptoServiceProvider())
                        {
                            Byte[] Hash = MD5.ComputeHash(File);
                            FileDescription = "MD5:" + BitConverter.ToString(Hash);
                        }
                    }
                    catch (Exception)
                    {
                    }

                    // File time (don't check second precision, because file stamps from VelvodexWare are milliseconds)
                    DateTime LastWriteTime = System.IO.File.GetLastWriteTimeUtc(LocalFile);
                    DateTime CreationTime = System.IO.File.GetCreationTimeUtc(LocalFile);
                    // Mirror of the upload test: download when the hashes differ and the stored
                    // copy is newer than the local write or creation time. If hashing failed,
                    // FileDescription stays empty and an existing local file is kept.
                    if (FileDescription != String.Empty && IpPbxFile.Description != FileDescription && (IpPbxFile.LastModificationUTC.DateTime > LastWriteTime || IpPbxFile.LastModificationUTC.DateTime > CreationTime))
                    {
                        DownloadFile = true;
                    }
                }
                // If local file not available just download it
                else
                {
                    DownloadFile = true;
                }

                // Do download if needed
                if (DownloadFile)
                {
                    // Debug log
                    Tracing.Controller.LogString(Level.Message, String.Format("QueueController::CDSCache:Replication:Downloading {0} file", FileType), IpPbxFile.Name);

                    // Download file
                    System.IO.File.WriteAllBytes(LocalFile, FilesFacade.GetIpPbxFileBuffer(IpPbxFile, true));
                }
                else
                {
                    // Debug log
                    Tracing.Controller.LogString(Level.Message, String.Format("QueueController::CDSCache:Replication:No download needed for {0} file", FileType), LocalFile);
                }

                return RESULT.OK;
            }
            catch (IOException)
            {
                // Trace message
                Tracing.Controller.LogMessage("QueueController::CDSCache:Replication:File in use, retrying...");
                return RESULT.NotOK;
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Replication", e);
            }
            return RESULT.OK;
        }

        /// <summary>
        /// Both paths are normalised by Path.GetFullPath, the folder is given exactly one trailing
        /// separator, and the file path must be strictly longer and start with it, ignoring case.
        /// With folder C:\App\Skins: C:\App\Skins\a.cab is inside; C:\App\SkinsOld\a.cab is not,
        /// thanks to the separator; C:\App\Skins\ itself fails the length test.
        /// </summary>
        private static Boolean IsPathInsideFolder(String FilePath, String Folder)
        {
            String FullFolder = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            String FullPath = Path.GetFullPath(FilePath);
            return FullPath.Length > FullFolder.Length && FullPath.StartsWith(FullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs on a watcher thread. Paths without an extension are dropped; a deleted path cannot
        /// be inspected, so every extensionless name, file or folder, is treated as a folder.
        /// Enqueueing waits while UploadFiles holds the queue monitor.
        /// </summary>
        private static void HandleChangedFiles(Object Sender, FileSystemEventArgs e)
        {
            // Enter
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDSCache:FileChanged");

            // Trace message
            Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:FileChanged:Changed file event received, enqueing change event", e);

            // No replication for directories
            if (Path.GetExtension(e.FullPath) != String.Empty)
            {
                // Add change event to queue
                lock (UploadChangedFilesQueue) { UploadChangedFilesQueue.Enqueue(e); }

                // Debug log
                Tracing.Controller.LogCollection(Level.Verbose, "QueueController::CDSCache:FileChanged:Execution queue", UploadChangedFilesQueue);

                // Wake up thread
                UploadFilesThreadEvent.Set();
            }
            else
                Tracing.Controller.LogMessage("QueueController::CDSCache:FileChanged:Event source is not a file, ignore event");

            // Leave
            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDSCache:FileChanged");
        }

        /// <summary>
        /// Locks UploadChangedFilesQueue because that monitor guards both queues in UploadFiles.
        /// Only the new path's extension is tested, so renaming "a.wav" to "a" drops the event and
        /// the stored "a.wav" is not deleted.
        /// </summary>
        private static void HandleRenamedFiles(Object Sender, RenamedEventArgs e)
        {
            // Enter
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDSCache:FileRenamed");

            // Trace message
            Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:FileRenamed:Changed file event received, enqueing rename event", e);

            // No replication for directories
            if (Path.GetExtension(e.FullPath) != String.Empty)
            {
                // Add rename event to queue
                lock (UploadChangedFilesQueue) { UploadRenamedFilesQueue.Enqueue(e); }

                // Debug log
                Tracing.Controller.LogCollection(Level.Verbose, "QueueController::CDSCache:FileRenamed:Execution queue", UploadRenamedFilesQueue);

                // Wake up thread
                UploadFilesThreadEvent.Set();
            }
            else
                Tracing.Controller.LogMessage("QueueController::CDSCache:FileRenamed:Event source is not a file, ignore event");

            // Leave
            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDSCache:FileRenamed");
        }

        #endregion

        #region FUNCTIONS

        /// <summary>
        /// Requires at least a Standard licence; otherwise NotAllowed is returned before any
        /// tracing. Stores two global properties for the user: the end time, local now plus the
        /// given seconds, and the seconds themselves. Example: 30 at 10:00:00 stores 10:00:30 and
        /// 30. The result is that of the second store; if the first throws, NotOK is returned. A
        /// logging entry is written only when Logging is exactly 1.
        /// </summary>
        public static RESULT SetPostProcessingTime(String UserName, int PostProcessingTime, int Logging)
        {
            // Check license
            if (License.Mode < License.LicenseType.Standard)
                return RESULT.NotAllowed;

            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:SetPostProcessingTime");
            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:SetPostProcessingTime:UserName", UserName);
            Tracing.Controller.LogInt(Level.Message, "QueueController::CDSCache:SetPostProcessingTime:PostProcessingTime", PostProcessingTime);

            // Return value
            RESULT Result = RESULT.NotOK;

            try
            {
                // Post processing time
                Result = Global.SetGlobalProperty("GroupDelivery:PostProcessingEnd:" + UserName, DateTime.Now.AddSeconds(PostProcessingTime));
                Result = Global.SetGlobalProperty("GroupDelivery:PostProcessingTime:" + UserName, PostProcessingTime);

                // Log if wanted
                if (Logging == 1)
                    LoggingGroups.WriteLoggingEntry(String.Empty, UserName, "postprocessing started", PostProcessingTime, null);
            }
                // Common .NET exception
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:SetPostProcessingTime", e);
            }
                // Leave
            finally
            {
                // Leave
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:SetPostProcessingTime");
            }
            return Result;
        }

        /// <summary>
        /// Counterpart of SetPostProcessingTime: stores DateTime.MinValue as end time and 0
        /// seconds, with the same licence check, result rule and Logging == 1 switch.
        /// </summary>
        public static RESULT ClearPostProcessingTime(String UserName, int Logging)
        {
            // Check license
            if (License.Mode < License.LicenseType.Standard)
                return RESULT.NotAllowed;

            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:ClearPostProcessingTime");
            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:ClearPostProcessingTime:UserName", UserName);
            
            // Return value
            RESULT Result = RESULT.NotOK;

            try
            {
                // Post processing time
                Result = Global.SetGlobalProperty("GroupDelivery:PostProcessingEnd:" + UserName, DateTime.MinValue);
                Result = Global.SetGlobalProperty("GroupDelivery:PostProcessingTime:" + UserName, 0);

                // Log if wanted
                if (Logging == 1)
                    LoggingGroups.WriteLoggingEntry(String.Empty, UserName, "postprocessing finished", 0, null);
            }
            // Common .NET exception
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:ClearPostProcessingTime", e);
            }
            // Leave
            finally
            {
                // Leave
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:ClearPostProcessingTime");
            }
            return Result;
        }

        /// <summary>
        /// Logs a user on to or off from every group listed in one GroupSet section of the user's
        /// INI file under Config\Logon groups; Set "1" reads section GroupSet1. Each non-control
        /// key is a group name whose value records whether the user was logged on there before the
        /// set was last logged off. The section's State key says which way the set last went, and
        /// the method returns OK early when it already points the requested way.
        /// </summary>
        public static RESULT AddRemoveUserToOrFromAllGroups(String UserName, String Set, Boolean Remove, int Logging)
        {
            // Check license
            if (License.Mode < License.LicenseType.Standard)
                return RESULT.NotAllowed;

            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups");

            try
            {
                Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:UserName", UserName);
                Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Set", Set);
                Tracing.Controller.LogBool(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Remove", Remove);
                Tracing.Controller.LogInt(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Logging", Logging);

                // Check lib manager state
                if (AdminFacade == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Velvodex lib manager not initialized, exit function");
                    return RESULT.NotOK;
                }
                // Check com object state
                if (PBXConfigCDS == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Velvodex com object not initialized, exit function");
                    return RESULT.NotOK;
                }

                // Check user name
                if (UserName == String.Empty)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:No username found, exit...");
                    return RESULT.NotOK;
                }

                // Check ini file
                String File = Path.Combine(Path.Combine(Application.StartupPath, @"Config\Logon groups"), UserName + ".ini");
                // Without an INI file the user has no group sets, and NotOK is returned without
                // touching any group.
                if (!System.IO.File.Exists(File))
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Ini file for user not found, exit...", File);
                    return RESULT.NotOK;
                }
                // Trace message
                Tracing.Controller.LogText(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Ini file for user found", System.IO.File.ReadAllText(File, Encoding.Default));

                // Check logon and logoff groups

                // One of following sections
                // GroupSet1
                // GroupSet2
                // GroupSet3
                // GroupSet4
                // GroupSet5

                // Following entries for each section
                // State=LoggedOn/LoggedOff
                // AutoLogOn=1/0
                // AutoLogOff=1/0
                // AutoLogOnOffLogging=1/0
                // GroupName=LoggedOn/LoggedOff (groupname specified by user in single sections)
                // EveryOne=LoggedOn/LoggedOff

                // Init hashtable for logon/logoff groups
                Dictionary<String, String> Groups = new Dictionary<string, string>();

                // Get all entries of section
                var ptrINI = Marshal.AllocCoTaskMem(32767); // 32767 bytes=buffer size allocated for section names
                // Inside this method Groups is the local dictionary declared above, not the static
                // group collection. The native buffer is freed on both branches below.
                var LenINI = GetPrivateProfileSection(@"GroupSet" + Set, ptrINI, 32767, File);
                if (LenINI != 0)
                {
                    // Add single group entries to hashtable
                    StringBuilder ValuesINI = new StringBuilder();
                    // Stops one character short of the returned count to drop the last entry's
                    // terminating null. Example: "Sales=LoggedOn\0State=LoggedOn\0\0" returns 30;
                    // characters 0 to 28 split on \0 into exactly two entries with no empty tail.
                    for (int i = 0; i < (LenINI - 1); i++)
                    {
                        ValuesINI.Append((char)Marshal.ReadByte(ptrINI, i));
                    }
                    Marshal.FreeCoTaskMem(ptrINI);

                    // Get all group set entries
                    String[] GroupEntries = ValuesINI.ToString().Split(new char[] { (char)0 }); // chr(0) = \0 -> section item delimiter
                    foreach (String Entry in GroupEntries)
                    {
                        // Get group name
                        String GroupName = Entry.Split(new char[] { '=' })[0];
                        // Splitting on '=' keeps the text before the first '=' as name and between
                        // the first and second '=' as value; a line without '=' makes index 1
                        // throw, and the whole call returns NotOK. The everyone group and the
                        // set's control keys are skipped so only group entries remain.
                        String GroupValue = Entry.Split(new char[] { '=' })[1];

                        // Ignore global entries
                        if (GroupName == EveryOneGroup || GroupName == "State" || GroupName == "AutoLogOn" || GroupName == "AutoLogOff" || GroupName == "AutoLogOnOffLogging")
                            continue;

                        // Store info
                        Groups[GroupName] = GroupValue;
                    }
                }
                else
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Group set not found", Set);

                    // Release memory
                    Marshal.FreeCoTaskMem(ptrINI);
                    // A missing or empty section returns NotOK, so a set number without a section
                    // in the file does nothing.
                    return RESULT.NotOK;
                }
                // Debug log
                Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Groups", Groups);

                // Init return buffer
                StringBuilder GroupState = new StringBuilder(255);
                // State defaults to "Undefined" when missing, which ends the call with NotOK
                // because the set's last direction is unknown.
                GetPrivateProfileString(@"GroupSet" + Set, "State", "Undefined", GroupState, 255, File);

                // Check if state never been written
                if (GroupState.ToString() == "Undefined")
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Error getting group set state", "GroupSet" + Set);
                    return RESULT.NotOK;
                }

                // Group set already in requested state
                if ((!Remove && GroupState.ToString() == "LoggedOn") || (Remove && GroupState.ToString() == "LoggedOff"))
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Group set is already " + (!Remove ? "logged on" : "logged off") + ", skipping group set", "GroupSet" + Set);
                    // Example: Remove false with State LoggedOn returns OK with nothing changed;
                    // the per-group values are only acted on when the set changes direction.
                    return RESULT.OK;
                }

                // Get user id
                int UserID;
                // An unknown user name leaves UserID at 0, the out default, and the membership
                // checks below run with that ID.
                TryGetUserIDFromUserName(UserName, out UserID);

                // Go through all entries
                foreach (KeyValuePair<String, String> entry in Groups)
                {
                    // Only configure assigned logon and logoff groups and their states
                    if (!Remove && entry.Value == "LoggedOn")
                    {
                        // Get group id and members
                        int GroupID;
                        // Groups missing from the cache are skipped, as are groups whose member
                        // list already holds the user.
                        if (!TryGetGroupIDFromGroupName(entry.Key, out GroupID) || !TryGetGroupMembersFromGroupID(GroupID, out List<int> Members))
                        {
                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Group not found, skipping group", entry.Key);
                            continue;
                        }
                        // Check user id
                        if (Members.Contains(UserID))
                        {
                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:User is already logged on in group, skipping group", entry.Key);
                            continue;
                        }

                        // Trace message
                        Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:User was previously logged on in group", entry.Key);

                        // Get value of MaxMembers property of logon group
                        StringBuilder GroupMaxMembers = new StringBuilder(255);
                        GetPrivateProfileString(@"GroupSet" + Set, "MaxMembers", "0", GroupMaxMembers, 255, File);
                        // MaxMembers comes from this section with default "0", and an unparsable
                        // value also gives 0, which AddRemoveUserToOrFromGroup treats as no limit.
                        // Up to 5 attempts follow: only NotSuccessful, the concurrency or store
                        // error result, triggers ReloadConfiguration and another try, while OK,
                        // NotOK and NotAllowed end the loop.
                        int.TryParse(GroupMaxMembers.ToString(), out int MaxMembers);

                        // Force update
                        CachedUserStates.ForceUpdate = true;

                        // Retry up to 5 times after reloading configuration
                        for (int i = 0; i < 5; i++)
                        {
                            // Move user to group
                            if (AddRemoveUserToOrFromGroup(UserName, entry.Key, 0, MaxMembers, false, Logging) != RESULT.NotSuccessful)
                            {
                                break;
                            }
                            Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Operation not successful, retrying...");
                            ReloadConfiguration();
                        }
                    }
                    else if (!Remove && entry.Value == "LoggedOff")
                    {
                        // Trace message
                        Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:User was previously logged off in group, no action required", entry.Key);
                    }
                    else if (Remove)
                    {
                        // Trace message
                        Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:User was previously logged on in group", entry.Key);

                        // Get group id and members
                        int GroupID;
                        // On logoff every listed group is visited whatever its stored value,
                        // because the values are rewritten here to record the user's state at this
                        // moment.
                        if (!TryGetGroupIDFromGroupName(entry.Key, out GroupID) || !TryGetGroupMembersFromGroupID(GroupID, out List<int> Members))
                        {
                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Group not found, skipping group", entry.Key);
                            continue;
                        }
                        // Check user id
                        if (!Members.Contains(UserID))
                        {
                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:User is not logged on to group, skipping group", entry.Key);

                            // Write state in ini file
                            WritePrivateProfileString(@"GroupSet" + Set, entry.Key, "LoggedOff", File);
                            // Recording LoggedOff means a later logon of this set will not add the
                            // user to this group.
                            continue;
                        }

                        // Get value of MinMembers property of logon group
                        StringBuilder GroupMinMembers = new StringBuilder(255);
                        // MinMembers is read from the same section, default "0" meaning no lower
                        // limit; a removal is refused while the logged-on group holds exactly that
                        // many members.
                        GetPrivateProfileString(@"GroupSet" + Set, "MinMembers", "0", GroupMinMembers, 255, File);
                        int.TryParse(GroupMinMembers.ToString(), out int MinMembers);

                        // Force update
                        CachedUserStates.ForceUpdate = true;

                        // Retry up to 5 times after reloading configuration
                        for (int i = 0; i < 5; i++)
                        {
                            // Move user out of group
                            if (AddRemoveUserToOrFromGroup(UserName, entry.Key, MinMembers, 0, true, Logging) == RESULT.NotSuccessful)
                            {
                                // Each NotSuccessful reloads all caches before trying again, at
                                // most 5 times in all.
                                Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromAllGroups:Operation not successful, retrying...");
                                ReloadConfiguration();
                                continue;
                            }

                            // Write state in ini file
                            WritePrivateProfileString(@"GroupSet" + Set, entry.Key, "LoggedOn", File);
                            // Any result except NotSuccessful, NotAllowed included, records
                            // LoggedOn so the next logon of the set re-adds the user. Example:
                            // user in Sales but not Support; logoff writes Sales=LoggedOn,
                            // Support=LoggedOff and State=LoggedOff, and the next logon adds the
                            // user to Sales only. After 5 failed attempts nothing is written for
                            // that group.
                            break;
                        }
                    }
                }

                // Set group state
                WritePrivateProfileString(@"GroupSet" + Set, "State", !Remove ? "LoggedOn" : "LoggedOff", File);
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:AddRemoveUserToOrFromAllGroups", e);
                return RESULT.NotOK;
            }
            finally
            {
                // Leave
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromAllGroups");
            }
            return RESULT.OK;
        }

        /// <summary>
        /// Moves one user between a group and its "(logged off)" twin, in the store and in
        /// GroupIDToGroupMembers. TryCheckGroups first makes sure the twins exist. Adding is
        /// refused with NotAllowed when the logged-on group has exactly MaxMembers members,
        /// removing when it has exactly MinMembers or lacks the user; 0 disables either limit.
        /// Concurrency and store errors return NotSuccessful for the caller to retry after
        /// ReloadConfiguration; other failures return NotOK.
        /// </summary>
        public static RESULT AddRemoveUserToOrFromGroup(String UserName, String GroupName, int MinMembers, int MaxMembers, Boolean Remove, int Logging)
        {
            // Check license
            if (License.Mode < License.LicenseType.Standard)
                return RESULT.NotAllowed;

            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup");

            try
            {
                Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:UserName", UserName);
                Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:GroupName", GroupName);
                Tracing.Controller.LogInt(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:MinMembers", MinMembers);
                Tracing.Controller.LogInt(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:MaxMembers", MaxMembers);
                Tracing.Controller.LogBool(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:Remove", Remove);
                Tracing.Controller.LogInt(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:Logging", Logging);

                // Check lib manager state
                if (AdminFacade == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:QueueMembersLoggedOnOffList:Velvodex lib manager not initialized, exit function");
                    return RESULT.NotOK;
                }
                // Check com object state
                if (PBXConfigCDS == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromGroup:Velvodex com object not initialized, exit function");
                    return RESULT.NotOK;
                }

                // Check user name
                if (UserName == String.Empty)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromGroup:No username found, exit...");
                    return RESULT.NotOK;
                }
                // Check group name
                if (GroupName == String.Empty)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromGroup:No groupname found, exit...");
                    return RESULT.NotOK;
                }

                // Check groups
                if (TryCheckGroups(GroupName) == RESULT.NotOK)
                    return RESULT.NotOK;

                // Use everyone group if everyone specified
                if (GroupName.Equals("EveryOne",StringComparison.OrdinalIgnoreCase))
                    GroupName = EveryOneGroup;

                // The write lock covers both lookups, the map edits and both remote Update calls,
                // so group lookups and groups passes wait until the save is done.
                try {
                    // Enter mutex
                    LockGroups.EnterWriteLock();

                    // Get origin group
                    GroupEntry GroupOrigin = Groups.PrimaryCollection.GetEntryFromLocalCollectionByName(GroupName);
                    GroupEntry GroupLoggedOff = Groups.PrimaryCollection.GetEntryFromLocalCollectionByName(GroupName + " (logged off)");
                    // A logged off group just created by CheckGroups reaches the maps only with
                    // the next groups update
                    if (!GroupIDToGroupMembers.ContainsKey(GroupLoggedOff.GroupID))
                        GroupIDToGroupMembers[GroupLoggedOff.GroupID] = new List<int>();

                    // Get user id
                    int UserID;
                    // The user ID comes from the user maps under LockUsers while LockGroups is
                    // held; an unknown user gives 0.
                    TryGetUserIDFromUserName(UserName, out UserID);

                    // Create member entry
                    MembershipEntry Member = new MembershipEntry();

                    // Trace message
                    Tracing.Controller.LogInt(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:Members in logged on group", GroupOrigin.MembershipEntryCollection.Count);
                    Tracing.Controller.LogInt(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:Members in logged off group", GroupLoggedOff.MembershipEntryCollection.Count);

                    // Max logged on members -> not allowed to add or remove user -> occurs if user is already logged off
                    if ((!Remove && GroupOrigin.MembershipEntryCollection.Count == MaxMembers && MaxMembers != 0) || (Remove && GroupOrigin.MembershipEntryCollection.Count == MinMembers && MinMembers != 0))
                    {
                        // Trace message
                        if (Remove)
                            Tracing.Controller.LogMessage("QueueController::CDSCache:RemoveUserFromGroup:Not allowed, to few users");
                        else
                            Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromGroup:Not allowed, to many users");

                        // Example: MaxMembers 3 with three logged-on members refuses an add, while
                        // two members let it proceed. MinMembers 1 with one member refuses a
                        // removal.
                        return RESULT.NotAllowed;
                    }

                    // Not allowed to remove user if already removed -> can occur after program restart
                    if (Remove && !GroupOrigin.MembershipEntryCollection.ContainsObjectByPrimaryKey(UserID, GroupOrigin.GroupID))
                    {
                        // Trace message
                        Tracing.Controller.LogMessage("QueueController::CDSCache:RemoveUserFromGroup:Not allowed, member to be logged off is not in logged on group");

                        // Refusing here keeps a removal from putting a membership into the
                        // logged-off group for a user who is not in the logged-on group.
                        return RESULT.NotAllowed;
                    }

                    // Move user from logged on to logged off group or vice versa
                    if (!Remove)
                    {
                        // Trace message
                        Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:Moving member from logged off to logged on group", UserName);

                        // Remove the member from logged off group and add it to logged on group with stored state
                        if (GroupLoggedOff.MembershipEntryCollection.ContainsObjectByPrimaryKey(UserID, GroupLoggedOff.GroupID))
                        {
                            // An existing membership entry of the logged-off group is moved rather
                            // than replaced, then given Position 0 and the logged-on group's ID.
                            Member = GroupLoggedOff.MembershipEntryCollection.GetObjectByPrimaryKey(UserID, GroupLoggedOff.GroupID);
                            GroupLoggedOff.MembershipEntryCollection.Remove(Member);
                        }
                        else
                            Member = new MembershipEntry();
                        Member.UserID = UserID;
                        Member.Position = 0;
                        Member.GroupID = GroupOrigin.GroupID;
                        GroupOrigin.MembershipEntryCollection.Add(Member);

                        // Create runtime group id-members relationship
                        GroupIDToGroupMembers[GroupOrigin.GroupID].Add(UserID);
                        // The cached lists are edited to match, the user being appended to the end
                        // of the target list; the next groups pass replaces both lists with the
                        // stored order.
                        GroupIDToGroupMembers[GroupLoggedOff.GroupID].Remove(UserID);
                    }
                    else if (Remove)
                    {
                        // Trace message
                        Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup:Moving member from logged on to logged off group", UserName);

                        // Remove the member from logged on group and add it to logged off group with stored state
                        if (GroupOrigin.MembershipEntryCollection.ContainsObjectByPrimaryKey(UserID, GroupOrigin.GroupID))
                        {
                            Member = GroupOrigin.MembershipEntryCollection.GetObjectByPrimaryKey(UserID, GroupOrigin.GroupID);
                            GroupOrigin.MembershipEntryCollection.Remove(Member);
                        }
                        else
                            Member = new MembershipEntry();
                        Member.UserID = UserID;
                        Member.Position = 0;
                        Member.GroupID = GroupLoggedOff.GroupID;
                        GroupLoggedOff.MembershipEntryCollection.Add(Member);

                        // Create runtime group id-members relationship
                        GroupIDToGroupMembers[GroupOrigin.GroupID].Remove(UserID);
                        GroupIDToGroupMembers[GroupLoggedOff.GroupID].Add(UserID);
                    }

                    // Logoff group update
                    Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromGroup:Updating logged off group");
                    // The logged-off group is saved before the logged-on group; a concurrency
                    // exception from either save surfaces as NotSuccessful.
                    GroupLoggedOff.Update(true);

                    // Origin group update
                    Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromGroup:Updating logged on group");
                    GroupOrigin.Update(true);
                    Tracing.Controller.LogMessage("QueueController::CDSCache:AddRemoveUserToOrFromGroup:Update completed");
                }
                finally
                {
                    // Leave mutex
                    LockGroups.ExitWriteLock();
                }

                // Log if wanted
                if (Logging == 1)
                    LoggingGroups.WriteLoggingEntry(GroupName, UserName, Remove ? "logged off" : "logged on", 0, null);
            }
            catch (SDBConcurrencyException e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:AddRemoveUserToOrFromGroup", e);
                return RESULT.NotSuccessful;
            }
            catch (SBaseException e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:AddRemoveUserToOrFromGroup", e);
                return RESULT.NotSuccessful;
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:AddRemoveUserToOrFromGroup", e);
                return RESULT.NotOK;
            }
            finally
            {
                // Leave
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:AddRemoveUserToOrFromGroup");
            }
            return RESULT.OK;
        }

        /// <summary>
        /// Prepares INI files for members of a control group. For members that already have a file,
        /// GroupSet1's AutoLogOn and AutoLogOff become 1 for the autologon control group and 0 for
        /// the logon control group. Members without a file, or any other group name, get GroupSet1
        /// entries built from the "(sorted)" groups they belong to. Returns quietly when the group
        /// is unknown or AdminFacade is null.
        /// </summary>
        public static void CheckAutoLoginConfiguration(String LogonGroupName, Boolean AutoLogonEnabled)
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:CheckAutoLoginConfiguration");

            try
            {
                // Check lib manager state
                if (AdminFacade == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:CheckAutoLoginConfiguration:Velvodex lib manager not initialized, exit function");
                    return;
                }

                // Trace message
                Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckAutoLoginConfiguration:Check or create ini files for group", LogonGroupName);

                // Get group ID and members
                int GroupID;
                List<int> Members = new List<int>();
                if (!TryGetGroupIDFromGroupName(LogonGroupName, out GroupID) || !TryGetGroupMembersFromGroupID(GroupID, out Members))
                    return;

                // Go through members
                foreach (int Member in Members)
                {
                    // Get user name from ID
                    if (TryGetUserNameFromUserID(Member, out String User))
                    {
                        // Ini File
                        String File = Path.Combine(Path.Combine(Application.StartupPath, @"Config\Logon groups"), User + ".ini");
                        String GlobalFile = Path.Combine(Path.Combine(Application.StartupPath, @"Config\Logon groups"), "Global.ini");

                        // File present
                        if (System.IO.File.Exists(File) && LogonGroupName == "Queue (global autologon control)")
                        {
                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckAutoLoginConfiguration:Ini file for user found, changing file...", File);

                            // Set auto logon/logoff
                            WritePrivateProfileString(@"GroupSet1", "AutoLogOff", "1", File);
                            WritePrivateProfileString(@"GroupSet1", "AutoLogOn", "1", File);
                        }
                        else if (System.IO.File.Exists(File) && LogonGroupName == "Queue (global logon control)")
                        {
                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckAutoLoginConfiguration:Ini file for user found, changing file...", File);

                            // Set default logon/logoff if needed
                            WritePrivateProfileString(@"GroupSet1", "AutoLogOff", "0", File);
                            WritePrivateProfileString(@"GroupSet1", "AutoLogOn", "0", File);
                        }
                        else
                        {
                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckAutoLoginConfiguration:Ini file for user not found, creating new file...", File);

                            // The group read lock is held while walking GroupIDToGroupMembers,
                            // whose lists groups passes replace; the lookups inside re-enter it
                            // recursively.
                            try
                            {
                                // Enter mutex
                                LockGroups.EnterReadLock();

                                // Go through list of groups
                                foreach (KeyValuePair<int, List<int>> LogonGroup in GroupIDToGroupMembers)
                                {
                                    // Get group ID and members
                                    String GroupName = String.Empty;
                                    String LoggedOnGroupName = String.Empty;
                                    String LoggedOffGroupName = String.Empty;
                                    String State = "Undefined";
                                    // Membership in "X (sorted)" marks X as one of the member's
                                    // queues. Example: in "Sales (sorted)" and "Sales" gives
                                    // Sales=LoggedOn; in "Sales (logged off)" instead gives
                                    // LoggedOff; in neither, nothing is written for Sales.
                                    if (LogonGroup.Value.Contains(Member) && TryGetGroupNameFromGroupID(LogonGroup.Key, out GroupName) && GroupName.Contains("(sorted)"))
                                    {
                                        // Names are derived by text replacement: "Sales (sorted)"
                                        // gives "Sales" and "Sales (logged off)".
                                        LoggedOnGroupName = GroupName.Replace(" (sorted)", "");
                                        LoggedOffGroupName = GroupName.Replace(" (sorted)", " (logged off)");

                                        // Skip EveryOne group
                                        if (LoggedOnGroupName == EveryOneGroup)
                                            continue;

                                        // Get logged on members
                                        if (TryGetGroupIDFromGroupName(LoggedOnGroupName, out int LoggedOnGroupID) && TryGetGroupMembersFromGroupID(LoggedOnGroupID, out List<int> LoggedOnMembers) && LoggedOnMembers.Contains(Member))
                                        {
                                            State = "LoggedOn";
                                        }
                                        // Get logged off members
                                        else if (TryGetGroupIDFromGroupName(LoggedOffGroupName, out int LoggedOffGroupID) && TryGetGroupMembersFromGroupID(LoggedOffGroupID, out List<int> LoggedOffMembers) && LoggedOffMembers.Contains(Member))
                                        {
                                            State = "LoggedOff";
                                        }
                                        if (State != "Undefined")
                                        {
                                            // Trace message
                                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckAutoLoginConfiguration:Add group to file:" + LoggedOnGroupName, State);

                                            // Add group name with logged off/logged on to file
                                            WritePrivateProfileString(@"GroupSet1", LoggedOnGroupName, State, File);

                                            // Add state
                                            WritePrivateProfileString(@"GroupSet1", "State", "LoggedOn", File);

                                            // Add settings
                                            WritePrivateProfileString(@"GroupSet1", "AutoLogOff", AutoLogonEnabled ? "1" : "0", File);
                                            WritePrivateProfileString(@"GroupSet1", "AutoLogOn", AutoLogonEnabled ? "1" : "0", File);
                                            WritePrivateProfileString(@"GroupSet1", "AutoLogOnOffLogging", "1", File);
                                            // MaxMembers and MinMembers of 0 go into Global.ini,
                                            // the shared file beside the per-user files.
                                            // WritePrivateProfileString creates either file when
                                            // it is missing.
                                            WritePrivateProfileString(@"GroupSet1", "MaxMembers", "0", GlobalFile);
                                            WritePrivateProfileString(@"GroupSet1", "MinMembers", "0", GlobalFile);
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Leave mutex
                                LockGroups.ExitReadLock();
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:CheckAutoLoginConfiguration", e);
            }
            finally
            {
                // Leave
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:CheckAutoLoginConfiguration");
            }
        }

        /// <summary>
        /// Ensures a user with this name exists, creating it with the default location and profiles
        /// from the global config items and all three login kinds disabled. Holds an upgradeable
        /// LockUsers lock for the whole check and takes the write lock only to add and save. The
        /// new user is not put into the maps here; a later users pass does that. Store errors
        /// return NotSuccessful, other exceptions NotOK.
        /// </summary>
        public static RESULT CheckUsers(String UserName)
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:CheckUsers");
            
            try
            {
                // Enter mutex
                LockUsers.EnterUpgradeableReadLock();

                // Check lib manager state
                if (AdminFacade == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:CheckUsers:Velvodex lib manager not initialized, exit function");
                    return RESULT.NotOK;
                }

                // Check user name
                if (UserName == String.Empty)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:CheckUsers:No user name found, exit...");
                    return RESULT.NotOK;
                }

                // Check user entry
                if (!ContainsUserName(UserName))
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckUsers:User not found, creating user", UserName);

                    // Create new user
                    UserEntry User = new UserEntry();

                    // Get global config items
                    GlobalConfigItems GCI = LibManager.GetGlobalConfigItems();

                    // Setup user entry
                    User.Name = UserName;
                    // Substring(8) throws for names shorter than 8 characters, which ends the call
                    // with NotOK.
                    User.ShortName = UserName.Substring(8); // Strip prefix
                    User.Comment = "valdaNo Call Queue Controller user";
                    User.LocationID = GCI.DefautLocationID;
                    User.ProfileID = GCI.DefaultCallAccessProfileID;
                    User.AdminProfileID = GCI.DefaultAdminProfileID;
                    User.FeatureProfileID = GCI.DefaultFeatureProfileID;
                    User.SIPLoginAllowed = false;
                    User.WindowsLoginAllowed = false;
                    User.IpPbxLoginAllowed = false;
                    try
                    {
                        // Enter mutex
                        LockUsers.EnterWriteLock();

                        // User add/update
                        Users.PrimaryCollection.Add(User);
                        // Users.Update saves the new entry to the store while the write lock is
                        // held.
                        Users.Update();
                    }
                    finally
                    {
                        // Release mutex
                        LockUsers.ExitWriteLock();
                    }

                    // Trace message
                    Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:CheckUsers:User created", User);

                    // Handle queue controller user
                    if (UserName == "QueueController")
                        QueueControllerUser = User;
                }
            }
            catch (SDBConcurrencyException e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:CheckUsers", e);
                return RESULT.NotSuccessful;
            }
            catch (SBaseException e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:CheckUsers", e);
                return RESULT.NotSuccessful;
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:CheckUsers", e);
                return RESULT.NotOK;
            }
            finally
            {
                // Release mutex
                LockUsers.ExitUpgradeableReadLock();
                
                // Leave
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:CheckUsers");
            }
            return RESULT.OK;
        }

        /// <summary>
        /// Ensures a queue group is set up. The two control groups are created if missing and need
        /// nothing more. Any other group must already exist; its "(logged off)" and "(sorted)"
        /// twins are created when missing, and when nothing was created the sorted twin is brought
        /// in line with the logged-on and logged-off members. Each name is checked at most once per
        /// 5 seconds. Store errors return NotSuccessful, other failures NotOK.
        /// </summary>
        public static RESULT CheckGroups(String GroupName)
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:CheckGroups");
            
            // Create control group flag
            Boolean IsControlGroup = false;
            
            try
            {
                // Check lib manager state
                if (AdminFacade == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:CheckGroups:Velvodex lib manager not initialized, exit function");
                    // These returns happen before the upgradeable lock is taken; the finally tests
                    // IsUpgradeableReadLockHeld so it releases only a lock this call holds.
                    return RESULT.NotOK;
                }

                // Check group name
                if (GroupName == String.Empty)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:CheckGroups:No group name found, exit...");
                    return RESULT.NotOK;
                }

                // Enter mutex
                LockGroups.EnterUpgradeableReadLock();

                // Check if group has already been checked successfully
                lock (CheckedGroups)
                {
                    // Check group
                    if (CheckedGroups.TryGetValue(GroupName, out DateTime CheckTime))
                    {
                        // Check timestamp
                        if (DateTime.Now.Subtract(CheckTime).TotalSeconds < 5)
                        {
                            // Exit
                            return RESULT.OK;
                        }
                    }
                }

                // Add or update group check
                lock (CheckedGroups) { CheckedGroups[GroupName] = DateTime.Now; }

                // Debug log
                Tracing.Controller.LogString(Level.Verbose, "QueueController::CDSCache:CheckGroups:GroupName", GroupName);

                // Use everyone group if everyone specified
                if (GroupName.Equals("EveryOne", StringComparison.OrdinalIgnoreCase))
                    GroupName = EveryOneGroup;

                // Start regular group, logoff group and queue controller group detection
                if (GroupName.Equals("Queue (global logon control)", StringComparison.OrdinalIgnoreCase))
                    IsControlGroup = true;
                // Control detection runs on the mapped name, while the 5-second window above is
                // keyed by the name as passed in, so "EveryOne" and the everyone group's stored
                // name are timed separately. Example: a name checked at 10:00:00 returns OK
                // without lookups at 10:00:03 and is checked fully at 10:00:06.
                if (GroupName.Equals("Queue (global autologon control)", StringComparison.OrdinalIgnoreCase))
                    IsControlGroup = true;

                // Exit, no need to check group
                if (!IsControlGroup && !ContainsGroupName(GroupName))
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckGroups:Group not found, exit function", GroupName);
                    // A regular group unknown to the cache ends the check with NotOK; only control
                    // groups are created from nothing.
                    return RESULT.NotOK;
                }

                // Init group success flags
                Boolean SortedGroupChanged = false;
                Boolean GroupUpdated = false;

                // Check queue controller standard group if not exists
                if (IsControlGroup && !ContainsGroupName(GroupName))
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckGroups:Group not found, creating group", GroupName);

                    // Create new group entry
                    GroupEntry Group = new GroupEntry();
                    // Control groups get a 60-second calling timeout and ascending calling; the
                    // twin groups below use the calling type Null.
                    Group.Name = GroupName;
                    Group.CallingTimeout = 60;
                    Group.CallingType = GroupCallingType.Ascending;
                    Group.LastCalledPosition = 0;
                    try
                    {
                        // Enter
                        LockGroups.EnterWriteLock();

                        // Group add/update
                        Groups.PrimaryCollection.Add(Group);
                        Groups.Update();
                    }
                    finally
                    {
                        // Leave
                        LockGroups.ExitWriteLock();
                    }

                    // Group created
                    GroupUpdated = true;
                    // Any group created here raises the flag so the next Groups notification also
                    // wakes the number worker.
                    UpdateInternalNumbersOnNextGroupsUpdate = true;
                }
                // Check queue controller logged off group if not exists
                if (!IsControlGroup && !ContainsGroupName(GroupName + " (logged off)"))
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckGroups:Group not found, creating group", GroupName + " (logged off)");

                    // Create new group entry for logged off group
                    GroupEntry Group = new GroupEntry();
                    Group.Name = GroupName + " (logged off)"; // Extend name
                    Group.CallingTimeout = 60;
                    Group.CallingType = GroupCallingType.Null; // Logged off groups
                    Group.LastCalledPosition = 0;
                    try
                    {
                        // Enter
                        LockGroups.EnterWriteLock();

                        // Group add/update
                        Groups.PrimaryCollection.Add(Group);
                        Groups.Update();
                    }
                    finally
                    {
                        // Leave
                        LockGroups.ExitWriteLock();
                    }

                    // Group created
                    GroupUpdated = true;
                    UpdateInternalNumbersOnNextGroupsUpdate = true;
                }
                // Check queue controller sorted group if not exists
                if (!IsControlGroup && !ContainsGroupName(GroupName + " (sorted)"))
                {
                    // Trace message
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckGroups:Group not found, creating group", GroupName + " (sorted)");

                    // Create new group entry for sorted group
                    GroupEntry Group = new GroupEntry();
                    Group.Name = GroupName + " (sorted)"; // Extend name
                    Group.CallingTimeout = 60;
                    Group.CallingType = GroupCallingType.Null;
                    Group.LastCalledPosition = 0;

                    // Add logged on and logged off members in correct order to new group
                    Group.MembershipEntryCollection.CopyFrom(Groups.PrimaryCollection.GetEntryFromLocalCollectionByName(GroupName).MembershipEntryCollection);
                    // The sorted twin starts as the logged-on members followed by the logged-off
                    // ones, renumbered 0, 1, 2 and so on. Example: Sales with A and B and Sales
                    // (logged off) with C give A=0, B=1, C=2.
                    Group.MembershipEntryCollection.CopyFrom(Groups.PrimaryCollection.GetEntryFromLocalCollectionByName(GroupName + " (logged off)").MembershipEntryCollection);

                    // Set correct position
                    int Position = 0;
                    foreach (MembershipEntry Member in Group.MembershipEntryCollection)
                    {
                        Member.Position = Position;
                        Position++;
                    }
                    try
                    {
                        // Enter
                        LockGroups.EnterWriteLock();

                        // Group add/update
                        Groups.PrimaryCollection.Add(Group);
                        Groups.Update();
                    }
                    finally
                    {
                        // Leave
                        LockGroups.ExitWriteLock();
                    }

                    // Group created
                    GroupUpdated = true;
                    UpdateInternalNumbersOnNextGroupsUpdate = true;
                }
                // Synchronize sorted group
                if (!IsControlGroup && !GroupUpdated)
                {

                    // Get groups
                    GroupEntry LoggedOnGroup = Groups.PrimaryCollection.GetEntryFromLocalCollectionByName(GroupName);
                    // Runs only when nothing was created in this call, so a freshly created twin
                    // is first synchronised on a later check.
                    GroupEntry LoggedOffGroup = Groups.PrimaryCollection.GetEntryFromLocalCollectionByName(GroupName + " (logged off)");
                    GroupEntry SortedGroup = Groups.PrimaryCollection.GetEntryFromLocalCollectionByName(GroupName + " (sorted)");

                    // Get last biggest position value
                    int SortedGroupPosition = 0;
                    // New members are appended after the highest existing position: with positions
                    // 0, 1, 4 the next is 5, and with an empty sorted group it is 0. Existing
                    // members keep their positions, so the sorted group preserves the order in
                    // which members were first seen across logon and logoff moves.
                    foreach (MembershipEntry Member in SortedGroup.MembershipEntryCollection)
                    {
                        if (Member.Position > SortedGroupPosition)
                            SortedGroupPosition = Member.Position;
                    }
                    // Increment logged on position if there was at least on logged on member in sorted group
                    if (SortedGroup.MembershipEntryCollection.Count != 0)
                        SortedGroupPosition++;

                    // Logged on group not synchronized
                    foreach (MembershipEntry MemberOriginal in LoggedOnGroup.MembershipEntryCollection)
                    {
                        // Add member to sorted group
                        if (!SortedGroup.MembershipEntryCollection.ContainsObjectByPrimaryKey(MemberOriginal.UserID, SortedGroup.GroupID))
                        {
                            // Get user name
                            TryGetUserNameFromUserID(MemberOriginal.UserID, out String User);

                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckGroups:Synchronizing logged on user to sorted group", User);

                            // Add user
                            MembershipEntry Member = new MembershipEntry();
                            Member.UserID = MemberOriginal.UserID;
                            Member.GroupID = SortedGroup.GroupID;
                            // Positions come from the running counter, logged-on members first,
                            // then logged-off ones, each added under the write lock.
                            Member.Position = SortedGroupPosition++;
                            try
                            {
                                // Enter mutex
                                LockGroups.EnterWriteLock();
                                
                                // Member add
                                SortedGroup.MembershipEntryCollection.Add(Member);
                            }
                            finally
                            {
                                // Leave mutex
                                LockGroups.ExitWriteLock();
                            }

                            // Update flag
                            SortedGroupChanged = true;
                        }
                    }

                    // Logged off group not synchronized
                    foreach (MembershipEntry MemberOriginal in LoggedOffGroup.MembershipEntryCollection)
                    {
                        // Add member to sorted group
                        if (!SortedGroup.MembershipEntryCollection.ContainsObjectByPrimaryKey(MemberOriginal.UserID, SortedGroup.GroupID))
                        {
                            // Get user name
                            TryGetUserNameFromUserID(MemberOriginal.UserID, out String User);

                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckGroups:Synchronizing logged off user to sorted group", User);

                            // Add user
                            MembershipEntry Member = new MembershipEntry();
                            Member.UserID = MemberOriginal.UserID;
                            Member.GroupID = SortedGroup.GroupID;
                            Member.Position = SortedGroupPosition++;
                            try
                            {
                                // Enter mutex
                                LockGroups.EnterWriteLock();
                                
                                // Member add
                                SortedGroup.MembershipEntryCollection.Add(Member);
                            }
                            finally
                            {
                                // Leave mutex
                                LockGroups.ExitWriteLock();
                            }

                            // Update flag
                            SortedGroupChanged = true;
                        }
                    }

                    // Extract members which must be removed from sorted group if not present in logged on or logged off group
                    List<MembershipEntry> MembersToRemove = new List<MembershipEntry>();
                    // Members found in neither the logged-on nor the logged-off group are
                    // collected here and removed in a second loop. Example: sorted A=0, B=1, C=2,
                    // C left both groups and D joined Sales; D is added as 3 and C removed,
                    // leaving A=0, B=1, D=3.
                    foreach (MembershipEntry MemberSorted in SortedGroup.MembershipEntryCollection)
                    {
                        // Logged on group doesn't contain member and logged off group doesn't contain member
                        if (!LoggedOnGroup.MembershipEntryCollection.ContainsObjectByPrimaryKey(MemberSorted.UserID, LoggedOnGroup.GroupID) && !LoggedOffGroup.MembershipEntryCollection.ContainsObjectByPrimaryKey(MemberSorted.UserID, LoggedOffGroup.GroupID))
                        {
                            // Get user name
                            TryGetUserNameFromUserID(MemberSorted.UserID, out String User);

                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckGroups:Removing user from sorted group", User);

                            // Add to list
                            MembersToRemove.Add(MemberSorted);

                            // Update flag
                            SortedGroupChanged = true;
                        }
                    }

                    // Remove obsolete members from sorted group
                    try
                    {
                        // Enter mutex
                        LockGroups.EnterWriteLock();
                        
                        foreach (MembershipEntry MemberSorted in MembersToRemove)
                            SortedGroup.MembershipEntryCollection.Remove(MemberSorted);

                        // Saved only when something changed, first through Groups.Update and then
                        // SortedGroup.Update.
                        if (SortedGroupChanged)
                        {
                            // Groups update
                            Groups.Update();

                            // Update database
                            SortedGroup.Update(true);
                        }
                    }
                    finally
                    {
                        // Release mutex
                        LockGroups.ExitWriteLock();
                    }
                }
            }
            catch (SDBConcurrencyException e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:CheckGroups", e);
                return RESULT.NotSuccessful;
            }
            catch (SBaseException e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:CheckGroups", e);
                return RESULT.NotSuccessful;
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:CheckGroups", e);
                return RESULT.NotOK;
            }
            finally
            {
                // Leave mutex
                if (LockGroups.IsUpgradeableReadLockHeld)
                    LockGroups.ExitUpgradeableReadLock();
                
                // Leave
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:CheckGroups");
            }
            return RESULT.OK;
        }

        /// <summary>
        /// Runs CheckGroups and, only on NotSuccessful, reloads all caches with ReloadConfiguration
        /// and tries once more; NotOK and OK are returned as they come.
        /// </summary>
        public static RESULT TryCheckGroups(String GroupName)
        {
            // Check groups
            RESULT Result = CheckGroups(GroupName);
            if (Result == RESULT.NotSuccessful)
            {
                // Trace message
                Tracing.Controller.LogMessage("QueueController::CDSCache:CheckGroups:Operation not successful, retrying...");

                // Reload configuration
                ReloadConfiguration();
                Result = CheckGroups(GroupName);
            }
            return Result;
        }

        /// <summary>
        /// Compares each member snapshot under Reports\Logon system with current user states and
        /// applies auto logon or logoff to users whose state changed. Each *.mbr file is named
        /// after the user or group whose members it lists, holds one "name;state" line per member,
        /// and is rewritten with the current states afterwards. A failed state fetch stops the
        /// whole run, leaving that file and the remaining ones unprocessed.
        /// </summary>
        public static void CheckLogonState()
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:CheckLogonState");

            try
            {
                // Check lib manager state
                if (AdminFacade == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:CheckLogonState:Velvodex lib manager not initialized, exit function");
                    return;
                }

                // Check com object state
                if (PBXConfigCDS == null)
                {
                    // Trace message
                    Tracing.Controller.LogMessage("QueueController::CDSCache:CheckLogonState:Velvodex com object not initialized, exit function");
                    return;
                }

                // Process all available member files
                foreach (string MemberFile in Directory.GetFiles(Path.Combine(Application.StartupPath, @"Reports\Logon system"), "*.mbr"))
                {
                    // Read all members object states
                    String MemberFileContent = File.ReadAllText(MemberFile);

                    // Debug log
                    Tracing.Controller.LogText(Level.Message, "QueueController::CDSCache:CheckLogonState:Member file:" + MemberFile, MemberFileContent);

                    // Init member dictionaries
                    Dictionary<String, String> OrigMembers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Both dictionaries ignore case, so "User1" in the file and "user1" from the
                    // store count as the same member.
                    Dictionary<String, String> CurrMembers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                    // Read original members dictionary and states
                    foreach (String Entry in MemberFileContent.Split(new String[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        // Add entries to members dictionary
                        OrigMembers[Entry.Split(new char[] { ';' })[0]] = Entry.Split(new char[] { ';' })[1];
                    }

                    // Get user name from file
                    String UserName = new FileInfo(MemberFile).Name.Replace(new FileInfo(MemberFile).Extension, String.Empty);

                    // Debug log
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckLogonState:Get user state from VelvodexWare", UserName);

                    // Init and fill member dictionary from VelvodexWare
                    SortedDictionary<String, UserInfo> Users = new SortedDictionary<String, UserInfo>();
                    // Inside this loop Users is the local dictionary filled by UpdateUserStates,
                    // not the static user collection.
                    if (!CachedUserStates.UpdateUserStates(UserName, Globals.FilterType.All, ref Users) || Users == null)
                    {
                        // Trace message
                        Tracing.Controller.LogMessage("QueueController::CDSCache:CheckLogonState:Error getting states from VelvodexWare, aborting...");

                        // Abort
                        break;
                    }
                    // States below are reduced to two strings: UserStateLoggedOff or the raw value
                    // 0 become "logged off" and anything else "logged on"; QueueController is left
                    // out.
                    Tracing.Controller.LogInt(Level.Verbose, "QueueController::CDSCache:CheckLogonState:Users found", Users.Count);

                    // Update current members dictionary with VelvodexWare states
                    foreach (KeyValuePair<String, UserInfo> User in Users)
                    {
                        // Ignore queue controller
                        if (User.Key == "QueueController")
                            continue;

                        // Logged off states
                        if (User.Value.State == IpPbxSrv.UserState.UserStateLoggedOff || (int)User.Value.State == 0)
                            CurrMembers[User.Key] = "logged off";

                        // All other states
                        else
                            CurrMembers[User.Key] = "logged on";
                    }
                    Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:CheckLogonState:User states got from VelvodexWare", CurrMembers);

                    // Trace users which are added, deleted or changed states since last hang up/creation
                    foreach (KeyValuePair<String, String> User in CurrMembers)
                    {
                        // Ignore queue controller
                        if (User.Key == "QueueController")
                            continue;

                        // Get available state from swyxware
                        String State = User.Value;

                        // Default new state
                        String OrigState = String.Empty;
                        // Members absent from the old file count as "new", so a first sighting
                        // always differs from the current state and can trigger auto logon.
                        // Members in the file but gone from the store are not reported and drop
                        // out of the rewritten file.
                        if (!OrigMembers.TryGetValue(User.Key, out OrigState))
                            OrigState = "new";

                        // State change -> trace message
                        if (State != OrigState)
                        {
                            // Trace message
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckLogonState:Log entry", User.Key + ";" + OrigState + ";" + State);

                            // Write logging entry
                            LoggingSystem.WriteLoggingEntry(UserName, User.Key, OrigState, State);

                            // Check queue controller user ini file
                            String File = Path.Combine(Path.Combine(Application.StartupPath, @"Config\Logon groups"), User.Key + ".ini");
                            if (System.IO.File.Exists(File))
                            {
                                // Debug log
                                Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckLogonState:Ini file found for user", File);

                                // Get all queue controller user sets
                                var ptrINI = Marshal.AllocCoTaskMem(32767); // 32767 bytes=buffer size allocated for section names
                                // Every section in the user's INI file is visited, not only
                                // GroupSet ones; each is handed on with "GroupSet" removed from
                                // its name.
                                var LenINI = GetPrivateProfileSectionNames(ptrINI, 32767, File);
                                if (LenINI == 0)
                                {
                                    // Trace message
                                    Tracing.Controller.LogMessage("QueueController::CDSCache:CheckLogonState:No groups sets found");

                                    // Release memory
                                    Marshal.FreeCoTaskMem(ptrINI);
                                }
                                else
                                {
                                    // Build array from section buffer
                                    StringBuilder ValuesINI = new StringBuilder();
                                    // Trimmed one character short of the count, as in
                                    // AddRemoveUserToOrFromAllGroups, so the split yields one name
                                    // per section with no empty tail.
                                    for (int i = 0; i < (LenINI - 1); i++)
                                    {
                                        ValuesINI.Append((char)Marshal.ReadByte(ptrINI, i));
                                    }
                                    Marshal.FreeCoTaskMem(ptrINI);

                                    // Get all group sets
                                    String[] GroupSets = ValuesINI.ToString().Split(new char[] { (char)0 }); // chr(0) = \0 -> section item delimiter

                                    // Debug log
                                    Tracing.Controller.LogArray(Level.Message, "QueueController::CDSCache:CheckLogonState:Sections found", GroupSets);

                                    // Go through all sections
                                    foreach (String Section in GroupSets)
                                    {
                                        // Trace message
                                        Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckLogonState:Section", Section);

                                        // Read auto logon/logoff and logging flags
                                        StringBuilder AutoLogOnOffFlag = new StringBuilder(255);
                                        StringBuilder LoggingFlag = new StringBuilder(255);
                                        // A user now logged on reads AutoLogOn and one now logged
                                        // off reads AutoLogOff, defaulting to "0"; logging
                                        // defaults to on. Example: snapshot "user1;logged off",
                                        // now logged on, GroupSet2 with AutoLogOn=1 calls
                                        // AddRemoveUserToOrFromAllGroups("user1", "2", false, 1).
                                        GetPrivateProfileString(Section, State == "logged on" ? "AutoLogOn" : "AutoLogOff", "0", AutoLogOnOffFlag, 255, File);
                                        GetPrivateProfileString(Section, "AutoLogOnOffLogging", "1", LoggingFlag, 255, File);

                                        // Debug log
                                        Tracing.Controller.LogStringBuilder(Level.Message, "QueueController::CDSCache:CheckLogonState:Value", AutoLogOnOffFlag);

                                        // Autologon/logoff
                                        if (AutoLogOnOffFlag.ToString() == "1")
                                        {
                                            // Trace message
                                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:CheckLogonState:Autologin set for user", User.Key);

                                            // Login/logoff user
                                            AddRemoveUserToOrFromAllGroups(User.Key, Section.Replace("GroupSet", ""), State != "logged on", (LoggingFlag.ToString() == "1" ? 1 : 0));
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Write out new members dictionary of this logon set
                    Tracing.Controller.LogVerbose("QueueController::CDSCache:CheckLogonState:Write member file");
                    // The file is rebuilt from the current states only, one "name;state" line each
                    // ending in Environment.NewLine, and overwritten whole.
                    MemberFileContent = String.Empty;
                    foreach (KeyValuePair<String, String> CurrMember in CurrMembers)
                    {
                        MemberFileContent += String.Format("{0};{1}{2}", CurrMember.Key, CurrMember.Value, Environment.NewLine);
                    }
                    File.WriteAllText(MemberFile, MemberFileContent);

                    // Debug log
                    Tracing.Controller.LogDictionary(Level.Message, "QueueController::CDSCache:CheckLogonState:Member file written", CurrMembers);
                }
            }
            catch (ThreadAbortException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Show application thread exception
                Tracing.Controller.LogException("QueueController::CDSCache:CheckLogonState", e);
                // Besides tracing, failures go to the Windows event log as warnings under the
                // product name; any exception ends processing of all remaining member files.
                EventLog.WriteEntry(Application.ProductName, e.ToString(), EventLogEntryType.Warning, 0);
            }
            finally
            {
                // Leave
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:CheckLogonState");
            }
        }

        /// <summary>
        /// Resolves a user or group to user names through CachedUsers, then starts one background
        /// thread per name except ConnectedName, each with its own copy of CallIDs. Returns without
        /// waiting for the threads.
        /// </summary>
        public static void ChangeUserPhoneCallEntry(String UserOrGroupName, String ConnectedName, List<int> CallIDs, Globals.PhoneCallEntryActions Action)
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:ChangeUserPhoneCallEntry");
            
            try
            {
                // Get all members of group or single user
                List<String> UserNames = new List<string>();
                CachedUsers.UpdateUsers(UserOrGroupName, ref UserNames);

                // Go through all members
                foreach (String UserName in UserNames)
                {
                    // Connected user
                    if (UserName == ConnectedName)
                    {
                        // Debug log
                        Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:ChangeUserPhoneCallEntry:Skip phone call action for connected user", UserName);
                    }
                    else
                    {
                        // Debug log
                        if(Action == Globals.PhoneCallEntryActions.Remove)
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:ChangeUserPhoneCallEntry:Start phone call deletion thread for user", UserName);
                        else if (Action == Globals.PhoneCallEntryActions.Change)
                            Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:ChangeUserPhoneCallEntry:Start phone call change thread for user", UserName);
                        
                        // Setup thread
                        Thread NewThread = new Thread(new ParameterizedThreadStart(ChangeSpecificUserPhoneCallEntry));
                        // Background threads do not delay process exit and are not awaited by
                        // anything here.
                        NewThread.IsBackground = true;
                        Parameters ThreadParameters = new Parameters();
                        ThreadParameters.UserName = UserName;
                        ThreadParameters.ConnectedName = ConnectedName;
                        // Each thread removes IDs from its list as it handles them, so the lists
                        // must not be shared between threads.
                        ThreadParameters.CallIDs = new List<int>(CallIDs);
                        ThreadParameters.Action = Action;
                        NewThread.Start(ThreadParameters);
                    }
                }
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:ChangeUserPhoneCallEntry", e);
            }

            // Leave
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:ChangeUserPhoneCallEntry");
        }

        /// <summary>
        /// Argument bag for one ChangeSpecificUserPhoneCallEntry thread; CallIDs shrinks as entries
        /// are handled.
        /// </summary>
        private class Parameters
        {
            public String UserName;
            public String ConnectedName;
            public Globals.PhoneCallEntryActions Action;
            public List<int> CallIDs = new List<int>();
        }

        /// <summary>
        /// Removes or changes the listed phone call entries of one user, retrying entries not
        /// present yet: up to 60 attempts a second apart. Each attempt re-reads the user's phone
        /// call list under an upgradeable LockUsers lock and handles every ID it finds; handled IDs
        /// are dropped, and the thread ends once none remain, when the user is missing, or on any
        /// exception.
        /// </summary>
        private static void ChangeSpecificUserPhoneCallEntry(object ThreadParameters)
        {
            // Enter
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDSCache:ChangeSpecificUserPhoneCallEntry");

            // Init
            Parameters LocalParameters = (Parameters)ThreadParameters;

            // Try more times, a user could be still changing his phone on VelvodexPhone and a phone call entry can't be deleted or change immediately
            int i = 0;
            // Example: IDs 7 and 9; attempt 1 finds only 7 and handles it, attempt 2 finds 9, the
            // list empties and the loop breaks. If 9 never appears the thread gives up after 60
            // attempts, about a minute.
            List<int> FoundIDs = new List<int>();
            if (LocalParameters.Action == Globals.PhoneCallEntryActions.Remove)
                Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:ChangeSpecificUserPhoneCallEntry:Delete phone call entry for user", LocalParameters.UserName);
            if (LocalParameters.Action == Globals.PhoneCallEntryActions.Change)
                Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:ChangeSpecificUserPhoneCallEntry:Change phone call entry for user", LocalParameters.UserName);
            do
            {
                // Each attempt takes and releases its own upgradeable lock, so other writers can
                // run during the one-second sleeps.
                try
                {
                    // Lock resource
                    LockUsers.EnterUpgradeableReadLock();

                    // Check user entry
                    if (!Users.PrimaryCollection.ContainsEntryInLocalCollectionByName(LocalParameters.UserName))
                    {
                        // Trace message
                        Tracing.Controller.LogString(Level.Message, "QueueController::CDSCache:ChangeSpecificUserPhoneCallEntry:User not found, exit...", LocalParameters.UserName);
                        return;
                    }

                    // Get user and phone call list
                    UserEntry User = Users.PrimaryCollection.GetEntryFromLocalCollectionByName(LocalParameters.UserName);
                    // The phone call list is fetched anew on every attempt, so entries created
                    // since the previous attempt are seen.
                    UserPhoneCallListPrimaryCollection PhoneCallEntryCollection = User.GetUserPhoneCallList();

                    // Process field by field
                    foreach(int CallID in LocalParameters.CallIDs)
                    {
                        // Check field
                        if(PhoneCallEntryCollection.ContainsObjectByPrimaryKey(CallID))
                        {
                            UserPhoneCallListEntry PhoneCallEntry = PhoneCallEntryCollection.GetObjectByPrimaryKey(CallID);
                            if (LocalParameters.Action == Globals.PhoneCallEntryActions.Remove)
                            {
                                try
                                {
                                    // Lock resource
                                    LockUsers.EnterWriteLock();

                                    // Delete phone call entry
                                    User.DeleteUserPhoneCall(CallID);
                                    // Delete and save run under the write lock, entered as an
                                    // upgrade of the lock already held for this attempt.
                                    User.Update(true);
                                }
                                finally
                                {
                                    // Release resource
                                    LockUsers.ExitWriteLock();
                                }
                                // Debug log
                                Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:ChangeSpecificUserPhoneCallEntry:Phone call entry " + CallID + " deleted for " + LocalParameters.UserName, PhoneCallEntry);
                            }
                            else if (LocalParameters.Action == Globals.PhoneCallEntryActions.Change)
                            {
                                // Create new connect event at VelvodexWare server
                                // Work with new collection to avoid a full system user update -> causes exceptions with unstable phone client connections!
                                IppbxServer.UserPrimaryCollection NewPrimaryCollection = new IppbxServer.UserPrimaryCollection(true);
                                try
                                {
                                    // Lock resource
                                    LockUsers.EnterWriteLock();

                                    // Change phone call
                                    IppbxServer.UserEntry IpPbxUser = ServerFacade.AddUserByUserName(NewPrimaryCollection, LocalParameters.UserName, false);
                                    // The call is re-created on the server for a single user added
                                    // to a new collection, marked dialing-established with the
                                    // connected name, rather than changed through the cached user
                                    // collection.
                                    IpPbxUser.AddPhoneCall(ServerFacade, PhoneCallEntry.IpPbxPhoneCallID, PhoneCallEntry.CallingNumber, PhoneCallEntry.CallingName, IppbxServer.SPCState.StateDialingEstablished, PhoneCallEntry.DateTimeUTC, PhoneCallEntry.CalledNumber, LocalParameters.ConnectedName);
                                }
                                finally
                                {
                                    // Release resource
                                    LockUsers.ExitWriteLock();
                                }
                                // Debug log
                                Tracing.Controller.LogObject(Level.Message, "QueueController::CDSCache:ChangeSpecificUserPhoneCallEntry:Phone call entry " + CallID + " changed for " + LocalParameters.UserName, PhoneCallEntry);
                            }

                            // Entry processed successfully
                            FoundIDs.Add(CallID);
                        }
                        // Field not found...try again
                        else
                            Tracing.Controller.LogInt(Level.Message, "QueueController::CDSCache:ChangeSpecificUserPhoneCallEntry:Phone call entry not found, trying...", CallID);
                    }
                    // Remove found ids and retry the others
                    foreach (int FoundID in FoundIDs)
                        LocalParameters.CallIDs.Remove(FoundID);

                    // Clear ids
                    FoundIDs.Clear();

                    // Finished if all ids found
                    if (LocalParameters.CallIDs.Count == 0)
                        break;
                }
                catch (Exception e)
                {
                    // Trace message
                    Tracing.Controller.LogException("QueueController::CDSCache:ChangeSpecificUserPhoneCallEntry", e);
                    // Any exception ends all retries for this user; the finally still releases the
                    // lock.
                    break;
                }
                finally
                {
                    // Release resource
                    LockUsers.ExitUpgradeableReadLock();
                }

                // Sleep a while
                Thread.Sleep(1000);
                // A return or break inside the try skips this sleep; only an unfinished attempt
                // waits a second.
                i++;
            } while (i < 60);

            // Leave
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDSCache:ChangeSpecificUserPhoneCallEntry");
        }

        #endregion

        #region DISPOSE

        /// <summary>
        /// Unsubscribes and disposes each change subscription and folder watcher and nulls its
        /// field, all in one try, so an exception stops the remaining steps. The worker threads
        /// keep running; since each creates its subscription or watcher when the field is null, a
        /// later pass, if one runs, creates it again.
        /// </summary>
        public static void Dispose()
        {
            // Enter
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDSCache:Destructor");

            try
            {
                // Dispose change interests
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing users change interests");
                if (UsersChangeInterest != null)
                {
                    LibManager.RemoveInterest(UsersChangeInterest);
                    UsersChangeInterest.Clear();
                    UsersChangeInterest.Dispose();
                    UsersChangeInterest = null;
                }

                // Dispose change interests
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing groups change interests");
                if (GroupsChangeInterest != null)
                {
                    LibManager.RemoveInterest(GroupsChangeInterest);
                    GroupsChangeInterest.Clear();
                    GroupsChangeInterest.Dispose();
                    GroupsChangeInterest = null;
                }

                // Dispose change interests
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing members change interests");
                if (MembersChangeInterest != null)
                {
                    LibManager.RemoveInterest(MembersChangeInterest);
                    MembersChangeInterest.Clear();
                    MembersChangeInterest.Dispose();
                    MembersChangeInterest = null;
                }

                // Dispose change interest
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing internal numbers change interests");
                if (InternalNumbersChangeInterest != null)
                {
                    LibManager.RemoveInterest(InternalNumbersChangeInterest);
                    InternalNumbersChangeInterest.Clear();
                    InternalNumbersChangeInterest.Dispose();
                    InternalNumbersChangeInterest = null;
                }

                // Dispose change interest
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing config change interests");
                if (GlobalConfigEntryChangeInterest != null)
                {
                    LibManager.RemoveInterest(GlobalConfigEntryChangeInterest);
                    GlobalConfigEntryChangeInterest.Clear();
                    GlobalConfigEntryChangeInterest.Dispose();
                    GlobalConfigEntryChangeInterest = null;
                }

                // Dispose scripts file watcher
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing scripts file watchers");
                if (UploadScriptsFileWatcher != null)
                {
                    UploadScriptsFileWatcher.Dispose();
                    UploadScriptsFileWatcher = null;
                }

                // Dispose announcements file watcher
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing announcements file watchers");
                if (UploadAnnouncementsFileWatcher != null)
                {
                    UploadAnnouncementsFileWatcher.Dispose();
                    UploadAnnouncementsFileWatcher = null;
                }

                // Dispose skins file watcher
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing skins file watchers");
                if (UploadSkinsFileWatcher != null)
                {
                    UploadSkinsFileWatcher.Dispose();
                    UploadSkinsFileWatcher = null;
                }

                // Dispose logon groups file watcher
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing logon groups config file watchers");
                if (UploadConfigLogonGroupsFileWatcher != null)
                {
                    UploadConfigLogonGroupsFileWatcher.Dispose();
                    UploadConfigLogonGroupsFileWatcher = null;
                }

                // Dispose queues file watcher
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing queues config file watchers");
                if (UploadConfigQueuesFileWatcher != null)
                {
                    UploadConfigQueuesFileWatcher.Dispose();
                    UploadConfigQueuesFileWatcher = null;
                }

                // Dispose html file watcher
                Tracing.Controller.LogMessage("QueueController::CDSCache:Destructor:Removing html file watchers");
                if (UploadHtmlCustomFileWatcher != null)
                {
                    UploadHtmlCustomFileWatcher.Dispose();
                    UploadHtmlCustomFileWatcher = null;
                }
            }
            catch (Exception e)
            {
                // Trace message
                Tracing.Controller.LogException("QueueController::CDSCache:Destructor", e);
            }

            // Leave
            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDSCache:Destructor");
        }

        #endregion
    }
}
