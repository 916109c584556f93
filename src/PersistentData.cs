/*
 * Stores key/value rows in an SQL Server table, QueuePersistentData, through one shared ODBC
 * connection and one shared command. Init reads the connection settings from the registry, writes
 * them back so the defaults are stored, opens the connection and creates the table and its
 * constraints. Get and Set first delete rows whose lifetime has run out, then select, or update
 * and fall back to insert. Every statement fills the shared command inside a lock on the
 * connection, with its "?" parameters bound in order by SetCommandParameters. A lost link makes
 * Get and Set call Init again, and both return RESULT.NotOK unless the licence mode is above
 * Standard.
 */
namespace PriviTro
{
    using System;
    using System.Collections.Generic;

    using Microsoft.Win32;
    using Gurock.SmartInspect;
    using System.Data.Odbc;
    using System.Diagnostics;

    public static class PersistentData
    {
        /// <summary>
        /// This single connection object is reused for the whole process. Init reconfigures it in
        /// place rather than replacing it, so callers can keep locking on it.
        /// </summary>
        private static readonly OdbcConnection PersistentDataConnection = new OdbcConnection();
        /// <summary>
        /// Init recreates this command whenever it opens the connection. Every statement in this
        /// class runs through it, with its text and parameters overwritten each time.
        /// </summary>
        private static OdbcCommand PersistentDataCommand;

        /// <summary>
        /// Holds "None" until Init replaces it with the value read from the registry or with the
        /// default connection string.
        /// </summary>
        public static string PersistentDataConnectionString = "None";
        /// <summary>
        /// Zero means the connection is opened. Any other registry value leaves it closed, so each
        /// Get or Set call finds it not open and runs Init again.
        /// </summary>
        private static int PersistentDataConnectionDisabled = 0;

