using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Gurock.SmartInspect;
using IpPbxSrv;
using Microsoft.Win32;
using PbxStandIn;
using SWConfigDataClientLib;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.Groups;
using SWConfigDataClientLib.Proxies.Users;
using Xunit;

namespace PriviTro.Tests
{
    /// <summary>
    /// The PBX configuration jobs of CDSCache and the Cached* classes, run against the PBX stand-in
    /// on data of our own; each checks the effect where the PBX (or the program's folder) keeps it.
    /// Each test uses its own group names, because CDSCache checks a group at most every 5 s.
    /// </summary>
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// Paths for Dispose to delete. xUnit builds a new instance for each test, so the list only
        /// ever holds the current test's files.
        /// </summary>
        private readonly List<string> Created = new List<string>();

        /// <summary>Users alice 201, bob 202, carol 203; the groups given in XML.</summary>
        private static void LoadPbx(string groups, string calls = "")
        {
            Harness.Start();
            // The calls fragment is copied into every user, so each of the three users gets the
            // same phone call entries. alice and bob start logged on and carol starts logged off,
            // which the state and member-count tests rely on.
            Harness.LoadPbx("<Pbx><GlobalConfig DefaultLocationID='1'/>" +
                "<User Name='alice' Id='1' State='UserStateLoggedOn'><Number>201</Number>" + calls + "</User>" +
                "<User Name='bob' Id='2' State='UserStateLoggedOn'><Number>202</Number>" + calls + "</User>" +
                "<User Name='carol' Id='3' State='UserStateLoggedOff'><Number>203</Number>" + calls + "</User>" +
                groups + "</Pbx>");
        }

        /// <summary>
        /// Returns null when the group does not exist. Otherwise it returns the member names
        /// ordered by Position, which is how the tests see where a re-added agent was placed.
        /// </summary>
        private static List<string> Members(string group)
        {
            GroupEnum groups = new LibManager().GetGroupEnum();
            // The name filter must run before the lookup, because the lookup searches only the
            // entries the filter has loaded.
            groups.ExecuteNameFilter(group, null);
            GroupEntry entry = groups.PrimaryCollection.GetEntryFromLocalCollectionByName(group);
            if (entry == null)
                return null;
            UserEnum users = new LibManager().GetUserEnum();
            // The "%" filter loads the user list that member IDs are resolved against. First
            // throws if a member's user is not in that list.
            users.ExecuteNameFilter("%", null);
            return entry.MembershipEntryCollection.OrderBy(m => m.Position).Select(m => users.PrimaryCollection.First(u => u.UserID == m.UserID).Name).ToList();
        }

        /// <summary>Writes a file under the program's folder, removed again after the test.</summary>
        private string WriteFile(string folder, string name, string text)
        {
            // Application.StartupPath is the program's folder, where the code under test looks for
            // its Config, Reports, Scripts and Skins folders.
            string path = Path.Combine(Application.StartupPath, folder);
            Directory.CreateDirectory(path);
            path = Path.Combine(path, name);
            File.WriteAllText(path, text);
            Created.Add(path);
            return path;
        }

