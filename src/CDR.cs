/*
 * Builds call detail records (CDRs) from call events and writes each finished record to an ODBC
 * data source: either semicolon-delimited text files or a SQL Server table. Init reads the
 * connection settings from the registry, writes them back, opens the shared connection and,
 * depending on the type, prepares the current text file through CheckCDRFile or creates or
 * upgrades the table through ModifyTable. Both SetCDRProperty overloads find or create a pending
 * entry keyed by call id and pass each event to it. Once the entry reports a final state, it is
 * written through the shared connection and command and then dropped. Init must run before any
 * record can be written, because until then CDRType is "None" and both overloads refuse work.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SWConfigDataClientLib.Proxies.Admin;
using Gurock.SmartInspect;

namespace PriviTro
{
    /// <summary>
    /// All state is static and shared by every caller, so one connection, one command and one
    /// pending-entry table serve the whole process.
    /// </summary>
    public static class CDR
    {
        /// <summary>
        /// Created once and reused: Init closes it and reconfigures it on every call instead of
        /// replacing it, and the writes in SetCDRProperty lock on this object.
        /// </summary>
        private static readonly OdbcConnection CDRConnection = new OdbcConnection();
        /// <summary>
        /// Recreated by each successful Init for the Text and SQL types, and passed to every
        /// CDREntry write.
        /// </summary>
        private static OdbcCommand CDRCommand;
        /// <summary>
        /// Guards CDREntryCollection. The SetCDRProperty overloads take the upgradeable read lock
        /// for their whole run and upgrade to the write lock only for inserting or removing an
        /// entry.
        /// </summary>
        private static readonly ReaderWriterLockSlim CDRLock =  new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        
        /// <summary>
        /// Stays "None" until Init reads the registry. It is also the default returned when the
        /// registry key cannot be opened.
        /// </summary>
        public static string CDRConnectionString = "None";
        /// <summary>
        /// After Init this is exactly "Text" or "SQL" when one of those is configured; both
        /// SetCDRProperty overloads compare it case-sensitively and refuse any other value.
        /// </summary>
        public static string CDRType = "None";
        /// <summary>
        /// Used as the base of the text file name together with CDRFileIndex, for example "CDR" and
        /// 3 give Reports\CDR\CDR3.txt.
        /// </summary>
        private static string CDRTableName = "CDR";
        /// <summary>
        /// Holds the schema version stored in the registry. Init compares it with
        /// Globals.FileVersion to decide whether text records need a new file.
        /// </summary>
        private static string CDRFileSchema;
        /// <summary>
        /// Suffix of the current text file name; it is raised when the schema version changes or
        /// the file reaches CDRFileMaxSize.
        /// </summary>
        private static int CDRFileIndex;
        /// <summary>
        /// Byte limit for one text file; the registry default 5242880 is 5 MiB.
        /// </summary>
        private static int CDRFileMaxSize;

        /// <summary>
        /// Pending, unwritten records. Keys are the call id prefixed by "#Queue#" or "#Out#",
        /// compared case-insensitively, so the same call id used by both overloads gives two
        /// separate records.
        /// </summary>
        private static readonly Dictionary<string, CDREntry> CDREntryCollection = new Dictionary<string, CDREntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Maps each CDR column name to its type label. CheckCDRFile builds the text file header
        /// and its Schema.ini section by enumerating these keys.
        /// </summary>
        public static readonly Dictionary<string, string> CDRKeys = new Dictionary<string, string>();

        //CDR cache keys
        static CDR()
        {
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDR:Constructor");

            // 53 columns are registered here, matching the columns of the SQL CREATE TABLE in Init
            // apart from its identity column CDRId. The text schema declares every one of them as
            // Text, whatever its type label here.
            CDRKeys["CDRCallId"] = "String";
            CDRKeys["CDROriginationNumber"] = "String";
            CDRKeys["CDROriginationName"] = "String";
            CDRKeys["CDRCalledNumber"] = "String";
            CDRKeys["CDRCalledName"] = "String";
            CDRKeys["CDRDestinationNumber"] = "String";
            CDRKeys["CDRDestinationName"] = "String";
            CDRKeys["CDRStartDate"] = "DateTime";
            CDRKeys["CDRScriptConnectDate"] = "DateTime";
            CDRKeys["CDRDeliveredDate"] = "DateTime";
            CDRKeys["CDRConnectDate"] = "DateTime";
            CDRKeys["CDREndDate"] = "DateTime";
            CDRKeys["CDRCurrency"] = "String";
            CDRKeys["CDRCosts"] = "String";
            CDRKeys["CDRState"] = "String";
            CDRKeys["CDRPublicAccessPrefix"] = "String";
            CDRKeys["CDRLCRProvider"] = "String";
            CDRKeys["CDRProjectNumber"] = "String";
            CDRKeys["CDRAOC"] = "String";
            CDRKeys["CDROriginationDevice"] = "String";
            CDRKeys["CDRDestinationDevice"] = "String";
            CDRKeys["CDRTransferredByNumber"] = "String";
            CDRKeys["CDRTransferredByName"] = "String";
            CDRKeys["CDRTransferredCallId1"] = "String";
            CDRKeys["CDRTransferredCallId2"] = "String";
            CDRKeys["CDRTransferredToCallId"] = "String";
            CDRKeys["CDRTransferDate"] = "DateTime";
            CDRKeys["CDRDisconnectReason"] = "String";
            CDRKeys["CDRConnectedNumber"] = "String";
            CDRKeys["CDRConnectedName"] = "String";
            CDRKeys["CDRCustom0"] = "String";
            CDRKeys["CDRCustom1"] = "String";
            CDRKeys["CDRCustom2"] = "String";
            CDRKeys["CDRCustom3"] = "String";
            CDRKeys["CDRCustom4"] = "String";
            CDRKeys["CDRCustom5"] = "String";
            CDRKeys["CDRCustom6"] = "String";
            CDRKeys["CDRCustom7"] = "String";
            CDRKeys["CDRCustom8"] = "String";
            CDRKeys["CDRCustom9"] = "String";
            CDRKeys["CDRCustom10"] = "String";
            CDRKeys["CDRCustom11"] = "String";
            CDRKeys["CDRCustom12"] = "String";
            CDRKeys["CDRCustom13"] = "String";
            CDRKeys["CDRCustom14"] = "String";
            CDRKeys["CDRCustom15"] = "String";
            CDRKeys["CDRCustom16"] = "String";
            CDRKeys["CDRCustom17"] = "String";
            CDRKeys["CDRCustom18"] = "String";
            CDRKeys["CDRCustom19"] = "String";
            CDRKeys["CDRCustom20"] = "String";
            CDRKeys["CDRTimeStamp"] = "DateTime";
            CDRKeys["CDRCallsInQueue"] = "Int";

            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDR:Constructor");
        }

        // Initialize database connection.
        public static void Init()
        {
            // Running Init again (SetCDRProperty does so when the connection is not open) reloads
            // the registry, so changed settings take effect on that reconnect.
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDR:Init");

            try
            {
                Tracing.Controller.LogMessage("QueueController::CDR:Init:Opening connection to ODBC data source");
                
                //Set connection settings here, so that a change in the registry settings also enforces a reconnect next time.
                int CDRConnectionTimeout = 5;

                // The key is opened writable because Init writes every value back. If the key
                // cannot be opened, no settings are read and CDRType stays "None", so neither
                // branch below opens the connection.
                RegistryKey SoftwareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\valdaNo\\Call Queue Controller for VelvodexWare", true);
                
                if (SoftwareKey != null)
                {
                    // Each read supplies a default, and the block below stores the effective
                    // value, so missing registry values are created on the first run with these
                    // defaults.
                    CDRConnectionString = SoftwareKey.GetValue("CDRConnectionString", "Driver={Microsoft Text Driver (*.txt; *.csv)};DBQ=" + System.IO.Path.Combine(Application.StartupPath, "Reports\\CDR;Extensions=txt")).ToString();
                    // Values are turned into strings and parsed, so a non-numeric registry value
                    // throws here and ends up in the catch, which records ERR:00021.
                    CDRConnectionTimeout = Int32.Parse(SoftwareKey.GetValue("CDRConnectionTimeout", CDRConnectionTimeout).ToString());
                    CDRType = SoftwareKey.GetValue("CDRType", "Text").ToString();
                    CDRFileIndex = Int32.Parse(SoftwareKey.GetValue("CDRFileIndex", 0).ToString());
                    CDRFileMaxSize = Int32.Parse(SoftwareKey.GetValue("CDRFileMaxSize", 5242880).ToString());
                    CDRFileSchema = SoftwareKey.GetValue("CDRFileSchema", Globals.FileVersion).ToString();
                    
                    #region Table Schema

                    //Check if schema version has changed and increase file index if yes to use a new file for this new schema version.
                    if (CDRType.Equals("Text", StringComparison.OrdinalIgnoreCase) && (CDRFileSchema != Globals.FileVersion))
                    {
                        CDRFileIndex++;
                    }
                    
                    #endregion

                    // The two sample strings are written for reference only; the connection uses
                    // CDRConnectionString.
                    SoftwareKey.SetValue("CDRConnectionStringTextSample", "Driver={Microsoft Text Driver (*.txt; *.csv)};DBQ=" + System.IO.Path.Combine(Application.StartupPath, "Reports\\CDR;Extensions=txt"));
                    SoftwareKey.SetValue("CDRConnectionStringSQLSample", "Driver={SQL Server};Server=(local);Database=CDR;Trusted_Connection=Yes;");
                    SoftwareKey.SetValue("CDRConnectionString", CDRConnectionString, RegistryValueKind.String);
                    SoftwareKey.SetValue("CDRConnectionTimeout", CDRConnectionTimeout, RegistryValueKind.DWord);
                    SoftwareKey.SetValue("CDRType", CDRType, RegistryValueKind.String);
                    if (CDRType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                    {
                        SoftwareKey.SetValue("CDRFileIndex", CDRFileIndex, RegistryValueKind.DWord);
                    }
                    if (CDRType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                    {
                        // Records the running version, so the index is raised only once per
                        // version change and not on every start.
                        SoftwareKey.SetValue("CDRFileSchema", Globals.FileVersion);
                    }
                    SoftwareKey.SetValue("CDRFileMaxSize", CDRFileMaxSize, RegistryValueKind.DWord);
                    SoftwareKey.Close();
                }

                Tracing.Controller.LogString(Level.Message, "QueueController::CDR:Init:ODBC data source", CDRConnectionString);
                Tracing.Controller.LogString(Level.Message, "QueueController::CDR:Init:ODBC data source type", CDRType);

                // Closing and disposing first lets Init reconnect an already open connection with
                // new settings.
                if (CDRConnection.State != ConnectionState.Closed)
                {
                    CDRConnection.Close();
                }
                if (CDRCommand != null)
                {
                    CDRCommand.Dispose();
                }

                // The timeout is applied before Open; the default is 5 seconds.
                CDRConnection.ConnectionString = CDRConnectionString;
                CDRConnection.ConnectionTimeout = CDRConnectionTimeout;
                
                //Make sure CDR table exists.
                if (CDRType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                {
                    // Rewrites the matched value in its exact case, so a registry value such as
                    // "text" still passes the case-sensitive checks in SetCDRProperty.
                    CDRType = "Text";
                    
                    CDRConnection.Open();

                    CDRCommand = CDRConnection.CreateCommand();

                    Tracing.Controller.LogInt(Level.Message, "QueueController::CDR:Init:ODBC fileindex", CDRFileIndex);
                    Tracing.Controller.LogString(Level.Message, "QueueController::CDR:Init:ODBC filename", CDRTableName);
                    Tracing.Controller.LogInt(Level.Message, "QueueController::CDR:Init:ODBC max filesize", CDRFileMaxSize);

                    // Makes sure the current file exists, has its header and has a Schema.ini
                    // section before any row is written. When it finds the file full, it also
                    // moves on to the next index.
                    CheckCDRFile();
                }
                else if (CDRType.Equals("SQL", StringComparison.OrdinalIgnoreCase))
                {
                    CDRType = "SQL";

                    CDRConnection.Open();

                    CDRCommand = CDRConnection.CreateCommand();

                    List<string> lTableModifications = new List<string>();
                    // The statements run in order, and ModifyTable catches failures one by one. On
                    // an existing table the CREATE fails and is logged, and the ALTERs then add
                    // the three later columns to older tables. On a current table they fail
                    // harmlessly too, as does the CREATE INDEX once the index exists.
                    lTableModifications.Add("CREATE TABLE [dbo].[CDR] (\r\n\t" +
                                            "[CDRCallId] [nvarchar] (255),\r\n\t" +
                                            "[CDROriginationNumber] [nvarchar] (255),\r\n\t" +
                                            "[CDROriginationName] [nvarchar] (255),\r\n\t" +
                                            "[CDRCalledNumber] [nvarchar] (255),\r\n\t" +
                                            "[CDRCalledName] [nvarchar] (255),\r\n\t" +
                                            "[CDRDestinationNumber] [nvarchar] (255),\r\n\t" +
                                            "[CDRDestinationName] [nvarchar] (255),\r\n\t" +
                                            "[CDRStartDate] [datetime] NULL ,\r\n\t" +
                                            "[CDRScriptConnectDate] [datetime] NULL ,\r\n\t" +
                                            "[CDRDeliveredDate] [datetime] NULL ,\r\n\t" +
                                            "[CDRConnectDate] [datetime] NULL ,\r\n\t" +
                                            "[CDREndDate] [datetime] NULL ,\r\n\t" +
                                            "[CDRCurrency] [nvarchar] (255),\r\n\t" +
                                            "[CDRCosts] [nvarchar] (255),\r\n\t" +
                                            "[CDRState] [nvarchar] (255),\r\n\t" +
                                            "[CDRPublicAccessPrefix] [nvarchar] (255),\r\n\t" +
                                            "[CDRLCRProvider] [nvarchar] (255),\r\n\t" +
                                            "[CDRProjectNumber] [nvarchar] (255),\r\n\t" +
                                            "[CDRAOC] [nvarchar] (255),\r\n\t" +
                                            "[CDROriginationDevice] [nvarchar] (255),\r\n\t" +
                                            "[CDRDestinationDevice] [nvarchar] (255),\r\n\t" +
                                            "[CDRTransferredByNumber] [nvarchar] (255),\r\n\t" +
                                            "[CDRTransferredByName] [nvarchar] (255),\r\n\t" +
                                            "[CDRTransferredCallId1] [nvarchar] (255),\r\n\t" +
                                            "[CDRTransferredCallId2] [nvarchar] (255),\r\n\t" +
                                            "[CDRTransferredToCallId] [nvarchar] (255),\r\n\t" +
                                            "[CDRTransferDate] [datetime] NULL ,\r\n\t" +
                                            "[CDRDisconnectReason] [nvarchar] (255),\r\n\t" +
                                            "[CDRConnectedNumber] [nvarchar] (255),\r\n\t" +
                                            "[CDRConnectedName] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom0] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom1] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom2] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom3] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom4] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom5] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom6] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom7] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom8] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom9] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom10] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom11] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom12] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom13] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom14] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom15] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom16] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom17] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom18] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom19] [nvarchar] (255),\r\n\t" +
                                            "[CDRCustom20] [nvarchar] (255),\r\n\t" +
                                            "[CDRTimeStamp] [datetime] NULL,\r\n" +
                                            "[CDRCallsInQueue] [int] NULL,\r\n\t" +
                                            "[CDRId] [bigint] IDENTITY (1, 1) NOT NULL \r\n) ON [PRIMARY]");
                    lTableModifications.Add("ALTER TABLE CDR ADD CDRTimeStamp DateTime");
                    lTableModifications.Add("ALTER TABLE CDR ADD CDRCallsInQueue int");
                    lTableModifications.Add("ALTER TABLE CDR ADD CDRId bigint IDENTITY (1, 1) NOT NULL");
                    lTableModifications.Add("CREATE INDEX [IX_CDR] ON [dbo].[CDR]([CDRStartDate], [CDRConnectDate], [CDRState]) ON [PRIMARY]");

                    ModifyTable(lTableModifications);
                    CDRTableName = "CDR";
                }

                // Reached only when nothing above threw, so a successful Init clears a previously
                // reported connection error.
                Errors.RemoveError("ERR:00021");
            }
            catch (Exception e)
            {
                // Exceptions are not rethrown. They are logged to the trace and the Windows event
                // log and raised as ERR:00021, so callers of Init carry on with whatever
                // connection state is left.
                Tracing.Controller.LogException("QueueController::CDR:Init", e);
                EventLog.WriteEntry(Application.ProductName, e.ToString(), EventLogEntryType.Warning);
                Errors.AddError("ERR:00021", e);
            }
            finally
            {
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CDR:Init");
            }
        }

        /// <summary>
        /// Releases the command and connection; afterwards writes depend on a later Init to
        /// reconfigure the same connection object.
        /// </summary>
        public static void Dispose()
        {
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CDR:Destructor");

            Tracing.Controller.LogMessage("QueueController::CDR:Destructor:Closing connection to ODBC data source");
            if (CDRCommand != null)
            {
                CDRCommand.Dispose();
            }
            if (CDRConnection != null)
            {
                CDRConnection.Close();
            }
            if (CDRConnection != null)
            {
                CDRConnection.Dispose();
            }

            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CDR:Destructor");
        }

        // Manage CDR by CallID (Incoming/Outgoing)
        public static RESULT SetCDRProperty(string CallID, string PropertyName, object PropertyValue)
        {
            // Both checks return before any tracing or locking, so unlicensed or unconfigured
            // setups cost nothing per event.
            if (License.Mode < License.LicenseType.Professional)
            {
                return RESULT.NotAllowed;
            }

            if (CDRType != "Text" && CDRType != "SQL")
            {
                return RESULT.NotSuccessful;
            }


            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDR:SetCDRProperty");
            Tracing.Controller.LogVerbose("QueueController::CDR:SetCDRProperty:Incoming CallID=" + CallID + ", PropertyName=" + PropertyName + ", PropertyValue=" + PropertyValue);

            // The "#Queue#" prefix keeps these records apart from the "#Out#" records made by the
            // ActiveCallEntry overload, even for the same call id.
            var lCDREntryKey = "#Queue#" + CallID;
            bool lCDEReachedFinalState = false;

            try
            {
                // Only one thread can hold the upgradeable read lock at a time, so the lookup,
                // creation, write and removal below run as one step per caller. Two events for a
                // new call id therefore cannot both create an entry.
                CDRLock.EnterUpgradeableReadLock();

                if (!CDREntryCollection.TryGetValue(lCDREntryKey, out CDREntry lCDREntry))
                {
                    Tracing.Controller.LogVerbose("QueueController::CDR:SetCDRProperty:Entry not found, create new CDR entry");
                    
                    // A new record in Text mode first makes sure the target file is ready or
                    // rotated.
                    if (CDRType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                    {
                        CheckCDRFile();
                    }

                    lCDREntry = new CDREntry(CallID);

                    try
                    {
                        // Upgrading to the write lock is allowed while holding the upgradeable
                        // lock even with NoRecursion; it is released right after the insert.
                        CDRLock.EnterWriteLock();
                        CDREntryCollection[lCDREntryKey] = lCDREntry;
                    }
                    finally
                    {
                        CDRLock.ExitWriteLock();
                    }
                }

                //Search for Key and pass its value to SetCDRProperty. Mark CDE if 2nd party disconnected to write CDR next time. 
                lCDREntry.SetCDRProperty(PropertyName, PropertyValue, ref lCDEReachedFinalState);

                // Set by the entry itself when the event just applied completes the call. Until
                // then the entry only collects values in memory.
                if (lCDEReachedFinalState)
                {
                    Tracing.Controller.LogMessage("QueueController::CDR:SetCDRProperty:Write CDR entry");

                    if (CDRType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                    {
                        CheckCDRFile();
                    }
                    
                    // The connection is reopened through Init, which also reloads settings and
                    // recreates CDRCommand, before it is used for the write.
                    if (CDRConnection.State != ConnectionState.Open)
                    {
                        Init();
                    }

                    // The shared connection and command are used inside this monitor lock.
                    lock (CDRConnection)
                    {
                        lCDREntry.WriteCDREntry(CDRConnection, CDRCommand, CDRTableName, CDRFileIndex);
                    }

                    // Removal follows the write, so a later event with the same call id starts a
                    // fresh record. If the write throws, the catch returns NotOK and the entry
                    // stays pending.
                    try
                    {
                        CDRLock.EnterWriteLock();
                        CDREntryCollection.Remove(lCDREntryKey);
                    }
                    finally
                    {
                        CDRLock.ExitWriteLock();
                    }
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::CDR:SetCDRProperty", e);
                return RESULT.NotOK;
            }
            finally
            {
                // Runs on every path, including the early return from the catch, so the
                // upgradeable lock is never left held.
                CDRLock.ExitUpgradeableReadLock();
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::CDR:SetCDRProperty");
            }

            return RESULT.OK;
        }

        // Manage CDR by CallID (Outgoing)
        public static RESULT SetCDRProperty(ActiveCallEntry CallEntry, bool Disconnected)
        {
            // Same gates as the queue overload: a license below Professional gives NotAllowed, and
            // a type other than "Text" or "SQL" gives NotSuccessful.
            if (License.Mode < License.LicenseType.Professional)
            {
                return RESULT.NotAllowed;
            }

            if (CDRType != "Text" && CDRType != "SQL")
            {
                return RESULT.NotSuccessful;
            }


            Tracing.Controller.EnterThread(Level.Message, "QueueController::CDR:SetCDRProperty");
            Tracing.Controller.LogObject(Level.Verbose, "QueueController::CDR:SetCDRProperty:Outgoing CallID=" + CallEntry.CallID, CallEntry);
            
            // Outgoing calls use the "#Out#" prefix, so their records never merge with queue
            // records for the same call id.
            var lCDREntryKey = "#Out#" + CallEntry.CallID;
            bool lCDEReachedFinalState = false;

            try
            {
                // Follows the same locking pattern as the queue overload: one upgradeable holder
                // at a time, with a brief upgrade to the write lock for each insert and removal.
                CDRLock.EnterUpgradeableReadLock();
                if (!CDREntryCollection.TryGetValue(lCDREntryKey, out CDREntry lCDREntry))
                {
                    Tracing.Controller.LogVerbose("QueueController::CDR:SetCDRProperty:Entry not found, create new CDR entry");
                    
                    if (CDRType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                    {
                        CheckCDRFile();
                    }

                    // The record is keyed and created from CallEntry.CallID. The entry then reads
                    // the remaining values from CallEntry, and Disconnected is passed along with
                    // it.
                    lCDREntry = new CDREntry(CallEntry.CallID.ToString());

                    try
                    {
                        CDRLock.EnterWriteLock();
                        CDREntryCollection[lCDREntryKey] = lCDREntry;
                    }
                    finally
                    {
                        CDRLock.ExitWriteLock();
                    }
                }

                //Search for Key and pass its value to SetCDRProperty. Mark CDE if 2nd party disconnected to write CDR next time. 
                lCDREntry.SetCDRProperty(CallEntry, Disconnected, ref lCDEReachedFinalState);

                // Completing the record triggers the same check, reconnect, write and removal
                // sequence as the queue overload.
                if (lCDEReachedFinalState)
                {
                    Tracing.Controller.LogMessage("QueueController::CDR:SetCDRProperty:Write CDR entry");
                    
                    if (CDRType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                    {
                        CheckCDRFile();
                    }

                    if (CDRConnection.State != ConnectionState.Open)
                    {
                        Init();
                    }

                    lock (CDRConnection)
                    {
                        lCDREntry.WriteCDREntry(CDRConnection, CDRCommand, CDRTableName, CDRFileIndex);
                    }

                    // If WriteCDREntry throws, this removal is skipped and the method returns
                    // NotOK with the record still pending.
                    try
                    {
                        CDRLock.EnterWriteLock();
                        CDREntryCollection.Remove(lCDREntryKey);
                    }
                    finally
                    {
                        CDRLock.ExitWriteLock();
                    }
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::CDR:SetCDRProperty", e);
                return RESULT.NotOK;
            }
            finally
            {
                CDRLock.ExitUpgradeableReadLock();
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::CDR:SetCDRProperty");
            }

            return RESULT.OK;
        }
        
        // CDR file handling
        private static void CheckCDRFile()
        {
            // Called from Init and from both SetCDRProperty overloads in Text mode. It uses only
            // CDRTableName and CDRFileIndex and touches neither the connection nor the lock.
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::CDR:CheckCDRFile");

            try
            {
                bool lNewFile = false;
                bool lNewTable = false;
                bool lNextFile = false;

                // Schema.ini sits in the same folder as the data files. The text ODBC driver reads
                // it to learn the delimiter and column names of each file section.
                string lFileSchema = Path.Combine(Application.StartupPath, "Reports\\CDR\\Schema.ini");
                string lFileName = Path.Combine(Application.StartupPath, string.Format("Reports\\CDR\\{0}{1}.txt", CDRTableName, CDRFileIndex));
                
                //Compare current file against file index and schema version, increase file name index if file size has been reached and create new if not exists.
                if (!File.Exists(lFileName))
                {
                    Tracing.Controller.LogString(Level.Verbose, "QueueController::CDR:CheckCDRFile:File not exists, create new file", lFileName);
                    lNewFile = true;
                    lNewTable = true;
                }
                else if (new FileInfo(lFileName).Length == 0)
                {
                    Tracing.Controller.LogString(Level.Verbose, "QueueController::CDR:CheckCDRFile:File exists but is empty, add table headers", lFileName);
                    lNewTable = true;
                }
                else if (new FileInfo(lFileName).Length >= CDRFileMaxSize)
                {
                    Tracing.Controller.LogString(Level.Verbose, "QueueController::CDR:CheckCDRFile:File exists but max file size reached", lFileName);
                    lNextFile =  true;
                }

                if (lNewFile)
                {
                    Tracing.Controller.LogString(Level.Verbose, "QueueController::CDR:CheckCDRFile:Creating new file", lFileName);
                    // Creates an empty file that the header block below then fills.
                    File.WriteAllText(lFileName, string.Empty);
                }

                if (lNewTable)
                {
                    string lCDRColumns = string.Empty;
                    string lFileHeader = string.Empty;

                    int index = 0;
                    // The section name must equal the data file name, for example "[CDR3.txt]",
                    // followed by the settings for a header row, the ';' delimiter and ANSI text.
                    lCDRColumns = "[" + CDRTableName + CDRFileIndex + ".txt]" + Environment.NewLine +
                                  "ColNameHeader=True" + Environment.NewLine +
                                  "Format=Delimited(;)" + Environment.NewLine +
                                  "CharacterSet=ANSI" + Environment.NewLine;

                    // Numbers the columns from 1 in the order the keys enumerate, giving
                    // Col1=CDRCallId Text. The header row uses the same order, each name in quotes
                    // with a trailing ';', for example "CDRCallId";"CDROriginationNumber";... .
                    foreach (KeyValuePair<string, string> lCDRKey in CDRKeys)
                    {
                        index = index + 1;
                        lCDRColumns += string.Format("Col{0}={1} Text", index, lCDRKey.Key) + Environment.NewLine;    
                        lFileHeader += string.Format("\"{0}\";", lCDRKey.Key);
                    }

                    // Both appends add to existing content: the schema section is added to
                    // Schema.ini, and the header becomes the first line of the new or empty data
                    // file.
                    File.AppendAllText(lFileSchema, lCDRColumns);
                    File.AppendAllText(lFileName, lFileHeader + Environment.NewLine);
                }

                if (lNextFile)
                {
                    // next time it will create a new file named using the file index
                    RegistryKey SoftwareKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\valdaNo\\Call Queue Controller for VelvodexWare", true);
                    // If the registry key cannot be opened, nothing happens here and the current
                    // oversized file keeps being used.
                    if (SoftwareKey != null)
                    {
                        // The increment also changes the static CDRFileIndex, so the recursive
                        // call below and every later write use the next file name.
                        SoftwareKey.SetValue("CDRFileIndex", CDRFileIndex++);
                        SoftwareKey.Close();
                        // The next file gets its header and Schema.ini section now, before the
                        // write that follows this check.
                        CheckCDRFile();
                    }
                }
            }
            catch (Exception e)
            {
                // Errors are logged to the trace and the event log but not rethrown, so the caller
                // goes on to write even when file preparation failed.
                Tracing.Controller.LogException("QueueController::CDR:CheckCDRFile", e);
                EventLog.WriteEntry(Application.ProductName, e.ToString(), EventLogEntryType.Warning);
            }
            finally
            {
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::CDR:CheckCDRFile");
            }
        }

        // CDR database modification
        private static void ModifyTable(List<string> TableModifications)
        {
            // Does nothing for any type other than SQL, and relies on CDRCommand having been
            // created on an open connection by Init.
            if (CDRType.Equals("SQL", StringComparison.OrdinalIgnoreCase))
            {
                foreach (string lStatement in TableModifications)
                {
                    // Each statement has its own try, so an expected failure such as an existing
                    // table, column or index does not stop the statements after it.
                    try
                    {
                        CDRCommand.CommandText = lStatement;
                        Tracing.Controller.LogSql(Level.Message, "QueueController::CDR:Init:Updating database", CDRCommand.CommandText);
                        CDRCommand.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        // ODBC errors are only traced, with the error code in the entry name,
                        // since they are the expected outcome of re-running the statements. Any
                        // other exception also goes to the event log.
                        Tracing.Controller.LogException(string.Concat("QueueController::CDR:Init:", e.ErrorCode), e);
                    }
                    catch (Exception e)
                    {
                        Tracing.Controller.LogException("QueueController::CDR:Init", e);
                        EventLog.WriteEntry(Application.ProductName, e.ToString(), EventLogEntryType.Warning);
                    }
                }
            }
        }
    }
}