        public static void Init()
        {
            Tracing.Controller.EnterThread(Level.Message, "QueueController::PersistentData:Init");
            try
            {
                Tracing.Controller.LogMessage("QueueController::PersistentData:Init:Opening connection to ODBC data source");
                int PersistentDataConnectionTimeout = 5;
                // The key is opened writable because the values read are written back below. If
                // the key is absent, the default timeout of 5 seconds and the current string and
                // disabled flag are used, and nothing is stored.
                RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\valdaNo\\Call Queue Controller for VelvodexWare", true);
                if (key != null)
                {
                    // Read Persistent Data Connection String from Registry
                    PersistentDataConnectionString = key.GetValue("PersistentConnectionString", "Driver={SQL Server};Server=(local);Database=CDR;Trusted_Connection=Yes;").ToString();

                    // Read Persistent Data Connection timeout from Registry
                    PersistentDataConnectionTimeout = int.Parse(key.GetValue("PersistentConnectionTimeout", PersistentDataConnectionTimeout).ToString());

                    // Read Persistent Data Connection disabled from Registry
                    PersistentDataConnectionDisabled = int.Parse(key.GetValue("PersistentConnectionDisabled", PersistentDataConnectionDisabled).ToString());

                    // Write the values back to the Registry so that defaults are stored
                    key.SetValue("PersistentConnectionString", PersistentDataConnectionString, RegistryValueKind.String);
                    // The timeout is stored as a DWORD but the disabled flag as a string (Mono's
                    // registry takes only a string for a string value). Both are parsed back
                    // through ToString on the next read.
                    key.SetValue("PersistentConnectionTimeout", PersistentDataConnectionTimeout, RegistryValueKind.DWord);
                    // int.Parse above throws on a non-numeric registry value, which sends Init to
                    // the catch block and sets ERR:00022.
                    key.SetValue("PersistentConnectionDisabled", PersistentDataConnectionDisabled.ToString(), RegistryValueKind.String);
                    key.Close();
                }

                Tracing.Controller.LogString(Level.Message, "QueueController::PersistentData:Init:ODBC data source", PersistentDataConnectionString);

                // ConnectionString can only be changed on a closed connection, so a reconnect from
                // Get or Set closes the old link first.
                if (PersistentDataConnection.State != System.Data.ConnectionState.Closed)
                {
                    PersistentDataConnection.Close();
                }
                if (PersistentDataCommand != null) PersistentDataCommand.Dispose();

                PersistentDataConnection.ConnectionString = PersistentDataConnectionString;
                PersistentDataConnection.ConnectionTimeout = PersistentDataConnectionTimeout;

                // When disabled, no command is created and the table setup is skipped, but the
                // error marker is still cleared.
                if (PersistentDataConnectionDisabled == 0)
                {
                    PersistentDataConnection.Open();

                    PersistentDataCommand = PersistentDataConnection.CreateCommand();

                    // Create QueuePersistentData table if not exists
                    List<string> TableModifications = new List<string>();
                    // The column order here fixes the ordinal used by GetPersistentProperty, where
                    // index 3 is DataValue.
                    TableModifications.Add(@"CREATE TABLE [dbo].[QueuePersistentData] (
                                        	    [ID] [uniqueidentifier] ROWGUIDCOL  NOT NULL,
                                                [DataGroup] [nvarchar] (255),
                                                [DataKey] [nvarchar] (255),
                                                [DataValue] [nvarchar] (255),
                                                [AssociatedGroup] [nvarchar] (255),
                                                [AssociatedUser] [nvarchar] (255),
                                                [AssociatedQueueID] [nvarchar] (255),
                                                [AssociatedCallID] [nvarchar] (255),
                                        	    [LifeTime] [int] NULL,
	                                            [DateCreated] [datetime] NULL
                                                ) ON [PRIMARY]");
                    TableModifications.Add("ALTER TABLE [dbo].[QueuePersistentData] WITH NOCHECK ADD CONSTRAINT [PK_QueuePersistentData] PRIMARY KEY CLUSTERED ([ID]) ON [PRIMARY]");
                    // The newid() default gives each row its ID, because SetPersistentProperty's
                    // INSERT does not list the ID column.
                    TableModifications.Add("ALTER TABLE [dbo].[QueuePersistentData] ADD CONSTRAINT [DF_QueuePersistentData_ID] DEFAULT (newid()) FOR [ID]");

                    // Make the necessary modifications
                    ModifyTable(TableModifications);
                }

                // ERR:00022 marks a failed Init. It is cleared after a successful run and raised
                // again with the exception in the catch block below.
                Errors.RemoveError("ERR:00022");

            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::PersistentData:Init", ex);
                EventLog.WriteEntry(System.Windows.Forms.Application.ProductName, ex.ToString(), EventLogEntryType.Warning, 0);
                Errors.AddError("ERR:00022", ex);
            }

            Tracing.Controller.LeaveThread(Level.Message, "QueueController::PersistentData:Init");
        }

        /// <summary>
        /// Disposes the command and closes and disposes the shared connection; nothing here resets
        /// the fields.
        /// </summary>
        public static void Dispose()
        {
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::PersistentData:Destructor");
            Tracing.Controller.LogMessage("QueueController::PersistentData:Destructor:Closing connection to ODBC data source");

            // Close ODBC data connection
            if (PersistentDataCommand != null) PersistentDataCommand.Dispose();
            if (PersistentDataConnection != null) PersistentDataConnection.Close();
            if (PersistentDataConnection != null) PersistentDataConnection.Dispose();

            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::PersistentData:Destructor");
        }

