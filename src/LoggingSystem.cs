/*
 * Records changes in users' logon state for queue groups through one shared ODBC connection.
 * Entries go either into semicolon-delimited text files read by the ODBC text driver or into
 * session rows of a SQL Server table. Init reads its settings from a registry key under HKLM,
 * writes them back along with sample connection strings, opens the connection, and then either
 * prepares the current text file or runs the table-creation statements. WriteLoggingEntry needs
 * the type that Init normalizes to exactly "Text" or "SQL", and it calls Init again whenever the
 * connection is not open. Text writes go through CheckLoggingFile, which moves to a new numbered
 * file once the size limit is reached; all fields are static and the one command object is reused
 * for every statement.
 */
namespace PriviTro
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Odbc;
    using System.Diagnostics;
    using System.IO;
    using System.Windows.Forms;
    using Gurock.SmartInspect;
    using Microsoft.Win32;

    /// <summary>
    /// Logging system.
    /// </summary>
    public static class LoggingSystem
    {
        /// <summary>
        /// ODBC connection used for logging.
        /// </summary>
        private static readonly OdbcConnection LoggingConnection = new OdbcConnection();

        /// <summary>
        /// ODBC connection string used for logging.
        /// </summary>
        public static string LoggingConnectionString = "None";

        /// <summary>
        /// Logging type (Text or SQL).
        /// </summary>
        public static string LoggingType = "None";

        /// <summary>
        /// Used as the file-name prefix for text logging (prefix, then index, then .txt, e.g.
        /// QueueLogonState0.txt) and as the table name for SQL logging.
        /// </summary>
        private static string LoggingTableName = "QueueLogonState";

        /// <summary>
        /// Command used for logging.
        /// </summary>
        private static OdbcCommand LoggingCommand;

        /// <summary>
        /// Indicates wether to create a new table version of the logging table or not.
        /// If the current schema does not match the current program version we will
        /// create new table suffixes.
        /// </summary>
        private static string LoggingFileSchema;

        /// <summary>
        /// Index of logging file written for txt logging.
        /// </summary>
        private static int LoggingFileIndex;

        /// <summary>
        /// Maximum size for the logging file.
        /// </summary>
        private static int LoggingFileMaxSize;

        /// <summary>
        /// <para>Initalizes the logging system.</para>
        /// </summary>
        public static void Init()
        {
            // Paired with LeaveThread in the finally block, so the trace nesting stays balanced
            // even when reading a setting or opening the connection fails.
            Tracing.Controller.EnterThread(Level.Message, "QueueController::LogonState:Init");
            try
            {
                Tracing.Controller.LogMessage("QueueController::LogonState:Init:Opening connection to ODBC data source");
                // Five seconds is used when the registry holds no timeout value or the key itself
                // is missing.
                int lTimeout = 5;
                // Opened writable because the settings read below are written back. When the key
                // is absent, every setting keeps its current static value, so LoggingType stays
                // "None" on a first run and WriteLoggingEntry later returns NotSuccessful.
                RegistryKey lKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\valdaNo\\Call Queue Controller for VelvodexWare", true);
                if (lKey != null)
                {
                    LoggingConnectionString = lKey.GetValue("LogonStateConnectionString", "Driver={Microsoft Text Driver (*.txt; *.csv)};DBQ=" + Path.Combine(Application.StartupPath, "Reports\\Logon system;Extensions=txt")).ToString();
                    // int.Parse throws on a non-numeric registry value; the exception reaches the
                    // catch below, which records ERR:00023 and leaves the connection unopened.
                    lTimeout = int.Parse(lKey.GetValue("LogonStateConnectionTimeout", lTimeout).ToString());
                    LoggingType = lKey.GetValue("LogonStateType", "Text").ToString();
                    LoggingFileIndex = int.Parse(lKey.GetValue("LogonStateFileIndex", 0).ToString());
                    // The default limit is 5242880 bytes (5 × 1024 × 1024), compared against the
                    // length of the text file in CheckLoggingFile.
                    LoggingFileMaxSize = int.Parse(lKey.GetValue("LogonStateFileMaxSize", 5242880).ToString());
                    // Defaults to the running file version, so a start with no stored schema never
                    // counts as a schema change.
                    LoggingFileSchema = lKey.GetValue("LogonStateFileSchema", Globals.FileVersion).ToString();

                    // if the file schema is different than when first created, and type is text, we increase fileindex
                    if (LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase) && (LoggingFileSchema != Globals.FileVersion))
                    {
                        // Starts a fresh file when the program version differs from the one stored
                        // with the files. For example, stored index 3 with an older schema gives
                        // index 4, so new rows go to QueueLogonState4.txt, which gets a header and
                        // Schema.ini section for the current columns.
                        LoggingFileIndex++;
                    }

                    // write back the settings and samples
                    lKey.SetValue("LogonStateConnectionStringTextSample", "Driver={Microsoft Text Driver (*.txt; *.csv)};DBQ=" + Path.Combine(Application.StartupPath, "Reports\\Logon system;Extensions=txt"));
                    // Written back on every start, so the registry always shows the expected
                    // connection formats for both logging types.
                    lKey.SetValue("LogonStateConnectionStringSQLSample", "Driver={SQL Server};Server=(local);Database=CDR;Trusted_Connection=Yes;");
                    lKey.SetValue("LogonStateConnectionString", LoggingConnectionString);
                    lKey.SetValue("LogonStateConnectionTimeout", lTimeout);
                    lKey.SetValue("LogonStateType", LoggingType);

                    if (LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only text logging stores the index, since it only names the numbered
                        // text files.
                        lKey.SetValue("LogonStateFileIndex", LoggingFileIndex);
                    }

                    if (LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                    {
                        // Storing the current version here is what stops the index from being
                        // raised again on the next start.
                        lKey.SetValue("LogonStateFileSchema", Globals.FileVersion);
                    }

                    lKey.SetValue("LogonStateFileMaxSize", LoggingFileMaxSize);
                    lKey.Close();
                }
        
                Tracing.Controller.LogString(Level.Message, "QueueController::LogonState:Init:ODBC data source", LoggingConnectionString);
                Tracing.Controller.LogString(Level.Message, "QueueController::LogonState:Init:ODBC data source type", LoggingType);

                // Closed first because the connection string and timeout cannot be changed on an
                // open connection, and Init is also called again from WriteLoggingEntry to
                // reconnect.
                if (LoggingConnection.State != ConnectionState.Closed)
                {
                    LoggingConnection.Close();
                }

                // The old command belongs to the earlier connection; a new one is created below
                // once the connection is open again.
                if (LoggingCommand != null)
                {
                    LoggingCommand.Dispose();
                }

                LoggingConnection.ConnectionString = LoggingConnectionString;
                LoggingConnection.ConnectionTimeout = lTimeout;
      
                // Text file logging
                if (LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                {
                    // Normalizes the casing read from the registry, because WriteLoggingEntry
                    // compares LoggingType with exact, case-sensitive equality and would otherwise
                    // reject a value such as "text".
                    LoggingType = "Text";
                    // Throws if the data source can't be reached; the catch then records
                    // ERR:00023, and the next WriteLoggingEntry call tries Init again.
                    LoggingConnection.Open();
                    LoggingCommand = LoggingConnection.CreateCommand();

                    Tracing.Controller.LogInt(Level.Message, "QueueController::LogonState:Init:ODBC fileindex", LoggingFileIndex);
                    Tracing.Controller.LogString(Level.Message, "QueueController::LogonState:Init:ODBC filename", LoggingTableName);
                    Tracing.Controller.LogInt(Level.Message, "QueueController::LogonState:Init:ODBC max filesize", LoggingFileMaxSize);

                    // check if logging file size and index are ok, maybe a new file must be created
                    CheckLoggingFile();
                }

                // SQL DB logging
                else if (LoggingType.Equals("SQL", StringComparison.OrdinalIgnoreCase))
                {
                    // Same normalization as for text, for the exact comparison in
                    // WriteLoggingEntry.
                    LoggingType = "SQL";
                    LoggingConnection.Open();
                    LoggingCommand = LoggingConnection.CreateCommand();

                    // Order matters: the table must exist before its primary key, default and
                    // indexes are added.
                    List<string> lTableModifications = new List<string>();

                    // CREATE TABLE COMMAND
                    lTableModifications.Add(@"CREATE TABLE [dbo].[QueueLogonState] (
	                                                    [ID] uniqueidentifier ROWGUIDCOL NOT NULL,
	                                                    [UserGroup] [nvarchar] (255),
	                                                    [UserName] [nvarchar] (255),
	                                                    [LogOnDate] [datetime] NULL,
	                                                    [LogOffDate] [datetime] NULL,
	                                                    [AddedToGroup] [bit] NULL 
                                                        ) ON [PRIMARY]");

                    // ALTER TABLE COMMANDS
                    // 1
                    lTableModifications.Add("ALTER TABLE [dbo].[QueueLogonState] WITH NOCHECK ADD CONSTRAINT [PK_QueueLogonState] PRIMARY KEY CLUSTERED ([ID]) ON [PRIMARY]");
                    // 2
                    lTableModifications.Add("ALTER TABLE [dbo].[QueueLogonState] ADD CONSTRAINT [DF_QueueLogonState_ID] DEFAULT (newid()) FOR [ID]");
                  
                    // INDEX COMMANDS
                    // 1
                    lTableModifications.Add("CREATE INDEX [IX_QueueLogonStateUserGroup] ON [dbo].[QueueLogonState]([UserGroup]) ON [PRIMARY]");
                    // 2
                    lTableModifications.Add("CREATE INDEX [IX_QueueLogonStateUserName] ON [dbo].[QueueLogonState]([UserName]) ON [PRIMARY]");
                    // 3
                    lTableModifications.Add("CREATE INDEX [IX_QueueLogonStateLogOnDate] ON [dbo].[QueueLogonState]([LogOnDate]) ON [PRIMARY]");
                    // 4
                    lTableModifications.Add("CREATE INDEX [IX_QueueLogonStateLogOffDate] ON [dbo].[QueueLogonState]([LogOffDate]) ON [PRIMARY]");
                
                    // Runs on every Init. Statements that fail, for example because the table or
                    // an index already exists, are only traced, so an existing database is left as
                    // it is and the later statements still run.
                    ModifyTable(lTableModifications);

                    LoggingTableName = "QueueLogonState";
                }
            
                // Clears the error recorded by an earlier failed Init once this initialization
                // completes without an exception.
                Errors.RemoveError("ERR:00023");
            }
            catch (System.Exception ex)
            {
                Tracing.Controller.LogException("QueueController::LogonState:Init", ex);
                // Also written to the Windows event log as a warning under the product name, so
                // the failure is visible without tracing.
                EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Warning);
                Errors.AddError("ERR:00023", ex);
            }
            finally
            {
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::LogonState:Init");
            }
        }

        /// <summary>
        /// Releases all resources used by the logging system.
        /// </summary>
        public static void Dispose()
        {
            Tracing.Controller.EnterThread(Level.Message, "QueueController::LogonState:Destructor");
            Tracing.Controller.LogMessage("QueueController::LogonState:Destructor:Closing connection to ODBC data source");
            // The command is disposed before the connection it was created from is closed and
            // disposed.
            if (LoggingCommand != null)
            {
                LoggingCommand.Dispose();
            }

            if (LoggingConnection != null)
            {
                LoggingConnection.Close();
            }

            if (LoggingConnection != null)
            {
                LoggingConnection.Dispose();
            }

            Tracing.Controller.LeaveThread(Level.Message, "QueueController::LogonState:Destructor");
        }

        /// <summary>
        /// <para>Writes the logging entry.</para>
        /// </summary>
        /// <param name="Group">The group.</param>
        /// <param name="User">The user.</param>
        /// <param name="OldState">Old state of the user.</param>
        /// <param name="NewState">New state of the user.</param>
        public static RESULT WriteLoggingEntry(string Group, string User, string OldState, string NewState)
        {
            // Exact comparison, which works because Init sets exactly these spellings. Before a
            // successful Init (type "None") or with an unknown type, the call returns without
            // tracing or touching the connection.
            if (LoggingType != "Text" && LoggingType != "SQL")
            {
                return RESULT.NotSuccessful;
            }

            Tracing.Controller.EnterThread(Level.Message, "QueueController::LogonState:WriteLoggingEntry");

            // Stays NotOK if any exception is caught below; only a run that reaches the end of the
            // try returns OK.
            RESULT lResult = RESULT.NotOK;
            string lSql = string.Empty;
            // Values are bound in list order to the positional ? markers, because ODBC parameters
            // are matched by position, not by name.
            List<object> lParameters = new List<object>();

            try
            {
                // Reconnects when needed, for example after a failed start or a link reset. Init
                // catches its own exceptions, so a failed reconnect only shows when the statement
                // below fails.
                if (LoggingConnection.State != ConnectionState.Open)
                {
                    Init();
                }

                // -------------------------------------------------------------
                // TEXT FILE LOGGING
                // -------------------------------------------------------------
                if (LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                {
                    // Runs before each insert so that the file for the current index exists, has
                    // its header and Schema.ini entry, and is below the size limit.
                    CheckLoggingFile();

                    // Each text file is addressed as a table, e.g. [QueueLogonState2.txt], using
                    // the column names from the header line written by CheckLoggingFile.
                    lSql = string.Format("INSERT INTO [{0}{1}.txt] ([Date], [Group], [User], [OldState], [NewState]) VALUES(?, ?, ?, ?, ?)", LoggingTableName, LoggingFileIndex);
                    // The date uses the current culture's default format here, unlike the sortable
                    // "s" format used for SQL.
                    lParameters.AddRange(new object[] { DateTime.Now.ToString(), Group, User, OldState, NewState });
                }

                // -------------------------------------------------------------
                // SQL DB LOGGING
                // -------------------------------------------------------------
                else if (LoggingType.Equals("SQL", StringComparison.OrdinalIgnoreCase))
                {
                    // A logon first closes any open session for the same group and user, then
                    // opens a new row. Both statements share one command text separated by a
                    // semicolon, with six parameters bound in order: date, group, user, date,
                    // group, user.
                    if (NewState == "logged on")
                    {
                        lSql = "UPDATE [QueueLogonState] SET [LogOffDate] = ? WHERE [LogOffDate] IS NULL AND [UserGroup] = ? AND [UserName] = ?;";
                        lParameters.AddRange(new object[] { DateTime.Now.ToString("s"), Group, User });
                        // AddedToGroup is a literal 1 when the previous state was "new" and 0
                        // otherwise, so only three of the inserted values come from parameters.
                        lSql += string.Format("INSERT INTO [QueueLogonState] ([LogOnDate], [UserGroup], [UserName], [AddedToGroup]) VALUES(?, ?, ?, {0})", OldState == "new" ? 1 : 0);
                        lParameters.AddRange(new object[] { DateTime.Now.ToString("s"), Group, User });
                    }

                    // A logoff only sets LogOffDate on rows that are still open for that group and
                    // user.
                    if (NewState == "logged off")
                    {
                        lSql = "UPDATE [QueueLogonState] SET [LogOffDate] = ? WHERE [LogOffDate] IS NULL AND [UserGroup] = ? AND [UserName] = ?";
                        lParameters.Clear();
                        lParameters.AddRange(new object[] { DateTime.Now.ToString("s"), Group, User });
                    }
                }

                // Empty when SQL logging gets a NewState other than "logged on" or "logged off";
                // then no statement runs and the method still returns OK.
                if (!string.IsNullOrEmpty(lSql))
                {
                    int lRows;
                    // The lock covers setting command text and parameters on the shared command as
                    // well as execution, so concurrent callers can't overwrite them in between.
                    lock (LoggingConnection)
                    {
                        LoggingCommand.CommandType = CommandType.Text;
                        LoggingCommand.CommandText = lSql;
                        LoggingCommand.Parameters.Clear();
                        foreach (object lValue in lParameters)
                        {
                            // Null arguments are bound as empty strings.
                            LoggingCommand.Parameters.AddWithValue("?", lValue ?? string.Empty);
                        }

                        Tracing.Controller.LogSql(Level.Message, "QueueController::LogonState:WriteLoggingEntry:SQL update string", LoggingCommand.CommandText);

                        lRows = LoggingCommand.ExecuteNonQuery();
                    }

                    Tracing.Controller.LogInt(Level.Message, "QueueController::LogonState:WriteLoggingEntry:SQL update rows affected", lRows);
                }

                lResult = RESULT.OK;
            }
            catch (OdbcException ex)
            {
                Tracing.Controller.LogException("QueueController::LogonState:WriteLoggingEntry", ex);
                EventLog.WriteEntry(Application.ProductName, lSql + Environment.NewLine + ex, EventLogEntryType.Warning);

                // 08S01 is the ODBC SQLSTATE for a communication link failure. Init closes and
                // reopens the connection so the next call can succeed, but this entry is not
                // retried and the method returns NotOK.
                if (ex.Message.Contains("ERROR [08S01]"))
                {
                    Init();
                }
            }
            catch (System.Exception ex)
            {
                // Other exceptions are only traced: nothing is written to the event log and no
                // reconnect is tried.
                Tracing.Controller.LogException("QueueController::LogonState:WriteLoggingEntry", ex);
            }
            finally
            {
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::LogonState:WriteLoggingEntry");
            }

            return lResult;
        }

        /// <summary>
        /// Check if logging file exists and add schema file is necessary and also the
        /// table header.
        /// </summary>
        private static void CheckLoggingFile()
        {
            Tracing.Controller.EnterThread(Level.Message, "QueueController::LogonState:CheckLoggingFile");

            try
            {
                // text file logging
                bool lCreateNewFile = false;
                bool lAddTableHeader = false;
                bool lIncreaseFileIndex = false;

                // path to schema file
                string lPathToSchemaFile = Path.Combine(Application.StartupPath, "Reports\\Logon system\\Schema.ini");

                // path to logging file
                string lPathToLoggingFile = Path.Combine(Application.StartupPath, string.Format("Reports\\Logon system\\{0}{1}.txt", LoggingTableName, LoggingFileIndex));

                // A missing file is created empty and then gets both its Schema.ini section and
                // its header line below.
                if (!File.Exists(lPathToLoggingFile))
                {
                    Tracing.Controller.LogString(Level.Message, "QueueController::LogonState:CheckLoggingFile:File not exists, create new file", lPathToLoggingFile);
                    lCreateNewFile = true;
                    lAddTableHeader = true;
                }
                else
                {
                    // if file is empty add table header
                    FileInfo lFileInfo = new FileInfo(lPathToLoggingFile);
                
                    // An existing but empty file is handled like a new one: it gets a header line
                    // and a Schema.ini section appended.
                    if (lFileInfo.Length == 0)
                    {
                        Tracing.Controller.LogString(Level.Message, "QueueController::LogonState:CheckLoggingFile:File exists but is empty, add table headers", lPathToLoggingFile);
                        lAddTableHeader = true;
                    }

                    // if file max size is reached, we increase file index
                    else if (lFileInfo.Length >= LoggingFileMaxSize)
                    {
                        // With the default limit, for example, a file of 5,300,000 bytes is at
                        // least 5,242,880, so index 0 becomes 1 and writes move to
                        // QueueLogonState1.txt.
                        Tracing.Controller.LogString(Level.Message, "QueueController::LogonState:CheckLoggingFile:File exists but max file size reached", lPathToLoggingFile);
                        // The index and the registry change below, and the file for the new index
                        // is then created and given its header before the write that follows.
                        lIncreaseFileIndex = true;
                    }
                }

                // create new file
                if (lCreateNewFile)
                {
                    Tracing.Controller.LogString(Level.Message, "QueueController::LogonState:CheckLoggingFile:Creating new file", lPathToLoggingFile);
                    // Writes an empty file so that the header appended below becomes its first
                    // line.
                    File.WriteAllText(lPathToLoggingFile, string.Empty);
                }

                // add schema and table headers
                if (lAddTableHeader)
                {
                    // prepare the schema file
                    File.AppendAllText(lPathToSchemaFile,
                    "[" + LoggingTableName + LoggingFileIndex + ".txt]" + Environment.NewLine +
                    "ColNameHeader=True" + Environment.NewLine +
                    "Format=Delimited(;)" + Environment.NewLine +
                    "CharacterSet=ANSI" + Environment.NewLine +
                    "Col1=Date Text" + Environment.NewLine +
                    "Col2=Group Text" + Environment.NewLine +
                    "Col3=User Text" + Environment.NewLine +
                    "Col4=OldState Text" + Environment.NewLine +
                    "Col5=NewState Text" + Environment.NewLine + Environment.NewLine);

                    // The quoted, semicolon-separated header matches ColNameHeader=True and
                    // Format=Delimited(;) in the Schema.ini section just appended, which the text
                    // driver reads from the same directory to learn the column names and types.
                    File.AppendAllText(lPathToLoggingFile, "\"Date\";\"Group\";\"User\";\"OldState\";\"NewState\"" + Environment.NewLine);
                }

                if (lIncreaseFileIndex)
                {
                    // The index is raised only when the registry key opens; otherwise writes
                    // continue into the full file.
                    RegistryKey lKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\valdaNo\\Call Queue Controller for VelvodexWare", true);
                    if (lKey != null)
                    {
                        // The pre-increment updates the static field and stores the new value in
                        // one step. The recursive call then checks the file for the new index, and
                        // if that file is missing it is created with its header.
                        lKey.SetValue("LogonStateFileIndex", ++LoggingFileIndex);
                        lKey.Close();
                        CheckLoggingFile();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions stay here, so WriteLoggingEntry still attempts its insert after a
                // failed check.
                Tracing.Controller.LogException("QueueController::LogonState:CheckLoggingFile", ex);
                EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Warning);
            }
            finally
            {
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::LogonState:CheckLoggingFile");
            }
        }

        /// <summary>
        /// This method makes the changes to the database. It runs the whole task all over although
        /// it should alter the db and leave out those modifications, that are already applied.
        /// </summary>
        /// <param name="TableModifications">ALTER TABLE statements that are to be executed.</param>
        private static void ModifyTable(List<string> TableModifications)
        {
            // TableModifications contains a list of commands to set things right for the db.
            if (LoggingType.Equals("SQL", StringComparison.OrdinalIgnoreCase))
            {
                // Each statement runs inside its own try, so one failure, such as an object that
                // already exists, does not stop the rest.
                foreach (string lAlterTableString in TableModifications)
                {
                    try
                    {
                        // Reuses the shared command, which Init has just created and which has no
                        // parameters yet.
                        LoggingCommand.CommandText = lAlterTableString;
                        Tracing.Controller.LogSql(Level.Message, "QueueController::LogonState:Constructor:Updating database", LoggingCommand.CommandText);
                        LoggingCommand.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        // Error indicates that the table is not correct and needs further modification
                        Tracing.Controller.LogException("QueueController::LogonState:Constructor:" + ex.ErrorCode, ex);
                    }
                    catch (System.Exception ex)
                    {
                        // Unlike ODBC errors, which are expected when the schema already exists,
                        // other failures are also written to the event log.
                        Tracing.Controller.LogException("QueueController::LogonState:Constructor", ex);
                        EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Warning);
                    }
                }
            }
        }
    }
}
