/*
 * Checks that call detail records, log-on state entries and group log-on entries reach a real
 * database over ODBC, and that the text-file logs roll over to a new file. The constructor saves
 * every registry value named in Names. It points the CDR, LogonGroups and persistent-data values
 * at the database, then reruns each class's Init. Dispose restores the saved values, deleting
 * those that were absent, and reruns Init so later tests see the earlier setup. Each test drives
 * the program through its controller or its static classes, then reads rows back with Query. Rows
 * are filtered by a random call id or a fixed group or user name, and those rows are deleted
 * first.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IpPbxSrv;
using Microsoft.Win32;
using PbxStandIn;
using SWConfigDataClientLib.Proxies.Admin;
using Xunit;

namespace PriviTro.Tests
{
    /// <summary>
    /// The ODBC records (CDR, LoggingSystem, LoggingGroups, PersistentData) written to the MariaDB
    /// that .ci/run starts, and read back from it. Each test points the registry values at it and
    /// runs the classes' Init again, as a changed registry does; Dispose puts the values back.
    /// </summary>
    public class OdbcRecordTests : IDisposable
    {
        /// <summary>The database, user and schema (src/Sql/MariaDB.sql) that .ci/run sets up.</summary>
        private const string MariaDB = "Driver={MariaDB Unicode};Server=localhost;Database=privitro;User=privitro;Password=privitro;Option=67108864;InitStmt=SET sql_mode='MSSQL'";
        /// <summary>
        /// CreateSubKey opens this key and creates it when it is absent, so every registry access
        /// below works whether or not the key existed before.
        /// </summary>
        private const string KeyPath = @"SOFTWARE\valdaNo\Call Queue Controller for VelvodexWare";
        /// <summary>
        /// These are all the values any test here changes, including the file index and size values
        /// of the text rollover test. A name missing from this list would keep a test's value after
        /// the test.
        /// </summary>
        private static readonly string[] Names = { "CDRType", "CDRConnectionString", "LogonStateType", "LogonStateConnectionString", "LogonGroupsType", "LogonGroupsConnectionString", "PersistentConnectionString",
            "CDRFileIndex", "CDRFileMaxSize", "LogonStateFileIndex", "LogonStateFileMaxSize", "LogonGroupsFileIndex", "LogonGroupsFileMaxSize" };
        /// <summary>
        /// This holds each value as it was before the test. Null means the value did not exist, and
        /// Dispose then deletes it instead of writing it.
        /// </summary>
        private readonly Dictionary<string, object> Saved = new Dictionary<string, object>();

        public OdbcRecordTests()
        {
            // xUnit creates a new instance for every test, so this setup and its registry changes
            // run before each test.
            Harness.Start();
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                foreach (string name in Names)
                    Saved[name] = key.GetValue(name);
                // LogonState is left alone here. Only the log-on test points it at the database,
                // through SetLogonState, and it restores the value itself.
                foreach (string name in new[] { "CDR", "LogonGroups" })
                {
                    key.SetValue(name + "Type", "SQL");
                    key.SetValue(name + "ConnectionString", MariaDB);
                }
                key.SetValue("PersistentConnectionString", MariaDB);
            }
            // Init reads the registry, so it must run after the values are set. Without it the
            // classes would keep the storage they had before.
            InitAll();
        }

        public void Dispose()
        {
            // This resets the licence mode that a test may have raised, so the next test starts
            // without a running licence.
            License.Mode = License.LicenseType.Invalid;
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                foreach (KeyValuePair<string, object> value in Saved)
                {
                    // A value that was absent before is removed. The false argument keeps
                    // DeleteValue from throwing when the value is not there.
                    if (value.Value == null)
                        key.DeleteValue(value.Key, false);
                    else
                        key.SetValue(value.Key, value.Value);
                }
            }
            // This reruns Init so the classes read the restored values instead of keeping the test
            // database.
            InitAll();
        }

        /// <summary>
        /// LoggingSystem is not part of this. It reads the LogonState values, and only
        /// SetLogonState changes those and reinitialises it.
        /// </summary>
        private static void InitAll()
        {
            CDR.Init();
            PersistentData.Init();
            LoggingGroups.Init();
        }

        /// <summary>
        /// This sets or removes the two LogonState values and reruns LoggingSystem.Init. A null
        /// argument deletes the value, which is how the finally block below restores an absent
        /// original.
        /// </summary>
        private static void SetLogonState(object type, object connectionString)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
            {
                foreach (KeyValuePair<string, object> value in new Dictionary<string, object> { { "LogonStateType", type }, { "LogonStateConnectionString", connectionString } })
                {
                    if (value.Value == null)
                        key.DeleteValue(value.Key, false);
                    else
                        key.SetValue(value.Key, value.Value);
                }
            }
            LoggingSystem.Init();
        }

        /// <summary>Runs a statement on the database; values go in as parameters.</summary>
        private static List<object[]> Query(string sql, params object[] values)
        {
            List<object[]> rows = new List<object[]>();
            // Each call opens a connection of its own, so a test reads what the program has stored
            // instead of sharing the program's connection.
            using (OdbcConnection connection = new OdbcConnection(MariaDB))
            {
                connection.Open();
                OdbcCommand command = connection.CreateCommand();
                command.CommandText = sql;
                foreach (object value in values)
                    command.Parameters.AddWithValue("?", value);
                using (OdbcDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>Waits up to 10 s for the condition.</summary>
        private static bool Eventually(Func<bool> condition)
        {
            // This polls every 100 ms, at most 100 times, and stops once the condition holds. The
            // last evaluation also counts a condition that turned true during the final sleep. For
            // example, a condition true after 2.5 s returns after about 25 polls.
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>Users dora 211 and eric 212, both members of the group given.</summary>
        private static void LoadPbx(string group)
        {
            // This replaces the phone system configuration with two users, one logged on and one
            // logged off, and a group with number 310. The group name differs per test, so one
            // test's database rows are told apart from another's.
            Harness.LoadPbx("<Pbx><GlobalConfig DefaultLocationID='1'/>" +
                "<User Name='dora' Id='1' State='UserStateLoggedOn'><Number>211</Number></User>" +
                "<User Name='eric' Id='2' State='UserStateLoggedOff'><Number>212</Number></User>" +
                "<Group Name='" + group + "' Id='10'><Number>310</Number><Member User='dora' Position='1'/><Member User='eric' Position='2'/></Group></Pbx>");
        }

        [Fact]
        public void QueuedCallEndingWritesItsCallDetailRecord()
        {
            // CDRs are written only in Professional mode, as CallDetailRecordsNeedProfessional
            // shows.
            License.Mode = License.LicenseType.Professional;
            LoadPbx("Odbc Queue");
            // A random call id from 100000 to 999998 keeps this run's rows apart. The DELETE
            // clears rows left by an earlier run that drew the same number.
            int id = new Random().Next(100000, 999999);
            Query("DELETE FROM CDR WHERE CDRCallId = ?", id.ToString());
            QueueControllerClass controller = new QueueControllerClass();
            // Queue "Odbc" is tied to the group name given to LoadPbx and has room for five calls.
            controller.CreateQueue("Odbc", "Odbc Queue", 5);

            // A routing script's call, connected to dora; the caller hangs up after a second.
            PBXScriptCall call = new PBXScriptCall { CallId = id, CallingPartyNumber = "0301234", CallingPartyName = "Caller", CalledPartyNumber = "310", HangUpAfterSeconds = 1 };
            // The call is answered at 211, the number that the ForwardingDestination parameter
            // names.
            call.AnsweringNumbers.Add("211");
            object[,] parameters = { { "QueueID", "Odbc" }, { "HoldTime", "1" }, { "ConnectTime", "1" }, { "ForwardingDestination", "simple|211" } };
            // The rows are read right after this call returns, without Eventually, so the whole
            // queued call, including the hang-up after one second, must be over by then.
            Assert.Equal(41, controller.SetPBXObjects(new PBXScript(), call, new PBXScriptUser { Name = "Odbc Queue" }, parameters));

            // Ordering by CDRId gives the rows in the order they were written, so the last row is
            // the call's final state.
            List<object[]> rows = Query("SELECT CDRState, CDRConnectedNumber, CDRConnectDate, CDREndDate FROM CDR WHERE CDRCallId = ? ORDER BY CDRId", id.ToString());
            // The call must pass through Connected in some row, not only end up disconnected.
            Assert.Contains("Connected", rows.ConvertAll(r => r[0]));
            Assert.Equal("Disconnected", rows.Last()[0]);
            Assert.Equal("211", rows.Last()[1]);
            Assert.IsType<DateTime>(rows.Last()[2]);
            Assert.IsType<DateTime>(rows.Last()[3]);
        }

        [Fact]
        public void OutgoingActiveCallIsRecordedWhenItEnds()
        {
            License.Mode = License.LicenseType.Professional;
            // ActiveCallEntry takes the id as unsigned, so the random number is cast. The same
            // number as text is used for the database.
            uint call = (uint)new Random().Next(100000, 999999);
            Query("DELETE FROM CDR WHERE CDRCallId = ?", call.ToString());

            // The start's housekeeping reads the PBX's active calls every second.
            Store.AddActiveCall(new ActiveCallEntry { CallID = call, CallStatus = "Connected", OriginationNumber = "201", DestinationNumber = "0309999", DestinationDeviceName = "trunk", Start = new DateTimeOffset(2024, 1, 1, 10, 0, 0, TimeSpan.Zero) });
            // Waiting until the cache holds the call makes sure that its removal on the next line
            // is seen as a call ending.
            Assert.True(Eventually(() => CachedCalls.ContainsActiveCall(call)));
            Store.RemoveActiveCall(call);

            // The three rows are written by the housekeeping thread, not by this one, so the count
            // is polled.
            Assert.True(Eventually(() => Query("SELECT CDRId FROM CDR WHERE CDRCallId = ?", call.ToString()).Count == 3));
            List<object[]> rows = Query("SELECT CDRState, CDRDestinationNumber, CDRConnectedNumber, CDRStartDate, CDREndDate FROM CDR WHERE CDRCallId = ? ORDER BY CDRId", call.ToString());
            Assert.Equal(new[] { "Initialized", "Connected", "Disconnected" }, rows.ConvertAll(r => r[0]));
            // Both the destination and the connected number are the dialled trunk number.
            Assert.Equal("0309999", rows[2][1]);
            Assert.Equal("0309999", rows[2][2]);
            // The start date comes from the entry's Start and is compared without its offset.
            Assert.Equal(new DateTime(2024, 1, 1, 10, 0, 0), rows[2][3]);
            Assert.IsType<DateTime>(rows[2][4]);
        }

        [Fact]
        public void PhoneLogOnStateChangesAreLoggedFromOneThread()
        {
            // Earlier rows for the group are deleted first, since Single below needs exactly one
            // row.
            Query("DELETE FROM QueueLogonState WHERE UserGroup = ?", "Odbc Logon");
            // LoggingSystem's log-on is "UPDATE ...; INSERT ..." with parameters in one command:
            // the driver then keeps the connection to the thread that ran it, and use from any
            // other thread blocks (README). So the start's housekeeping (CheckLogonState on pool
            // threads) is not used here: opening, writing and closing all run on this thread.
            SetLogonState("SQL", MariaDB);
            // The finally block restores the LogonState settings even when an assertion fails.
            // Dispose restores the registry but never reruns LoggingSystem.Init.
            try
            {
                // Going from new to logged on adds a row with a log-on date, no log-off date yet
                // and AddedToGroup set.
                Assert.Equal(RESULT.OK, LoggingSystem.WriteLoggingEntry("Odbc Logon", "dora", "new", "logged on"));
                object[] row = Query("SELECT UserName, LogOnDate, LogOffDate, AddedToGroup FROM QueueLogonState WHERE UserGroup = ?", "Odbc Logon").Single();
                Assert.Equal("dora", row[0]);
                Assert.IsType<DateTime>(row[1]);
                Assert.Equal(DBNull.Value, row[2]);
                Assert.Equal(true, row[3]);

                // Logging off fills that same row's log-off date and adds no row, so Single still
                // finds one.
                Assert.Equal(RESULT.OK, LoggingSystem.WriteLoggingEntry("Odbc Logon", "dora", "logged on", "logged off"));
                Assert.IsType<DateTime>(Query("SELECT LogOffDate FROM QueueLogonState WHERE UserGroup = ?", "Odbc Logon").Single()[0]);
            }
            finally
            {
                SetLogonState(Saved["LogonStateType"], Saved["LogonStateConnectionString"]);
            }
        }

        [Fact]
        public void GroupLogOnLogOffAndPostProcessingAreLogged()
        {
            LoadPbx("Odbc Group");
            // Rows from earlier runs for this user are removed first, so the Single check below
            // sees only this test's row.
            Query("DELETE FROM QueueLogonGroups WHERE UserName = ?", "eric");
            // Group log-on logging runs in Standard mode, unlike CDRs.
            License.Mode = License.LicenseType.Standard;
            QueueControllerClass controller = new QueueControllerClass();

            // This first remove leaves no row, as Assert.Single below shows, so only the add that
            // follows writes one.
            Assert.Equal((int)RESULT.OK, controller.RemoveUserFromGroup("eric", "Odbc Group", 0, 1));
            Assert.Equal((int)RESULT.OK, controller.AddUserToGroup("eric", "Odbc Group", 0, 1));
            List<object[]> rows = Query("SELECT UserGroup, LogOnDate, LogOffDate, PostProcessing FROM QueueLogonGroups WHERE UserName = ?", "eric");
            Assert.Single(rows);
            Assert.Equal("Odbc Group", rows[0][0]);
            Assert.IsType<DateTime>(rows[0][1]);
            Assert.Equal(DBNull.Value, rows[0][2]);
            Assert.Equal(false, rows[0][3]);
            // Logging off fills the log-off date of the row that the add created.
            Assert.Equal((int)RESULT.OK, controller.RemoveUserFromGroup("eric", "Odbc Group", 0, 1));
            Assert.IsType<DateTime>(Query("SELECT LogOffDate FROM QueueLogonGroups WHERE UserName = ?", "eric")[0][0]);

            // A post-processing time of 30 s writes a row flagged PostProcessing whose log-off
            // date is 30 s after its log-on date. The span is checked with one second of leeway
            // each way.
            Assert.Equal((int)RESULT.OK, controller.SetPostProcessingTime("eric", 30, 1));
            rows = Query("SELECT LogOnDate, LogOffDate FROM QueueLogonGroups WHERE UserName = ? AND PostProcessing = 1", "eric");
            Assert.Single(rows);
            Assert.InRange(((DateTime)rows[0][1] - (DateTime)rows[0][0]).TotalSeconds, 29, 31);
            // Clearing the time early ends the row at once, so the span drops to at most two
            // seconds.
            Assert.Equal((int)RESULT.OK, controller.ClearPostProcessingTime("eric", 1));
            rows = Query("SELECT LogOnDate, LogOffDate FROM QueueLogonGroups WHERE UserName = ? AND PostProcessing = 1", "eric");
            Assert.InRange(((DateTime)rows[0][1] - (DateTime)rows[0][0]).TotalSeconds, 0, 2);
        }

        [Fact]
        public void FullTextFileRollsOverToANewFileWithItsHeader()
        {
            License.Mode = License.LicenseType.Professional;
            string call = new Random().Next(100000, 999999).ToString();
            // The text type's registry prefix, folder and file name, its first header column, and
            // a write. With the default connection string (no Text driver here) Init fails and the
            // insert fails, but the file check before the insert runs.
            var logs = new[] {
                Tuple.Create("LogonState", "Logon system", "QueueLogonState", "\"Date\"", (Action)(() => { LoggingSystem.Init(); LoggingSystem.WriteLoggingEntry("Roll", "dora", "logged off", "logged on"); })),
                Tuple.Create("LogonGroups", "Logon groups", "QueueLogonGroups", "\"Date\"", (Action)(() => { LoggingGroups.Init(); LoggingGroups.WriteLoggingEntry("Roll", "dora", "logged on", 0, call); })),
                Tuple.Create("CDR", "CDR", "CDR", "\"CDRCallId\"", (Action)(() => { CDR.Init(); CDR.SetCDRProperty(call, "CDRCustom0", "roll"); })) };
            // Each log type runs the same check in turn. A file at index 9000 that is already over
            // the maximum must make the write move to index 9001, write its header there and add
            // its section to Schema.ini.
            foreach (var log in logs)
            {
                string folder = Path.Combine(Application.StartupPath, "Reports", log.Item2), schema = Path.Combine(folder, "Schema.ini");
                // This records whether the folder and Schema.ini existed before. The finally block
                // then removes only what the test added and puts back a schema it changed.
                bool made = !Directory.Exists(folder);
                string savedSchema = File.Exists(schema) ? File.ReadAllText(schema) : null;
                Directory.CreateDirectory(folder);
                try
                {
                    using (RegistryKey key = Registry.LocalMachine.CreateSubKey(KeyPath))
                    {
                        key.SetValue(log.Item1 + "Type", "Text");
                        // Without its own connection string the type falls back to the default, so
                        // only the file check before the insert matters.
                        key.DeleteValue(log.Item1 + "ConnectionString", false);
                        // Index 9000 keeps the test's files apart from real ones. The maximum of 1
                        // makes the seed file written next already count as full.
                        key.SetValue(log.Item1 + "FileIndex", 9000);
                        key.SetValue(log.Item1 + "FileMaxSize", 1);
                    }
                    File.WriteAllText(Path.Combine(folder, log.Item3 + "9000.txt"), "full" + Environment.NewLine);
                    log.Item5();
                    string next = Path.Combine(folder, log.Item3 + "9001.txt");
                    Assert.True(File.Exists(next), next);
                    // The new file must begin with the type's first header column, quoted.
                    Assert.StartsWith(log.Item4, File.ReadAllText(next));
                    Assert.Contains("[" + log.Item3 + "9001.txt]", File.ReadAllText(schema));
                }
                finally
                {
                    // The pattern matches indexes 9000 to 9009, which covers the seed file and the
                    // file it rolled over to.
                    foreach (string file in Directory.GetFiles(folder, log.Item3 + "900?.txt"))
                        File.Delete(file);
                    if (made)
                        Directory.Delete(folder, true);
                    else if (savedSchema == null)
                        File.Delete(schema);
                    else
                        File.WriteAllText(schema, savedSchema);
                }
            }
        }

        [Fact]
        public void CallDetailRecordsNeedProfessional()
        {
            // Standard is below Professional, so SetCDRProperty refuses with NotAllowed and writes
            // no row.
            License.Mode = License.LicenseType.Standard;
            string call = new Random().Next(100000, 999999).ToString();
            Query("DELETE FROM CDR WHERE CDRCallId = ?", call);

            Assert.Equal(RESULT.NotAllowed, CDR.SetCDRProperty(call, "CDRState", "Disconnected"));
            Assert.Empty(Query("SELECT CDRId FROM CDR WHERE CDRCallId = ?", call));
        }
    }
}