        /// <summary>
        /// An empty argument matches SQL NULL in that column, and any other value is bound as a
        /// parameter. Expired rows are deleted before the lookup. Below the level above Standard this
        /// returns RESULT.NotOK.
        /// </summary>
        public static Object GetPersistentProperty(string DataGroup, string DataKey, string AssociatedGroup, string AssociatedUser, string AssociatedQueueID, string AssociatedCallID)
        {
            if (License.Mode > License.LicenseType.Standard)
            {
                Tracing.Controller.EnterThread(Level.Message, "QueueController::PersistentData:GetPersistentProperty");
                Tracing.Controller.LogMessage(
                    "QueueController::PersistentData:GetPersistentProperty:" +
                    "DataGroup=" + DataGroup +
                    ", DataKey=" + DataKey +
                    ", AssociatedGroup=" + AssociatedGroup +
                    ", AssociatedUser=" + AssociatedUser +
                    ", AssociatedQueueID=" + AssociatedQueueID +
                    ", AssociatedCallID=" + AssociatedCallID);

                string PersistentDataValue = String.Empty;
                string DeleteCommandText = String.Empty;
                string SelectCommandText = String.Empty;

                try
                {
                    int RowsAffected = 0;
                    object[] Args = new object[6];
                    List<string> SelectParameters = new List<string>();

                    // A connection that is closed or broken is re-initialised before use, which
                    // also rebuilds PersistentDataCommand.
                    if (PersistentDataConnection.State != System.Data.ConnectionState.Open)
                    {
                        Init();
                    }

                    // Each column gets either "IS NULL" or "= ?". A null argument is not equal to
                    // String.Empty, so it gets "= ?" and is bound below as an empty string.
                    Args[0] = (DataGroup == String.Empty ? "IS NULL" : "= ?");
                    Args[1] = (DataKey == String.Empty ? "IS NULL" : "= ?");
                    Args[2] = (AssociatedGroup == String.Empty ? "IS NULL" : "= ?");
                    Args[3] = (AssociatedUser == String.Empty ? "IS NULL" : "= ?");
                    Args[4] = (AssociatedQueueID == String.Empty ? "IS NULL" : "= ?");
                    Args[5] = (AssociatedCallID == String.Empty ? "IS NULL" : "= ?");
                    // Parameters are added in the same column order as the "= ?" placeholders,
                    // because ODBC binds "?" by position. For DataGroup "Q", DataKey "K" and the
                    // rest empty, the query is "[DataGroup] = ? AND [DataKey] = ? AND
                    // [AssociatedGroup] IS NULL ..." with the parameters Q and K.
                    foreach (string Value in new string[] { DataGroup, DataKey, AssociatedGroup, AssociatedUser, AssociatedQueueID, AssociatedCallID })
                    {
                        if (Value != String.Empty) SelectParameters.Add(Value ?? String.Empty);
                    }
                    // A row created at 10:00:00 with LifeTime 60 is deleted by any call made after
                    // 10:01:00. Rows with LifeTime NULL or 0 never expire. The "s" format gives a
                    // sortable yyyy-MM-ddTHH:mm:ss literal.
                    DeleteCommandText = String.Format("DELETE FROM [QueuePersistentData] WHERE DATEADD(second, LifeTime, [DateCreated]) < '{0}' AND LifeTime IS NOT NULL AND LifeTime <> 0", DateTime.Now.ToString("s"));
                    SelectCommandText = String.Format("SELECT TOP 1 * FROM [QueuePersistentData] WHERE [DataGroup] {0} AND [DataKey] {1} AND [AssociatedGroup] {2} AND [AssociatedUser] {3} AND [AssociatedQueueID] {4} AND [AssociatedCallID] {5}", Args);

                    // Delete outdated items
                    if (!String.IsNullOrEmpty(DeleteCommandText))
                    {
                        // The lock serialises use of the shared command and connection across
                        // threads, from setting CommandText and parameters to the execution.
                        lock (PersistentDataConnection)
                        {
                            PersistentDataCommand.CommandType = System.Data.CommandType.Text;
                            PersistentDataCommand.CommandText = DeleteCommandText;
                            // The list is cleared so that parameters left from an earlier
                            // statement on the shared command are not bound to this one, which has
                            // no placeholders.
                            SetCommandParameters(new List<string>());
                            Tracing.Controller.LogSql(Level.Message, "QueueController::PersistentData:GetPersistentProperty:SQL delete string", PersistentDataCommand.CommandText);
                            RowsAffected = PersistentDataCommand.ExecuteNonQuery();
                        }
                        Tracing.Controller.LogInt(Level.Message, "QueueController::PersistentData:GetPersistentProperty:SQL delete rows affected", RowsAffected);
                    }

                    // Read the stored value
                    if (!String.IsNullOrEmpty(SelectCommandText))
                    {
                        OdbcDataReader reader;
                        lock (PersistentDataConnection)
                        {
                            PersistentDataCommand.CommandType = System.Data.CommandType.Text;
                            PersistentDataCommand.CommandText = SelectCommandText;
                            SetCommandParameters(SelectParameters);
                            Tracing.Controller.LogSql(Level.Message, "QueueController::PersistentData:GetPersistentProperty:SQL query string", PersistentDataCommand.CommandText);
                            // The reader is read and closed inside the lock, because the shared
                            // command and connection must not be reused while it is open.
                            reader = PersistentDataCommand.ExecuteReader();
                            while (reader.Read())
                            {
                                // Column index 3 is DataValue, going by the column order in CREATE
                                // TABLE, because the query selects "*". A NULL DataValue, as stored
                                // for an empty value, reads as empty.
                                PersistentDataValue = reader.IsDBNull(3) ? String.Empty : reader.GetString(3);
                                break;
                            }

                            reader.Close();
                            reader.Dispose();
                        }

                        Tracing.Controller.LogString(Level.Message, "QueueController::PersistentData:GetPersistentProperty:DataValue", PersistentDataValue);
                    }

                }
                catch (OdbcException ex)
                {
                    Tracing.Controller.LogException("QueueController::PersistentData:GetPersistentProperty", ex);
                    EventLog.WriteEntry(System.Windows.Forms.Application.ProductName, SelectCommandText + Environment.NewLine + ex, EventLogEntryType.Warning, 0);

                    // SQLSTATE 08S01 is a communication link failure. Init closes and reopens the
                    // connection so the next call can succeed, but this call still returns an
                    // empty string.
                    if (ex.Message.Contains("ERROR [08S01]"))
                    {
                        Init();
                    }
                }
                catch (Exception ex)
                {
                    Tracing.Controller.LogException("QueueController::PersistentData:GetPersistentProperty", ex);
                }

                Tracing.Controller.LeaveThread(Level.Message, "QueueController::PersistentData:GetPersistentProperty");
                // When no row matches, or an exception was caught, the result is String.Empty, so
                // a missing key and an empty value look the same.
                return PersistentDataValue;
            }
            return RESULT.NotOK;
        }