        /// <summary>Waits up to 5 s for the condition.</summary>
        private static bool Eventually(Func<bool> condition)
        {
            // Polls at most 50 times, 100 ms apart, then checks once more, so a condition that
            // turns true during the last sleep still passes. The condition can run up to 51 times,
            // so it must tolerate being repeated.
            for (int i = 0; i < 50 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        private static List<UserPhoneCallListEntry> MissedCalls(string user)
        {
            UserEnum users = new LibManager().GetUserEnum();
            users.ExecuteNameFilter(user, null);
            // Takes the first user the name filter returns and lists that user's phone call
            // entries.
            return users.PrimaryCollection.First().GetUserPhoneCallList().ToList();
        }

        public void Dispose()
        {
            foreach (string path in Created)
                File.Delete(path);
            // Resets the static licence so the next test does not inherit this test's licence
            // type.
            License.Mode = License.LicenseType.Invalid;
        }

        [Fact]
        public void AgentLogsOffAndOnOneGroup()
        {
            // Only the main group exists here. The asserts below expect the remove to create the
            // "(logged off)" and "(sorted)" companion groups.
            LoadPbx("<Group Name='Sales One' Id='10'><Number>300</Number><Member User='alice' Position='1'/><Member User='bob' Position='2'/></Group>");
            License.Mode = License.LicenseType.Standard;
            QueueControllerClass controller = new QueueControllerClass();

            Assert.Equal((int)RESULT.OK, controller.RemoveUserFromGroup("bob", "Sales One", 0, 0));
            Assert.Equal(new List<string> { "alice" }, Members("Sales One"));
            Assert.Equal(new List<string> { "bob" }, Members("Sales One (logged off)"));
            // The sorted companion keeps the original order, alice then bob.
            Assert.Equal(new List<string> { "alice", "bob" }, Members("Sales One (sorted)"));

            // Logging bob back on through the remote call puts him ahead of alice, as the next
            // assert shows.
            Assert.Equal((int)RESULT.OK, Harness.Remote().AddRemoveUserToOrFromGroup("bob", "Sales One", 0, 0, false, 1));
            Assert.Equal(new List<string> { "bob", "alice" }, Members("Sales One"));
            // The logged-off group still exists after bob leaves it, so Members returns an empty
            // list rather than null.
            Assert.Empty(Members("Sales One (logged off)"));
        }

        [Fact]
        public void MemberLimitsAndTheLicenceGuardTheGroups()
        {
            LoadPbx("<Group Name='Limits' Id='10'><Member User='alice' Position='1'/><Member User='bob' Position='2'/></Group>" +
                "<Group Name='Limits (logged off)' Id='11'><Member User='carol' Position='0'/></Group>" +
                "<Group Name='Limits (sorted)' Id='12'><Member User='alice' Position='0'/><Member User='bob' Position='1'/><Member User='carol' Position='2'/></Group>");
            QueueControllerClass controller = new QueueControllerClass();

            // With an expired licence, removing, removing from all groups and setting
            // post-processing time are all refused.
            License.Mode = License.LicenseType.Expired;
            Assert.Equal((int)RESULT.NotAllowed, controller.RemoveUserFromGroup("bob", "Limits", 0, 0));
            Assert.Equal((int)RESULT.NotAllowed, controller.RemoveUserFromAllGroups("bob", "1", 0));
            Assert.Equal((int)RESULT.NotAllowed, controller.SetPostProcessingTime("bob", 30, 0));

            License.Mode = License.LicenseType.Standard;
            // With two members, adding carol with the number 2 is refused. After bob's removal
            // leaves one member, the same call at the add below succeeds.
            Assert.Equal((int)RESULT.NotAllowed, controller.AddUserToGroup("carol", "Limits", 2, 0));
            // carol is only in the logged-off companion, so removing her from Limits is refused.
            Assert.Equal((int)RESULT.NotAllowed, controller.RemoveUserFromGroup("carol", "Limits", 0, 0));
            Assert.Equal((int)RESULT.OK, controller.RemoveUserFromGroup("bob", "Limits", 1, 0));
            // Removing alice with the number 1 is refused after the removal before it succeeded.
            // That removal took the group from two members to one.
            Assert.Equal((int)RESULT.NotAllowed, controller.RemoveUserFromGroup("alice", "Limits", 1, 0));
            Assert.Equal((int)RESULT.OK, controller.AddUserToGroup("carol", "Limits", 2, 0));
            Assert.Equal(new List<string> { "carol", "alice" }, Members("Limits"));
            // Logging off moves bob into the logged-off group, and logging carol on takes her out
            // of it.
            Assert.Equal(new List<string> { "bob" }, Members("Limits (logged off)"));
            // A group that does not exist gives NotOK, not NotAllowed.
            Assert.Equal((int)RESULT.NotOK, controller.AddUserToGroup("bob", "Nowhere", 0, 0));
        }

        [Fact]
        public void AgentLogsOffAndOnAGroupSet()
        {
            LoadPbx("<Group Name='Set A' Id='10'><Member User='alice' Position='1'/><Member User='bob' Position='2'/></Group>" +
                "<Group Name='Set B' Id='20'><Member User='bob' Position='1'/></Group>" +
                "<Group Name='Set C' Id='30'><Member User='alice' Position='1'/></Group>" +
                "<Group Name='Set C (logged off)' Id='31'><Member User='bob' Position='0'/></Group>" +
                "<Group Name='Set C (sorted)' Id='32'><Member User='alice' Position='0'/><Member User='bob' Position='1'/></Group>");
            // The user's logon groups file is named after the user. GroupSet1 lists each group
            // with the state that set gives it, and GroupSet2 is a second section.
            string ini = WriteFile(@"Config\Logon groups", "bob.ini",
                "[GroupSet1]\r\nState=LoggedOn\r\nAutoLogOn=0\r\nSet A=LoggedOn\r\nSet B=LoggedOn\r\nSet C=LoggedOff\r\nMinMembers=0\r\n[GroupSet2]\r\nState=LoggedOn\r\n");
            License.Mode = License.LicenseType.Standard;
            QueueControllerClass controller = new QueueControllerClass();

            // "1" selects the GroupSet1 section. Set C is already logged off for bob, so only Set
            // A and Set B change, and Set B (logged off) is created for him.
            Assert.Equal((int)RESULT.OK, controller.RemoveUserFromAllGroups("bob", "1", 0));
            Assert.Equal(new List<string> { "alice" }, Members("Set A"));
            Assert.Empty(Members("Set B"));
            Assert.Equal(new List<string> { "bob" }, Members("Set B (logged off)"));
            // Logging off changes only the set's State line and keeps the per-group entries, so a
            // later log-on restores the same groups.
            string text = File.ReadAllText(ini);
            Assert.Contains("State=LoggedOff", text);
            Assert.Contains("Set A=LoggedOn", text);
            Assert.Contains("Set C=LoggedOff", text);

            Assert.Equal((int)RESULT.OK, controller.AddUserToAllGroups("bob", "1", 0));
            Assert.Equal(new List<string> { "bob", "alice" }, Members("Set A"));
            Assert.Equal(new List<string> { "bob" }, Members("Set B"));
            // Set C stays without bob because its entry in the set is LoggedOff.
            Assert.Equal(new List<string> { "alice" }, Members("Set C"));
            Assert.Contains("State=LoggedOn", File.ReadAllText(ini));

            // There is no GroupSet3 section, and carol has no logon groups file, so both calls
            // return NotOK.
            Assert.Equal((int)RESULT.NotOK, controller.AddUserToAllGroups("bob", "3", 0));
            Assert.Equal((int)RESULT.NotOK, controller.AddUserToAllGroups("carol", "1", 0));
        }

        [Fact]
        public void PostProcessingTimeIsSetAndCleared()
        {
            // No PBX data is loaded, because post-processing time lives only in global properties
            // keyed by user name.
            Harness.Start();
            License.Mode = License.LicenseType.Standard;
            QueueControllerClass controller = new QueueControllerClass();

            Assert.Equal((int)RESULT.OK, controller.SetPostProcessingTime("bob", 30, 0));
            Assert.Equal(30, Global.GetGlobalProperty("GroupDelivery:PostProcessingTime:bob", 0));
            DateTime end = (DateTime)Global.GetGlobalProperty("GroupDelivery:PostProcessingEnd:bob", DateTime.MinValue);
            // The end time is about 30 s from the call. The 25 to 31 s window allows for the time
            // that passes before the check.
            Assert.InRange((end - DateTime.Now).TotalSeconds, 25, 31);

            Assert.Equal((int)RESULT.OK, controller.ClearPostProcessingTime("bob", 0));
            // The fallback value -1 and DateTime.Now differ from the expected values, so these
            // asserts pass only if clearing stores 0 and DateTime.MinValue rather than removing
            // the properties.
            Assert.Equal(0, Global.GetGlobalProperty("GroupDelivery:PostProcessingTime:bob", -1));
            Assert.Equal(DateTime.MinValue, Global.GetGlobalProperty("GroupDelivery:PostProcessingEnd:bob", DateTime.Now));
        }

        [Fact]
        public void GroupMembersAndTheirStatesAreRead()
        {
            LoadPbx("<Group Name='Members' Id='10'><Number>310</Number><Member User='alice' Position='1'/><Member User='bob' Position='2'/></Group>" +
                "<Group Name='Members (logged off)' Id='11'><Member User='carol' Position='0'/></Group>" +
                "<Group Name='Members (sorted)' Id='12'><Member User='bob' Position='0'/><Member User='carol' Position='1'/><Member User='alice' Position='2'/></Group>" +
                "<Group Name='Members All' Id='20' IsEveryoneGroup='true'><Member User='alice' Position='1'/><Member User='bob' Position='2'/></Group>" +
                "<Group Name='Members All (logged off)' Id='21'/>" +
                "<Group Name='Members All (sorted)' Id='22'><Member User='alice' Position='0'/></Group>");
            QueueControllerClass controller = new QueueControllerClass();

            string members = null;
            // The result follows the sorted group's order (bob, carol, alice) limited to the
            // group's members, which gives "bob;alice". carol, who is logged off, is left out.
            Assert.Equal(0, controller.GetGroupMembers("Members", ref members));
            Assert.Equal("bob;alice", members);
            // Asking by the group's number gives the result 1 and lists member numbers instead of
            // names.
            Assert.Equal(1, controller.GetGroupMembers("310", ref members));
            Assert.Equal("202;201", members);
            // A user's own number gives 0 and just that number.
            Assert.Equal(0, controller.GetGroupMembers("201", ref members));
            Assert.Equal("201", members);
            // The everyone group in any letter case; its sorted group takes bob after alice.
            Assert.True(Eventually(() => controller.GetGroupMembers("EVERYONE", ref members) == 0 && members == "alice;bob"));
            GroupEnum groups = new LibManager().GetGroupEnum();
            groups.ExecuteNameFilter("Members All (sorted)", null);
            // Reading the everyone group added bob to its sorted group at position 1, after alice
            // at 0.
            Assert.Equal(new[] { 0, 1 }, groups.PrimaryCollection.GetEntryFromLocalCollectionByName("Members All (sorted)").MembershipEntryCollection.Select(m => m.Position).OrderBy(p => p));
            int count = 0;
            // The count is 2: carol is in the logged-off companion, not the group itself.
            Assert.Equal(0, controller.GetGroupMembersCount("Members", ref count));
            Assert.Equal(2, count);

            // The results are keyed by name in a SortedDictionary, so Keys come back in
            // alphabetical order.
            SortedDictionary<string, UserInfo> states = new SortedDictionary<string, UserInfo>();
            CachedUserStates.ForceUpdate = true;
            // With ForceUpdate set beforehand, the LoggedOn filter gives the group's members with
            // their state and number.
            Assert.True(CachedUserStates.UpdateUserStates("Members", Globals.FilterType.LoggedOn, ref states));
            Assert.Equal(new[] { "alice", "bob" }, states.Keys);
            Assert.Equal(UserState.UserStateLoggedOn, states["alice"].State);
            Assert.Equal("202", states["bob"].Number);
            SortedDictionary<string, UserInfo> loggedOff = new SortedDictionary<string, UserInfo>();
            // The LoggedOff filter gives carol, who is a member only of the logged-off companion.
            Assert.True(CachedUserStates.UpdateUserStates("Members", Globals.FilterType.LoggedOff, ref loggedOff));
            Assert.Equal(UserState.UserStateLoggedOff, loggedOff["carol"].State);
        }

        [Fact]
        public void PhoneLogonStateLogsTheAgentOnAndOff()
        {
            LoadPbx("<Group Name='Queue (global autologon control)' Id='5'><Member User='alice' Position='1'/><Member User='bob' Position='2'/></Group>" +
                "<Group Name='Auto' Id='10'><Member User='alice' Position='1'/></Group>" +
                "<Group Name='Auto (logged off)' Id='11'><Member User='bob' Position='0'/></Group>" +
                "<Group Name='Auto (sorted)' Id='12'><Member User='alice' Position='0'/><Member User='bob' Position='1'/></Group>");
            // AutoLogOn and AutoLogOff are both on, and the set marks Auto as LoggedOn, so bob's
            // phone state decides whether he is in Auto.
            string ini = WriteFile(@"Config\Logon groups", "bob.ini", "[GroupSet1]\r\nState=LoggedOff\r\nAutoLogOn=1\r\nAutoLogOff=1\r\nAutoLogOnOffLogging=0\r\nAuto=LoggedOn\r\n");
            License.Mode = License.LicenseType.Standard;
            // The start's housekeeping timer compares the control group's phone states with its
            // member file every second.
            string mbr = WriteFile(@"Reports\Logon system", "Queue (global autologon control).mbr", "alice;logged on\r\nbob;logged off\r\n");

            Assert.True(Eventually(() => Members("Auto").Count == 2));
            Assert.Equal(new List<string> { "bob", "alice" }, Members("Auto"));
            Assert.Contains("State=LoggedOn", File.ReadAllText(ini));
            // The timer then rewrites the member file with bob's new state.
            Assert.True(Eventually(() => File.ReadAllText(mbr).Contains("bob;logged on")));

            Store.SetUserState("bob", UserState.UserStateLoggedOff);
            Assert.True(Eventually(() => Members("Auto").Count == 1));
            Assert.Equal(new List<string> { "bob" }, Members("Auto (logged off)"));
            Assert.Contains("State=LoggedOff", File.ReadAllText(ini));
        }

        [Fact]
        public void ConnectedGroupCallChangesOrDeletesTheMembersMissedCalls()
        {
            // Every member gets call 7, since LoadPbx copies the call fragment into each user.
            LoadPbx("<Group Name='Missed' Id='10'><Member User='alice' Position='1'/><Member User='bob' Position='2'/><Member User='carol' Position='3'/></Group>" +
                "<Group Name='Missed (logged off)' Id='11'/>" +
                "<Group Name='Missed (sorted)' Id='12'><Member User='alice' Position='0'/><Member User='bob' Position='1'/><Member User='carol' Position='2'/></Group>",
                "<PhoneCall Id='7' CallingNumber='0301234' CallingName='Caller' CalledNumber='300' DateTimeUTC='2024-01-01T10:00:00Z'/>");

            // Change marks call 7 in the other members' lists as connected to alice and leaves
            // alice's own entry unchanged.
            CDSCache.ChangeUserPhoneCallEntry("Missed", "alice", new List<int> { 7 }, Globals.PhoneCallEntryActions.Change);
            Assert.True(Eventually(() => MissedCalls("bob").Single().ConnectedName == "alice" && MissedCalls("carol").Single().ConnectedName == "alice"));
            Assert.Equal(String.Empty, MissedCalls("alice").Single().ConnectedName);

            // Remove deletes the call from the other members' lists, while alice keeps her entry.
            CDSCache.ChangeUserPhoneCallEntry("Missed", "alice", new List<int> { 7 }, Globals.PhoneCallEntryActions.Remove);
            Assert.True(Eventually(() => MissedCalls("bob").Count == 0 && MissedCalls("carol").Count == 0));
            Assert.Equal("Caller", MissedCalls("alice").Single().CallingName);
        }

        [Fact]
        public void FilesAreReplicatedWithThePbxFileStore()
        {
            LoadPbx("");
            FilesFacade files = new LibManager().GetFilesFacade();
            WriteFile("Scripts", "Replicated.ase", "script");
            WriteFile(@"Scripts\Soundfiles", "Replicated.wav", "sound");
            // The Options key's StandbyType value sets the server role that CDSCache.Init reads.
            // Dispose followed by Init restarts the cache in the role the key now gives.
            RegistryKey options = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Velvodex\IpPbxSrv\CurrentVersion\Options");
            try
            {
                // Standalone: the local files are uploaded.
                CDSCache.Dispose();
                CDSCache.Init();
                Assert.True(Eventually(() => files.GetFileList("Replicated.ase", FileScope.All, "CallRoutingScripts", 0, false).Count == 1));
                // An uploaded file's description starts with "MD5:".
                Assert.StartsWith("MD5:", files.GetFileList("Replicated.ase", FileScope.All, "CallRoutingScripts", 0, false)[0].Description);
                Assert.True(Eventually(() => files.GetFileList("Replicated.wav", FileScope.All, "Announcements", 0, false).Count == 1));

                // Standby: the stored files are downloaded into their folders.
                files.AddIpPbxFile("Replicated.cab", FileScope.All, "Skins", 0, false, false, "MD5:00", false, false, String.Empty, new byte[] { 1, 2, 3 }, true);
                // The downloaded file is not written by WriteFile, so it is added here for Dispose
                // to delete.
                Created.Add(Path.Combine(Application.StartupPath, @"Skins\Replicated.cab"));
                options.SetValue("StandbyType", "Standby");
                CDSCache.Dispose();
                CDSCache.Init();
                Assert.True(CDSCache.IsStandbyServer);
                Assert.True(Eventually(() => File.Exists(Path.Combine(Application.StartupPath, @"Skins\Replicated.cab"))));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(Application.StartupPath, @"Skins\Replicated.cab")));

                // Master: the queue controller user's logon group sets go up with a help file that
                // wakes the standby servers, and a file written later is uploaded by its watcher.
                WriteFile(@"Config\Logon groups", "replicated.ini", "[GroupSet1]\r\nState=LoggedOn\r\n");
                options.SetValue("StandbyType", "Master");
                // Init does not clear IsStandbyServer, so it is reset by hand before restarting as
                // master.
                CDSCache.IsStandbyServer = false;
                CDSCache.Dispose();
                CDSCache.Init();
                Assert.True(CDSCache.IsMasterServer);
                Assert.True(Eventually(() => CDSCache.QueueControllerUser != null && files.GetFileList("replicated.ini", FileScope.User, "QueueUserConfigFiles", CDSCache.QueueControllerUser.UserID, false).Count == 1));
                // The "{%}" query lists every file stored for the queue controller user. This
                // assert waits until at least one exists.
                Assert.True(Eventually(() => files.GetFileList("{%}", FileScope.User, CDSCache.QueueControllerUser.UserID, true).Count > 0));
                // The pause keeps the next write apart from the start-up upload, so the file found
                // afterwards comes from the watcher.
                Thread.Sleep(1000);
                WriteFile("Scripts", "Watched.ase", "watched");
                Assert.True(Eventually(() => files.GetFileList("Watched.ase", FileScope.All, "CallRoutingScripts", 0, false).Count == 1));
            }
            finally
            {
                // DeleteValue with false does nothing if the value is missing, so the cleanup also
                // works when the test failed before setting it.
                options.DeleteValue("StandbyType", false);
                // CDSCache.Init never clears them: back to the standalone start.
                CDSCache.IsStandbyServer = CDSCache.IsMasterServer = false;
                CDSCache.Dispose();
                CDSCache.Init();
            }
        }

