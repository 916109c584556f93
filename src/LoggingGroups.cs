/*
 * Records when users log on to or off groups and when post-processing starts and finishes. Entries
 * go either as rows in semicolon-delimited text files through the ODBC text driver or as rows in a
 * SQL Server table. Init reads the settings from the registry and writes them back, then opens the
 * shared static connection and command and prepares either the current text file or the table.
 * WriteLoggingEntry turns a state change into one or two statements and calls Init again when the
 * connection is not open. It runs those statements on the shared command under a lock on the
 * connection. CheckLoggingFile rotates text files by size, using an index kept in the registry,
 * and Dispose releases the command and the connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Windows.Forms;
using PriviTro;
using System.Diagnostics;
using System.Reflection;
using IO = System.IO;
using System.ServiceProcess;
using Microsoft.Win32;
using Gurock.SmartInspect;

namespace PriviTro
{
    /// <summary>
    /// Static holder of one connection and one command shared by every caller. Init has to set
    /// LoggingType to Text or SQL before WriteLoggingEntry writes anything, because until then
    /// every call returns NotSuccessful at once.
    /// </summary>
    public static class LoggingGroups
    {
        // Create empty command and connection
        private static readonly OdbcConnection LoggingConnection = new OdbcConnection();
        /// <summary>
        /// Null until Init first opens the connection, and replaced on every Init that opens it.
        /// WriteLoggingEntry and ModifyTable both run their statements through this one instance.
        /// </summary>
        private static OdbcCommand LoggingCommand;

        // Public variables
        public static string LoggingConnectionString = "None";
        /// <summary>
        /// Holds "None" until Init reads the registry. Only "Text" and "SQL" enable writing, and
        /// Init rewrites them to exactly that casing because the check at the top of
        /// WriteLoggingEntry is case-sensitive.
        /// </summary>
        public static string LoggingType = "None";
        /// <summary>
        /// Also serves as the file-name prefix in Text mode, so index 3 writes to
        /// QueueLogonGroups3.txt.
        /// </summary>
        public static string LoggingTableName = "QueueLogonGroups";
        /// <summary>
        /// Schema version stored with the last text file. Init compares it with Globals.FileVersion
        /// to decide whether to start a new file.
        /// </summary>
        private static string LoggingFileSchema = String.Empty;
        /// <summary>
        /// Number appended to the table name to form the current text file name. It is persisted in
        /// the registry so a restart continues with the same file.
        /// </summary>
        private static int LoggingFileIndex = 0;
        /// <summary>
        /// Size in bytes at which CheckLoggingFile moves on to the next index. The registry default
        /// is 5242880 bytes.
        /// </summary>
        private static int LoggingFileMaxSize = 0;

        // Init ODBC Connection
        public static void Init()
        {
            // The matching LeaveThread call sits in the finally block, so the trace scope closes
            // even when Init fails.
            Tracing.Controller.EnterThread(Level.Message, "QueueController::LogonGroups:Init");

            // Any failure in here is traced, written to the event log and recorded as ERR:00024,
            // for example a non-numeric registry value, a missing driver or a failed Open. Init
            // never rethrows, so the connection can stay closed, and the next write then calls
            // Init again.
            try
            {
                Tracing.Controller.LogMessage("QueueController::LogonGroups:Init:Opening connection to ODBC data source");

                // Set default ODBC values (just in case something can't be read from registry)
                Int32 LoggingConnectionTimeout = 5;

                // Check if Registry entry exists
                RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Call Queue Controller for VelvodexWare", true);
                // When the key is absent, no setting is read and the fields keep their current
                // values. With the initial LoggingType of "None", neither branch below opens the
                // connection.
                if (softwareKey != null)
                {
                    // Get registry Entries
                    LoggingConnectionString = softwareKey.GetValue("LogonGroupsConnectionString", "Driver={Microsoft Text Driver (*.txt; *.csv)};DBQ=" + IO.Path.Combine(Application.StartupPath, @"Reports\Logon groups" + ";Extensions=txt")).ToString();
                    // Int32.Parse throws on a stored value that is not a number. That aborts the
                    // rest of Init through the catch block.
                    LoggingConnectionTimeout = Int32.Parse(softwareKey.GetValue("LogonGroupsConnectionTimeout", LoggingConnectionTimeout).ToString());
                    // Text files are the default when no type is configured.
                    LoggingType = softwareKey.GetValue("LogonGroupsType", "Text").ToString();
                    LoggingFileIndex = Int32.Parse(softwareKey.GetValue("LogonGroupsFileIndex", 0).ToString());
                    LoggingFileMaxSize = Int32.Parse(softwareKey.GetValue("LogonGroupsFileMaxSize", 5242880).ToString());
                    // With no stored schema the current file version is the default, so a first
                    // run keeps the index.
                    LoggingFileSchema = softwareKey.GetValue("LogonGroupsFileSchema", Globals.FileVersion).ToString();
                    
                    // Up file index counter -> Create new file (Only if I reset the file format/a file already exists)
                    if ((LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase)) && (LoggingFileSchema != Globals.FileVersion))
                    {
                        // A stored schema that differs from the current version moves writing to a
                        // fresh file, so new rows are not appended under an older Schema.ini
                        // section. For example, stored index 4 with an older schema becomes index
                        // 5, which means QueueLogonGroups5.txt.
                        LoggingFileIndex += 1;
                    }

                    // Write registry entries
                    softwareKey.SetValue("LogonGroupsConnectionStringTextSample", "Driver={Microsoft Text Driver (*.txt; *.csv)};DBQ=" + IO.Path.Combine(Application.StartupPath, @"Reports\Logon groups" + ";Extensions=txt"));
                    // The SQL template assumes a local server with Windows authentication.
                    softwareKey.SetValue("LogonGroupsConnectionStringSQLSample", "Driver={SQL Server};Server=(local);Database=CDR;Trusted_Connection=Yes;");
                    // Writing back the values just read makes the defaults visible in the registry
                    // after the first run.
                    softwareKey.SetValue("LogonGroupsConnectionString", LoggingConnectionString);
                    // The timeout is in seconds and defaults to 5 when nothing is stored.
                    softwareKey.SetValue("LogonGroupsConnectionTimeout", LoggingConnectionTimeout);
                    // The type is stored exactly as read. The casing is normalized only in memory
                    // further down.
                    softwareKey.SetValue("LogonGroupsType", LoggingType);
                    if ((LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase)))
                    {
                        // The possibly incremented index is persisted only in Text mode, so the
                        // next start reuses the same file.
                        softwareKey.SetValue("LogonGroupsFileIndex", LoggingFileIndex);
                    }
                    if ((LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Storing the current version means the increment above happens once per
                        // version change, not on every start.
                        softwareKey.SetValue("LogonGroupsFileSchema", Globals.FileVersion);
                    }
                    // The maximum size is written back even in SQL mode, where it has no effect.
                    softwareKey.SetValue("LogonGroupsFileMaxSize", LoggingFileMaxSize);
                    // Closing the key releases the registry handle before the connection work
                    // begins.
                    softwareKey.Close();
                }

                // Trace ODBC connection string
                Tracing.Controller.LogString(Level.Message, "QueueController::LogonGroups:Init:ODBC data source", MaskConnectionString(LoggingConnectionString));
                // The type is traced as read, before its casing is normalized.
                Tracing.Controller.LogString(Level.Message, "QueueController::LogonGroups:Init:ODBC data source type", LoggingType);

                // Close Connection (if it's still open)
                if (LoggingConnection.State != ConnectionState.Closed)
                {
                    // An ODBC connection's string cannot be changed while it is open, so the
                    // connection is closed before the new settings are applied.
                    LoggingConnection.Close();
                }

                // Dispose the previous command (if there is one)
                if (LoggingCommand != null)
                {
                    // The connection object itself is readonly and reused, and only the command is
                    // recreated for each Init.
                    LoggingCommand.Dispose();
                }

                // Update Connectionstring
                LoggingConnection.ConnectionString = LoggingConnectionString;
                // The timeout applies to the next Open below.
                LoggingConnection.ConnectionTimeout = LoggingConnectionTimeout;

                // Text mode opens the connection on the folder of text files and makes sure the
                // current file exists before any insert.
                if (LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                {
                    // This normalizes a value such as "text" so that the exact comparison in
                    // WriteLoggingEntry accepts it.
                    LoggingType = "Text";

                    // Open Connection
                    LoggingConnection.Open();

                    // Create new command
                    LoggingCommand = LoggingConnection.CreateCommand();

                    // Trace the current file index and file name
                    Tracing.Controller.LogInt(Level.Message, "QueueController::LogonGroups:Init:ODBC fileindex", LoggingFileIndex);
                    // Only the file prefix is traced here. The full name combines this prefix with
                    // the index above.
                    Tracing.Controller.LogString(Level.Message, "QueueController::LogonGroups:Init:ODBC filename", LoggingTableName);
                    // A value of 0 would make every non-empty file count as full.
                    Tracing.Controller.LogInt(Level.Message, "QueueController::LogonGroups:Init:ODBC max filesize", LoggingFileMaxSize);

                    // Check if a new file needs to be created
                    CheckLoggingFile();
                }

                // SQL mode opens the connection and brings the table schema up to date. Any type
                // other than Text or SQL leaves the connection closed, and writes are then
                // skipped.
                if (LoggingType.Equals("SQL", StringComparison.OrdinalIgnoreCase))
                {
                    LoggingType = "SQL";

                    // Open Connection
                    LoggingConnection.Open();

                    // Create new command
                    LoggingCommand = LoggingConnection.CreateCommand();

                    // Table Create
                    List<string> tableModifications = new List<string>();
                    // Every statement is attempted on every start. Statements for objects that
                    // already exist fail, and ModifyTable logs the failure and moves on to the
                    // next one. On a table that is already current, all nine fail harmlessly.
                    tableModifications.Add(@"CREATE TABLE [dbo].[QueueLogonGroups] (
	                                    [ID]  uniqueidentifier ROWGUIDCOL NOT NULL,
	                                    [LogOnDate] [datetime] NULL,
	                                    [LogOffDate] [datetime] NULL,
	                                    [UserGroup] [nvarchar] (255),
	                                    [UserName] [nvarchar] (255),
	                                    [PostProcessing] [bit] NULL
                                        ) ON [PRIMARY]");


                    // Table Modifications
                    tableModifications.Add(@"ALTER TABLE [QueueLogonGroups] ADD [PostProcessing] [bit]");
                    // A clustered primary key on the row GUID. WITH NOCHECK skips validating rows
                    // that are already present.
                    tableModifications.Add(@"ALTER TABLE [dbo].[QueueLogonGroups] WITH NOCHECK ADD CONSTRAINT [PK_QueueLogonGroups] PRIMARY KEY CLUSTERED ([ID]) ON [PRIMARY]");
                    // The newid() default lets the INSERT statements in WriteLoggingEntry leave
                    // out the ID column.
                    tableModifications.Add(@"ALTER TABLE [dbo].[QueueLogonGroups] ADD CONSTRAINT [DF_QueueLogonGroups_ID] DEFAULT (newid()) FOR [ID]");
                    // The indexes cover the group, user and date columns that the UPDATE
                    // statements filter on.
                    tableModifications.Add(@"CREATE  INDEX [IX_QueueLogonGroupsUserGroup] ON [dbo].[QueueLogonGroups]([UserGroup]) ON [PRIMARY]");
                    tableModifications.Add(@"CREATE  INDEX [IX_QueueLogonGroupsUserName] ON [dbo].[QueueLogonGroups]([UserName]) ON [PRIMARY]");
                    tableModifications.Add(@"CREATE  INDEX [IX_QueueLogonGroupsUserLogOnDate] ON [dbo].[QueueLogonGroups]([LogOnDate]) ON [PRIMARY]");
                    tableModifications.Add(@"CREATE  INDEX [IX_QueueLogonGroupsUserLogOffDate] ON [dbo].[QueueLogonGroups]([LogOffDate]) ON [PRIMARY]");
                    // CallID is added only here, so a freshly created table also receives it
                    // through this ALTER.
                    tableModifications.Add(@"ALTER TABLE [QueueLogonGroups] ADD [CallID] [nvarchar] (255)");

                    // Do modifications
                    ModifyTable(tableModifications);

                    // Set table name
                    LoggingTableName = "QueueLogonGroups";
                }

                // Remove previous error
                Errors.RemoveError("ERR:00024");
            }
            catch (Exception ex)
            {
                // Trace the exception
                Tracing.Controller.LogException("QueueController::LogonGroups:Init", ex);

                // Write to the eventlog
                EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Warning);

                // Add the exception to the tray Icon balloon text
                Errors.AddError("ERR:00024", ex);
            }
            finally
            {
                // Stop Tracing
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::LogonGroups:Init");
            }
        }

        // Destructor
        public static void Dispose()
        {
            // The command is released first and the connection after it, closed and then disposed.
            Tracing.Controller.EnterThread(Level.Message, "QueueController::LogonGroups:Destructor");
            Tracing.Controller.LogMessage("QueueController::LogonGroups:Destructor:Closing connection to ODBC data source");

            // Close command if initialized
            if (LoggingCommand != null)
            {
                // The field keeps its reference after disposal.
                LoggingCommand.Dispose();
            }

            // Close connection if initialized
            if (LoggingConnection != null)
            {
                // Close comes before Dispose.
                LoggingConnection.Close();
            }

            // Dispose connection if initialized
            if (LoggingConnection != null)
            {
                LoggingConnection.Dispose();
            }

            // This closes the trace scope opened at the start of Dispose.
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::LogonGroups:Destructor");
        }

        /// <summary>
        /// Returns NotSuccessful when no mode is configured and OK once the statements ran or
        /// nothing needed writing. It returns NotOK when any exception occurs. States other than
        /// the four handled in SQL mode build no statement and still return OK.
        /// </summary>
        public static RESULT WriteLoggingEntry(string Group, string User, string NewState, int PostProcessingTime, string CallId)
        {
            // If type isn't set just skip this call
            if ((LoggingType != "Text") && (LoggingType != "SQL"))
            {
                // This returns before any tracing, so calls made while logging is off are cheap.
                return RESULT.NotSuccessful;
            }

            // Entry is traced only once a mode is active, and the matching LeaveThread is in the
            // finally block.
            Tracing.Controller.EnterThread(Level.Message, "QueueController::LogonGroups:WriteLoggingEntry");

            // Function Result
            RESULT functionReturnValue = RESULT.NotOK;

            // Track the sql strings
            string SQLString = string.Empty;
            // Used only for post-processing in SQL mode, where it runs only when the preceding
            // update touched no rows.
            string InsertSQLString = string.Empty;
            
            // ODBC errors are traced and written to the event log together with both statements,
            // while other errors are only traced.
            try
            {
                // Rows affected
                int RowsAffected = 0;

                // Reconnect if needed -> VelvodexWare might restart
                if (LoggingConnection.State != ConnectionState.Open)
                {
                    // The connection may have dropped, for example after a VelvodexWare restart, so
                    // Init reopens it and reloads the settings before writing.
                    Init();
                }

                // Prepare the CSV File
                if (LoggingType.Equals("Text", StringComparison.OrdinalIgnoreCase))
                {
                    // Every state is written except "postprocessing started" with a time of 0. For
                    // example, ("logged on", 0) and ("postprocessing started", 30) are written,
                    // but ("postprocessing started", 0) is skipped.
                    if ((NewState != "postprocessing started") || ((NewState == "postprocessing started") && PostProcessingTime != 0))
                    {
                        // Check if a new file needs to be created
                        CheckLoggingFile();

                        // The date is formatted with the current culture. Text values are quoted
                        // with their quotes doubled, and the post-processing time and call id are
                        // written unquoted. With index 2 and a call id of " 42 ", the row goes
                        // into [QueueLogonGroups2.txt] with a CallID of 42.
                        SQLString = string.Format("INSERT INTO [{0}{1}.txt] ([Date], [Group], [User], [NewState], [PostProcessing], [CallID]) VALUES('{2}', '{3}', '{4}', '{5}', {6}, {7})", LoggingTableName, LoggingFileIndex, DateTime.Now, EscapeSql(Group), EscapeSql(User), EscapeSql(NewState), PostProcessingTime, FormatCallId(CallId));
                    }     
                }

                // Prepare the SQL String
                if (LoggingType.Equals("SQL", StringComparison.OrdinalIgnoreCase))
                {
                    // Log on
                    if (NewState == "logged on")
                    {
                        // Logging on first closes any still-open row for the same group and user
                        // by setting its end to now. The insert that follows starts a fresh open
                        // row. Both statements travel as one batch separated by a semicolon. The
                        // "s" format gives yyyy-MM-ddTHH:mm:ss regardless of culture.
                        SQLString = string.Format("UPDATE [QueueLogonGroups] SET [LogOffDate] = '{0}' WHERE LogOffDate IS NULL AND [UserGroup] = '{1}' AND [UserName] = '{2}' AND [PostProcessing] = 0;", DateTime.Now.ToString("s"), EscapeSql(Group), EscapeSql(User));
                        // The new row has no end date. A later logged on or logged off call for
                        // the same group and user sets it.
                        SQLString = SQLString + string.Format("INSERT INTO [QueueLogonGroups] ([LogOnDate], [UserGroup], [UserName], [PostProcessing], [CallID]) VALUES('{0}', '{1}', '{2}', 0, NULL)", DateTime.Now.ToString("s"), EscapeSql(Group), EscapeSql(User));
                    }

                    // Log off
                    if (NewState == "logged off")
                    {
                        // Logging off sets the end date on the open, non-post-processing row for
                        // this group and user.
                        SQLString = string.Format("UPDATE [QueueLogonGroups] SET [LogOffDate] = '{0} ' WHERE LogOffDate IS NULL AND [UserGroup] = '{1}' AND [UserName] = '{2}' AND [PostProcessing] = 0", DateTime.Now.ToString("s"), EscapeSql(Group), EscapeSql(User));
                    }

                    // After Call Work
                    if ((NewState == "postprocessing started") && PostProcessingTime != 0)
                    {
                        // First, any post-processing row of the user whose interval contains now
                        // is reopened by clearing its end. The next statement then sets that end
                        // again, either to now plus the given seconds or to the maximum date.
                        SQLString = string.Format("UPDATE [QueueLogonGroups] SET [LogOffDate] = NULL WHERE '{0}' BETWEEN [LogOnDate] AND [LogOffDate] AND [UserName] = '{1}' AND PostProcessing = 1;", DateTime.Now.ToString("s"), EscapeSql(User));
                        if (PostProcessingTime != -1)
                        {
                            // For example, at 10:00:00 with a time of 30, the end becomes
                            // 10:00:30.
                            SQLString = SQLString + string.Format("UPDATE [QueueLogonGroups] SET [LogOffDate] = '{0}' WHERE LogOffDate IS NULL AND [UserName] = '{1}' AND [PostProcessing] = 1", DateTime.Now.AddSeconds(PostProcessingTime).ToString("s"), EscapeSql(User));
                        }
                        else
                        {
                            // A time of -1 means open-ended, and DateTime.MaxValue formats as
                            // 9999-12-31T23:59:59. That end is later shortened by "postprocessing
                            // finished".
                            SQLString = SQLString + string.Format("UPDATE [QueueLogonGroups] SET [LogOffDate] = '{0}' WHERE LogOffDate IS NULL AND [UserName] = '{1}' AND [PostProcessing] = 1", DateTime.MaxValue.ToString("s"), EscapeSql(User));
                        }

                        if (PostProcessingTime != -1)
                        {
                            // A new post-processing row covers now through now plus the given
                            // seconds. It is used only when the update matched no running period.
                            InsertSQLString = string.Format("INSERT INTO [QueueLogonGroups] ([LogOnDate], [LogOffDate], [UserName], [PostProcessing]) VALUES('{0}', '{1}', '{2}', 1)", DateTime.Now.ToString("s"), DateTime.Now.AddSeconds(PostProcessingTime).ToString("s"), EscapeSql(User));
                        }
                        else
                        {
                            // The open-ended variant also stores the call id, which is either a
                            // number or NULL.
                            InsertSQLString = string.Format("INSERT INTO [QueueLogonGroups] ([LogOnDate], [LogOffDate], [UserName], [PostProcessing], [CallID]) VALUES('{0}', '{1}', '{2}', 1, {3})", DateTime.Now.ToString("s"), DateTime.MaxValue.ToString("s"), EscapeSql(User), FormatCallId(CallId));
                        }
                    }

                    // After Call Work time ended
                    if (NewState == "postprocessing finished")
                    {
                        // Sets the end to now on the user's post-processing row whose interval
                        // contains now. This cuts an open-ended or longer period short at the
                        // moment post-processing actually finishes.
                        SQLString = string.Format("UPDATE [QueueLogonGroups] SET [LogOffDate] = '{0}'  WHERE '{1}' BETWEEN [LogOnDate] AND [LogOffDate] AND [UserName] = '{2}' AND PostProcessing = 1;", DateTime.Now.ToString("s"), DateTime.Now.ToString("s"), EscapeSql(User));
                    }
                }


                // Write to the CSV File or the database
                if (!String.IsNullOrEmpty(SQLString))
                {
                    // The shared static command and connection are locked around setting the
                    // command text and execution so concurrent callers don't replace each other's
                    // statement or run commands against the same connection at the same time.
                    lock (LoggingConnection)
                    {
                        // The type is set again before every execution because ModifyTable uses
                        // the same command.
                        LoggingCommand.CommandType = CommandType.Text;
                        LoggingCommand.CommandText = SQLString;

                        // The statement is traced before it runs, so a failing statement still
                        // appears in the trace.
                        Tracing.Controller.LogSql(Level.Message, "QueueController::LogonGroups:WriteLoggingEntry:SQL update string", LoggingCommand.CommandText);
                        // Execute the SQL String
                        RowsAffected = LoggingCommand.ExecuteNonQuery();
                    }

                    // Trace the new rows affected
                    Tracing.Controller.LogInt(Level.Message, "QueueController::LogonGroups:WriteLoggingEntry:SQL update rows affected", RowsAffected);
                }

                // RowsAffected still holds the count from the update batch. The insert runs only
                // when no running post-processing row was extended, which avoids duplicating the
                // period.
                if (!String.IsNullOrEmpty(InsertSQLString) && RowsAffected == 0)
                {
                    // This takes the same lock as the update, so another caller's statement cannot
                    // replace this one between setting the text and executing it.
                    lock (LoggingConnection)
                    {
                        LoggingCommand.CommandType = CommandType.Text;
                        LoggingCommand.CommandText = InsertSQLString;

                        // The insert is traced under the same label as the update.
                        Tracing.Controller.LogSql(Level.Message, "QueueController::LogonGroups:WriteLoggingEntry:SQL update string", LoggingCommand.CommandText);
                        // Execute the SQL String
                        RowsAffected = LoggingCommand.ExecuteNonQuery();
                    }

                    // Trace the new rows affected
                    Tracing.Controller.LogInt(Level.Message, "QueueController::LogonGroups:WriteLoggingEntry:SQL update rows affected", RowsAffected);
                }

                // Set Result to OK
                functionReturnValue = RESULT.OK;

            }
            catch (OdbcException ex)
            {
                // Trace the exception
                Tracing.Controller.LogException("QueueController::LogonGroups:WriteLoggingEntry", ex);

                // Write to the eventlog
                EventLog.WriteEntry(Application.ProductName, SQLString + Environment.NewLine + InsertSQLString + Environment.NewLine + ex, EventLogEntryType.Warning);

                // 08S01 is the ODBC SQLSTATE for a communication link failure. Init reopens the
                // connection so the next call can write, but this entry is not retried and the
                // method returns NotOK.
                if (ex.Message.Contains("ERROR [08S01]"))
                {
                    // Init handles its own failures, so reconnecting cannot throw out of this
                    // handler.
                    Init();
                }
            }
            catch (Exception ex)
            {
                // Trace the exception
                Tracing.Controller.LogException("QueueController::LogonGroups:WriteLoggingEntry", ex);
            }
            finally
            {
                // Stop Tracing
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::LogonGroups:WriteLoggingEntry");
            }

            // Return Result
            return functionReturnValue;
        }

        /// <summary>
        /// Makes sure the current indexed file exists with a header line and a Schema.ini section,
        /// and advances the index once the file reaches the maximum size. Errors are only traced
        /// and logged, and the caller's insert runs afterwards anyway.
        /// </summary>
        private static void CheckLoggingFile()
        {
            // The matching LeaveThread call is in the finally block, including across the
            // recursive call below.
            Tracing.Controller.EnterThread(Level.Message, "QueueController::LogonGroups:CheckLoggingFile");

            // For example, a missing Reports\Logon groups folder makes the file calls throw, and
            // that is caught below.
            try
            {
                // Track variables
                bool newFile = false;
                // Set both for a new file and for an existing empty file.
                bool newHeader = false;
                // Set only when an existing, non-empty file has reached the maximum size.
                bool increaseFileCounter = false;

                // Determine csv file names
                string schemaFile = IO.Path.Combine(Application.StartupPath, @"Reports\Logon groups\Schema.ini");
                string csvFile = IO.Path.Combine(Application.StartupPath, string.Format(@"Reports\Logon groups\{0}{1}.txt", LoggingTableName, LoggingFileIndex));

                // If the next file doesn't exists -> Create new file
                if (IO.File.Exists(csvFile) == false)
                {
                    // A missing file needs both the empty file and the header plus schema section.
                    Tracing.Controller.LogString(Level.Message, "QueueController::LogonGroups:CheckLoggingFile:File not exists, create new file", csvFile);
                    newFile = true;
                    newHeader = true;
                }
                else if (new IO.FileInfo(csvFile).Length == 0)
                {
                    // An existing empty file needs only the header and schema section.
                    Tracing.Controller.LogString(Level.Message, "QueueController::LogonGroups:CheckLoggingFile:File exists but is empty, add table headers", csvFile);
                    newHeader = true;
                }
                else if (new IO.FileInfo(csvFile).Length >= LoggingFileMaxSize)
                {
                    // A full file is left untouched, and writing moves on to the next index.
                    Tracing.Controller.LogString(Level.Message, "QueueController::LogonGroups:CheckLoggingFile:File exists but max file size reached", csvFile);
                    increaseFileCounter = true;
                }

                // If I started a new index I need to create the file and also write the schema in
                if (newFile == true)
                {
                    Tracing.Controller.LogString(Level.Message, "QueueController::LogonGroups:CheckLoggingFile:Creating new file", csvFile);
                    // An empty file is created so the headers below can be appended to it.
                    IO.File.WriteAllText(csvFile, string.Empty);
                }

                // The Schema.ini section tells the text driver that the file has a header row,
                // uses ';' as its delimiter and is ANSI. It also gives the names and types of the
                // six columns used by the INSERT in WriteLoggingEntry.
                if (newHeader == true)
                {
                    // Add the schema section for the file and write the column header line into it
                    IO.File.AppendAllText(schemaFile, "[" + LoggingTableName + LoggingFileIndex + ".txt]" + Environment.NewLine + "ColNameHeader=True" + Environment.NewLine + "Format=Delimited(;)" + Environment.NewLine + "CharacterSet=ANSI" + Environment.NewLine + "Col1=Date Text" + Environment.NewLine + "Col2=Group Text" + Environment.NewLine + "Col3=User Text" + Environment.NewLine + "Col4=NewState Text" + Environment.NewLine + "Col5=PostProcessing Integer" + Environment.NewLine + "Col6=CallID Integer" + Environment.NewLine + Environment.NewLine);
                    // The header line is written in the same column order as the schema section.
                    IO.File.AppendAllText(csvFile, "\"Date\";\"Group\";\"User\";\"NewState\";\"PostProcessingTime\";\"CallID\"" + Environment.NewLine);
                }

                // Increase FileIndex and save it in registry if needed
                if (increaseFileCounter == true)
                {
                    // Check if Registry entry exists
                    RegistryKey softwareKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Call Queue Controller for VelvodexWare", true);
                    // Without the registry key, the index is not advanced and writing continues
                    // into the full file.
                    if (softwareKey != null)
                    {
                        // Write registry entries
                        softwareKey.SetValue("LogonGroupsFileIndex", ++LoggingFileIndex);
                        // The new index is saved before the recursion, so a restart continues with
                        // the new file. The recursive call creates that file, and if it also
                        // exists and is full, the index keeps advancing. For example, with 5 and 6
                        // both full, writing ends up in 7.
                        softwareKey.Close();

                        // Create the next file with its schema section before the insert that follows
                        CheckLoggingFile();
                    }
                }
            }
            catch (Exception ex)
            {
                // Trace the exception
                Tracing.Controller.LogException("QueueController::LogonGroups:CheckLoggingFile", ex);

                // Write to the eventlog
                EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Warning);
            }
            finally
            {
                // Stop Tracing
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::LogonGroups:CheckLoggingFile");
            }

        }

        /// <summary>
        /// Runs each statement on its own, so one failure does not stop the rest. An OdbcException,
        /// such as an object that already exists, is only traced with its error code. Any other
        /// exception also goes to the event log.
        /// </summary>
        private static void ModifyTable(List<string> TableModifications)
        {
            // Worker
            if (LoggingType.Equals("SQL", StringComparison.OrdinalIgnoreCase))
            {
                // The statements run in list order, and later ones can depend on earlier ones.
                foreach (string SQLString in TableModifications)
                {
                    // Each statement has its own try block, so the loop always reaches the end of
                    // the list.
                    try
                    {

                        // CommandType is not set here, and the freshly created command's default
                        // type applies.
                        LoggingCommand.CommandText = SQLString;

                        // Trace the SQL command text
                        Tracing.Controller.LogSql(Level.Message, "QueueController::LogonGroups:Constructor:Updating database", LoggingCommand.CommandText);

                        // The row count is not needed because only success or failure matters.
                        LoggingCommand.ExecuteNonQuery();
                    }

                    catch (OdbcException ex)
                    {
                        // The error code becomes part of the trace title, which tells failures of
                        // individual statements apart.
                        Tracing.Controller.LogException("QueueController::LogonGroups:Constructor:" + ex.ErrorCode, ex);
                    }
                    catch (Exception ex)
                    {
                        // Trace the exception
                        Tracing.Controller.LogException("QueueController::LogonGroups:Constructor", ex);

                        // Write to the eventlog
                        EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Warning);
                    }
                }
            }
        }

        // Double single quotes so a value can't leave its string literal
        private static string EscapeSql(string value)
        {
            // For example, "a'b" becomes "a''b". A null stays null, and string.Format renders that
            // as empty text, giving ''.
            return value == null ? null : value.Replace("'", "''");
        }

        // Only numeric call ids are written unquoted, everything else becomes NULL
        private static string FormatCallId(string callId)
        {
            // Receives the parsed value when the text is numeric.
            long number;
            // Surrounding spaces are trimmed before parsing. Text that is not a number, and
            // numbers outside the long range, fall through to NULL.
            if (callId != null && Int64.TryParse(callId.Trim(), out number))
            {
                // For example, " 42 " becomes 42 and "-7" stays -7, both written without quotes.
                return number.ToString();
            }
            // This is the SQL keyword NULL, so it also goes into the statement without quotes.
            return "NULL";
        }

        // Hide passwords before the connection string is traced
        private static string MaskConnectionString(string connectionString)
        {
            // A string the builder cannot parse throws ArgumentException.
            try
            {
                // Parsing into key/value pairs lets just the password values be replaced, leaving
                // the rest of the string readable in the trace.
                OdbcConnectionStringBuilder builder = new OdbcConnectionStringBuilder(connectionString);
                // Both spellings of the password key are masked.
                foreach (string key in new[] { "PWD", "Password" })
                {
                    if (builder.ContainsKey(key))
                    {
                        // For example, "...;UID=x;PWD=y" is traced as "...;UID=x;PWD=*****".
                        builder[key] = "*****";
                    }
                }
                // The builder rebuilds the string with the masked values.
                return builder.ConnectionString;
            }
            catch (ArgumentException)
            {
                // When the string cannot be parsed, the whole string is replaced, so no part of it
                // reaches the trace.
                return "*****";
            }
        }
    }
}