        /// <summary>
        /// The six identifying columns select the row to update, and DataValue is written as well.
        /// If no row matched, a new row is inserted with LifeTime and the current time as
        /// DateCreated.
        /// </summary>
        public static RESULT SetPersistentProperty(string DataGroup, string DataKey, string DataValue, string AssociatedGroup, string AssociatedUser, string AssociatedQueueID, string AssociatedCallID, int LifeTime)
        {
            if (License.Mode > License.LicenseType.Standard)
            {
                Tracing.Controller.EnterThread(Level.Message, "QueueController::PersistentData:SetPersistentProperty");
                Tracing.Controller.LogMessage(
                    "QueueController::PersistentData:SetPersistentProperty:" +
                    "DataGroup=" + DataGroup +
                    ", DataKey=" + DataKey +
                    ", DataValue=" + DataValue +
                    ", AssociatedGroup=" + AssociatedGroup +
                    ", AssociatedUser=" + AssociatedUser +
                    ", AssociatedQueueID=" + AssociatedQueueID +
                    ", AssociatedCallID=" + AssociatedCallID +
                    ", LifeTime=" + LifeTime);

                RESULT ResultValue = RESULT.NotOK;
                string DeleteCommandText = String.Empty;
                string UpdateCommandText = String.Empty;
                string InsertCommandText = String.Empty;

                try
                {
                    int RowsAffected = 0;
                    object[] Args = new object[16];
                    List<string> ValueParameters = new List<string>();
                    List<string> ConditionParameters = new List<string>();

                    if (PersistentDataConnection.State != System.Data.ConnectionState.Open)
                    {
                        Init();
                    }

                    // Entries 0 to 6 are value placeholders ("NULL" or "?") for SET and VALUES, 7
                    // to 13 are conditions for WHERE, 14 is the lifetime in seconds and 15 is the
                    // creation time.
                    Args[0] = (DataGroup == String.Empty ? "NULL" : "?");
                    Args[1] = (DataKey == String.Empty ? "NULL" : "?");
                    Args[2] = (DataValue == string.Empty ? "NULL" : "?");
                    Args[3] = (AssociatedGroup == String.Empty ? "NULL" : "?");
                    Args[4] = (AssociatedUser == String.Empty ? "NULL" : "?");
                    Args[5] = (AssociatedQueueID == String.Empty ? "NULL" : "?");
                    Args[6] = (AssociatedCallID == String.Empty ? "NULL" : "?");
                    Args[7] = (DataGroup == String.Empty ? "IS NULL" : "= ?");
                    Args[8] = (DataKey == String.Empty ? "IS NULL" : "= ?");
                    Args[9] = (DataValue == string.Empty ? "IS NULL" : "= ?");
                    Args[10] = (AssociatedGroup == String.Empty ? "IS NULL" : "= ?");
                    Args[11] = (AssociatedUser == String.Empty ? "IS NULL" : "= ?");
                    Args[12] = (AssociatedQueueID == String.Empty ? "IS NULL" : "= ?");
                    Args[13] = (AssociatedCallID == String.Empty ? "IS NULL" : "= ?");
                    Args[14] = LifeTime;
                    Args[15] = DateTime.Now.ToString("s");
                    // Seven value parameters, DataValue included, fill the SET or VALUES
                    // placeholders. Empty arguments are skipped because they were written as the
                    // literal NULL.
                    foreach (string Value in new string[] { DataGroup, DataKey, DataValue, AssociatedGroup, AssociatedUser, AssociatedQueueID, AssociatedCallID })
                    {
                        if (Value != String.Empty) ValueParameters.Add(Value ?? String.Empty);
                    }
                    // The condition list leaves out DataValue, matching the UPDATE's WHERE, which
                    // tests only the six identifying columns.
                    foreach (string Value in new string[] { DataGroup, DataKey, AssociatedGroup, AssociatedUser, AssociatedQueueID, AssociatedCallID })
                    {
                        if (Value != String.Empty) ConditionParameters.Add(Value ?? String.Empty);
                    }
                    // SET placeholders come before WHERE placeholders in the UPDATE text, so the
                    // value parameters go first. For "Q","K","V" with the rest empty the list is
                    // Q, K, V, Q, K.
                    List<string> UpdateParameters = new List<string>(ValueParameters);
                    UpdateParameters.AddRange(ConditionParameters);
                    DeleteCommandText = String.Format("DELETE FROM [QueuePersistentData] WHERE DATEADD(second, LifeTime, [DateCreated]) < '{0}' AND LifeTime IS NOT NULL AND LifeTime <> 0", DateTime.Now.ToString("s"));
                    // The UPDATE leaves LifeTime and DateCreated untouched, so an existing row
                    // keeps its original expiry and the new LifeTime is not applied to it.
                    UpdateCommandText = String.Format("UPDATE [QueuePersistentData] SET [DataGroup] = {0}, [DataKey] = {1}, [DataValue] = {2}, [AssociatedGroup] = {3}, [AssociatedUser] = {4}, [AssociatedQueueID] = {5}, [AssociatedCallID] = {6} WHERE [DataGroup] {7} AND [DataKey] {8} AND [AssociatedGroup] {10} AND [AssociatedUser] {11} AND [AssociatedQueueID] {12} AND [AssociatedCallID] {13}", Args);
                    // LifeTime and DateCreated are written into the SQL text as literals, so only
                    // the seven value placeholders take parameters, and ValueParameters alone is
                    // bound.
                    InsertCommandText = String.Format("INSERT INTO [QueuePersistentData] ([DataGroup], [DataKey], [DataValue], [AssociatedGroup], [AssociatedUser], [AssociatedQueueID], [AssociatedCallID], [LifeTime], [DateCreated]) VALUES({0}, {1}, {2}, {3}, {4}, {5}, {6}, {14}, '{15}')", Args);

                    // Delete outdated items
                    if (!String.IsNullOrEmpty(DeleteCommandText))
                    {
                        lock (PersistentDataConnection)
                        {
                            PersistentDataCommand.CommandType = System.Data.CommandType.Text;
                            PersistentDataCommand.CommandText = DeleteCommandText;
                            SetCommandParameters(new List<string>());
                            Tracing.Controller.LogSql(Level.Message, "QueueController::PersistentData:SetPersistentProperty:SQL delete string", PersistentDataCommand.CommandText);
                            RowsAffected = PersistentDataCommand.ExecuteNonQuery();
                        }
                        Tracing.Controller.LogInt(Level.Message, "QueueController::PersistentData:SetPersistentProperty:SQL delete rows affected", RowsAffected);
                    }

                    // Update existing values
                    if (!String.IsNullOrEmpty(UpdateCommandText))
                    {
                        lock (PersistentDataConnection)
                        {
                            PersistentDataCommand.CommandType = System.Data.CommandType.Text;
                            PersistentDataCommand.CommandText = UpdateCommandText;
                            SetCommandParameters(UpdateParameters);
                            Tracing.Controller.LogSql(Level.Message, "QueueController::PersistentData:SetPersistentProperty:SQL update string", PersistentDataCommand.CommandText);
                            RowsAffected = PersistentDataCommand.ExecuteNonQuery();
                        }
                        Tracing.Controller.LogInt(Level.Message, "QueueController::PersistentData:SetPersistentProperty:SQL update rows affected", RowsAffected);
                    }

                    // Insert new values
                    if (!String.IsNullOrEmpty(InsertCommandText) && RowsAffected == 0)
                    {
                        lock (PersistentDataConnection)
                        {
                            PersistentDataCommand.CommandType = System.Data.CommandType.Text;
                            PersistentDataCommand.CommandText = InsertCommandText;
                            SetCommandParameters(ValueParameters);
                            Tracing.Controller.LogSql(Level.Message, "QueueController::PersistentData:SetPersistentProperty:SQL insert string", PersistentDataCommand.CommandText);
                            RowsAffected = PersistentDataCommand.ExecuteNonQuery();
                        }
                        Tracing.Controller.LogInt(Level.Message, "QueueController::PersistentData:SetPersistentProperty:SQL insert rows affected", RowsAffected);
                    }

                    // OK is reached only when every statement ran without throwing; any caught
                    // exception leaves NotOK.
                    ResultValue = RESULT.OK;
                }
                catch (OdbcException ex)
                {
                    Tracing.Controller.LogException("QueueController::PersistentData:SetPersistentProperty", ex);
                    EventLog.WriteEntry(
                        System.Windows.Forms.Application.ProductName,
                        UpdateCommandText + Environment.NewLine +
                        InsertCommandText + Environment.NewLine + ex,
                        EventLogEntryType.Warning, 0);

                    // On a lost link the connection is rebuilt for the next call, but this write
                    // is not retried.
                    if (ex.Message.Contains("ERROR [08S01]"))
                    {
                        Init();
                    }
                }
                catch (Exception ex)
                {
                    Tracing.Controller.LogException("QueueController::PersistentData:SetPersistentProperty", ex);
                }

                Tracing.Controller.LeaveThread(Level.Message, "QueueController::PersistentData:SetPersistentProperty");
                return ResultValue;
            }
            return RESULT.NotOK;
        }