        [Fact]
        public void ActiveCallsAreCachedForThePages()
        {
            // Call 1 comes from the trunk device, call 2 goes to it, and call 3 is between two
            // internal numbers and marked as a conference, so one call of each kind is expected.
            LoadPbx("<ActiveCall CallID='1' OriginationNumber='0301234' OriginationDeviceName='trunk' DestinationNumber='201' DestinationName='alice'/>" +
                "<ActiveCall CallID='2' OriginationNumber='201' DestinationNumber='0309999' DestinationDeviceName='trunk'/>" +
                "<ActiveCall CallID='3' OriginationNumber='201' CalledNumber='(Conference)' DestinationNumber='202'/>");

            CachedCalls.UpdateActiveCalls();
            Assert.True(CachedCalls.TryGetIncomingCalls(out List<ActiveCallEntry> incoming));
            Assert.Equal(1u, incoming.Single().CallID);
            Assert.True(CachedCalls.TryGetOutgoingCalls(out List<ActiveCallEntry> outgoing));
            Assert.Equal(2u, outgoing.Single().CallID);
            Assert.True(CachedCalls.TryGetInternalCalls(out List<ActiveCallEntry> internals));
            // The conference marker is replaced by CDSCache.ConferenceUser as the called name.
            Assert.Equal(CDSCache.ConferenceUser, internals.Single().CalledName);

            Store.RemoveActiveCall(2);
            CachedCalls.UpdateActiveCalls();
            Assert.False(CachedCalls.ContainsActiveCall(2));
            Assert.True(CachedCalls.ContainsActiveCall(1));

            // With the directory configured, a number it does not resolve keeps its name.
            Store.AddActiveCall(new ActiveCallEntry { CallID = 4, OriginationNumber = "201", DestinationNumber = "0307777", DestinationName = "(call routing) Hotline" });
            // Creating this key is what counts as configuring the directory here. The key is
            // removed in the finally block so other tests run without it.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\valdaNo\Metaservices for VelvodexWare").Close();
            try
            {
                CachedCalls.UpdateActiveCalls();
                Assert.True(CachedCalls.TryGetInternalCalls(out internals));
                Assert.Equal("(call routing) Hotline", internals.Single(c => c.CallID == 4).DestinationName);
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\valdaNo\Metaservices for VelvodexWare");
            }
        }