        /// <summary>
        /// Every parameter is named "?" and added in list order; position alone matches each value
        /// to its placeholder.
        /// </summary>
        private static void SetCommandParameters(IEnumerable<string> Values)
        {
            PersistentDataCommand.Parameters.Clear();
            foreach (string Value in Values)
            {
                PersistentDataCommand.Parameters.AddWithValue("?", Value);
            }
        }

        /// <summary>
        /// Each statement runs and fails on its own, so one that errors, as CREATE TABLE does when
        /// the table already exists, is logged and the rest still run. It uses the command without
        /// the connection lock and is called only from Init.
        /// </summary>
        private static void ModifyTable(List<string> TableModifications)
        {
            foreach (string Modification in TableModifications)
            {
                try
                {
                    PersistentDataCommand.CommandText = Modification;
                    Tracing.Controller.LogSql(Level.Message, "QueueController::PersistentData:Constructor:Updating database", PersistentDataCommand.CommandText);
                    PersistentDataCommand.ExecuteNonQuery();
                }
                catch (OdbcException ex)
                {
                    Tracing.Controller.LogException("QueueController::PersistentData:Init:" + ex.ErrorCode, ex);
                }
                catch (Exception ex)
                {
                    Tracing.Controller.LogException("QueueController::PersistentData:Init", ex);
                    EventLog.WriteEntry(System.Windows.Forms.Application.ProductName, ex.ToString(), EventLogEntryType.Warning, 0);
                }
            }
        }
    }
}