        [Fact]
        public void TracingCopiesEachEntryOnceAndAppliesItsSettings()
        {
            // An error with a directory title goes once into Exceptions, though CDSClient gets a copy too.
            Harness.Start();
            // A fresh Guid keeps the title unique, so Single counts only this run's entry.
            string title = "QueueController::CDSCache:" + Guid.NewGuid().ToString("N");
            Tracing.Controller.SendCustomLogEntry(Level.Error, title, LogEntryType.Error, ViewerId.Title, null);
            Assert.Single(Harness.Trace("VelvodexQueueExceptions.sil").Split('\n'), line => line.Contains(title));

            // LogLevel 6 lets debug entries through, though LogPipe is no number.
            Func<bool> debug = () => { string text = Guid.NewGuid().ToString("N"); Tracing.Controller.LogMessage(text); return Harness.Trace("PriviTro.sil").Contains(text); };
            // Each write opens the key anew: under Mono the program's closing of the key cuts off every other open instance.
            const string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\valdaNo\Call Queue Controller for VelvodexWare\Tracing";
            // The old values are read with defaults of 0 and 4, so the finally block can put them
            // back even when they were missing.
            object pipe = Registry.GetValue(key, "LogPipe", 0), level = Registry.GetValue(key, "LogLevel", 4);
            bool applied;
            try
            {
                Registry.SetValue(key, "LogPipe", "none");
                Registry.SetValue(key, "LogLevel", 6, RegistryValueKind.DWord);
                // The result is captured before the finally block restores the settings, and it is
                // asserted only after the restore has been seen to take effect.
                applied = Eventually(debug);
            }
            finally
            {
                Registry.SetValue(key, "LogPipe", pipe, RegistryValueKind.DWord);
                Registry.SetValue(key, "LogLevel", level, RegistryValueKind.DWord);
            }
            // After the restore, debug entries must stop reaching the trace again.
            Assert.True(Eventually(() => !debug()));
            Assert.True(applied);
        }
    }
}
