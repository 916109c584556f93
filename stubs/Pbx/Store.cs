// Stand-in for the PBX's libraries (not the real ones), written from the program's calls only.
// This file holds the one in-memory store that the IpPbxSrv and SWConfigDataClientLib stand-ins
// answer from. It is loaded from a small XML file; what the program writes stays in memory and is
// never written back to the file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using IpPbxSrv;
using SWConfigDataClientLib.DBContentChangeManagement;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.GlobalConfig;
using SWConfigDataClientLib.Proxies.Groups;
using SWConfigDataClientLib.Proxies.Users;

namespace PbxStandIn
{
    /// <summary>
    /// The PBX's data: users, groups, files, global configuration and active calls.
    /// Format of the data file (every attribute but Name is optional):
    /// <code>
    /// &lt;Pbx&gt;
    ///   &lt;GlobalConfig HoldMusicFile="music.wav" DefaultLocationID="1" DefaultCallAccessProfileID="1" DefaultAdminProfileID="1" DefaultFeatureProfileID="1"/&gt;
    ///   &lt;User Name="alice" Id="1" State="UserStateLoggedOn" ShortName="" Comment="" DefaultFwd="0" DefaultFwdNum="" ConferenceUser="false"&gt;
    ///     &lt;Number&gt;201&lt;/Number&gt;
    ///     &lt;PhoneCall Id="7" CallingNumber="0301234" CallingName="Bob" CalledNumber="201" DateTimeUTC="2024-01-01T10:00:00Z"/&gt;
    ///   &lt;/User&gt;
    ///   &lt;Group Name="Sales" Id="1" IsEveryoneGroup="false" CallingTimeout="60" CallingType="Ascending" LastCalledPosition="0"&gt;
    ///     &lt;Number&gt;300&lt;/Number&gt;
    ///     &lt;Member User="alice" Position="1"/&gt;
    ///   &lt;/Group&gt;
    ///   &lt;File Name="music.wav" Category="MusicOnHold" Scope="All" Owner="alice" Description="" LastModificationUTC="2024-01-01T10:00:00Z" Path="music.wav" Id="{guid}"/&gt;
    ///   &lt;ActiveCall CallID="1" CallStatus="Connected" OriginationNumber="" OriginationName="" CalledNumber="" CalledName="" DestinationNumber="" DestinationName=""
    ///               OriginationDeviceName="" DestinationDeviceName="" Charges="" ProjectNumber="" Start="2024-01-01T10:00:00Z"/&gt;
    /// &lt;/Pbx&gt;
    /// </code>
    /// A file's Path is relative to the data file's folder. Missing ids are numbered after the highest given one.
    /// </summary>
    public static class Store
    {
        internal static readonly object Sync = new object();
        private static StoreData data;
        private static readonly List<ChangeInterest> Interests = new List<ChangeInterest>();

        internal class StoreData
        {
            public List<UserEntry> Users = new List<UserEntry>();
            public List<GroupEntry> Groups = new List<GroupEntry>();
            public List<FileListEntry> Files = new List<FileListEntry>();
            public List<ActiveCallEntry> ActiveCalls = new List<ActiveCallEntry>();
            public GlobalConfigEntry GlobalConfig = new GlobalConfigEntry();
            public GlobalConfigItems GlobalConfigItems = new GlobalConfigItems();
        }

        /// <summary>The environment variable PBX_STANDIN_DATA, else PbxStandIn.xml in the program's folder.</summary>
        public static string DefaultPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("PBX_STANDIN_DATA");
                return String.IsNullOrEmpty(path) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PbxStandIn.xml") : path;
            }
        }

        /// <summary>The data, loaded from DefaultPath on first use. Callers hold Sync.</summary>
        internal static StoreData Data
        {
            get
            {
                lock (Sync)
                {
                    if (data == null)
                        Load(DefaultPath);
                    return data;
                }
            }
        }

        /// <summary>Replaces all data with the file's (a missing file means an empty PBX).</summary>
        public static void Load(string path)
        {
            XElement root = File.Exists(path) ? XDocument.Load(path).Root : new XElement("Pbx");
            Replace(Parse(root, Path.GetDirectoryName(Path.GetFullPath(path))));
        }

        /// <summary>Replaces all data with the given XML text; file paths are relative to the current folder.</summary>
        public static void LoadXml(string xml)
        {
            Replace(Parse(XDocument.Parse(xml).Root, Directory.GetCurrentDirectory()));
        }

        private static void Replace(StoreData newData)
        {
            lock (Sync) { data = newData; }
            Changed("GlobalConfig", "Users", "Groups", "Membership", "InternalNumbers");
        }

        /// <summary>Sets a user's state as the PBX would on logon, logoff or a call.</summary>
        public static void SetUserState(string userName, UserState state)
        {
            lock (Sync)
            {
                UserEntry user = FindUser(userName);
                if (user == null)
                    throw new ArgumentException("Unknown user: " + userName);
                user.State = state;
            }
        }

        public static void AddActiveCall(ActiveCallEntry call)
        {
            lock (Sync) { Data.ActiveCalls.Add(call.Clone()); }
        }

        public static void RemoveActiveCall(uint callID)
        {
            lock (Sync) { Data.ActiveCalls.RemoveAll(c => c.CallID == callID); }
        }

        #region CHANGE EVENTS

        internal static void AddInterest(ChangeInterest interest)
        {
            lock (Interests) { if (!Interests.Contains(interest)) Interests.Add(interest); }
        }

        internal static void RemoveInterest(ChangeInterest interest)
        {
            lock (Interests) { Interests.Remove(interest); }
        }

        /// <summary>Raises TableChanged on a pool thread for each registered interest in one of the tables.</summary>
        internal static void Changed(params string[] tables)
        {
            List<ChangeInterest> interests;
            lock (Interests) { interests = new List<ChangeInterest>(Interests); }
            foreach (ChangeInterest interest in interests)
                foreach (string table in tables)
                    if (interest.IsInterestedIn(table))
                    {
                        ChangeInterest target = interest;
                        string changedTable = table;
                        ThreadPool.QueueUserWorkItem(state => target.Raise(changedTable));
                    }
        }

        #endregion

        #region LOOKUPS (callers hold Sync)

        internal static UserEntry FindUser(string nameOrNumber)
        {
            return Data.Users.FirstOrDefault(u => String.Equals(u.Name, nameOrNumber, StringComparison.OrdinalIgnoreCase))
                ?? Data.Users.FirstOrDefault(u => u.Numbers.Contains(nameOrNumber));
        }

        internal static UserEntry FindUser(int userID)
        {
            return Data.Users.FirstOrDefault(u => u.UserID == userID);
        }

        internal static GroupEntry FindGroup(string nameOrNumber)
        {
            return Data.Groups.FirstOrDefault(g => String.Equals(g.Name, nameOrNumber, StringComparison.OrdinalIgnoreCase))
                ?? Data.Groups.FirstOrDefault(g => g.InternalNumberEntryCollection.Any(n => n.Number == nameOrNumber));
        }

        /// <summary>The users of a group in position order.</summary>
        internal static List<UserEntry> Members(GroupEntry group)
        {
            return group.MembershipEntryCollection.OrderBy(m => m.Position).Select(m => FindUser(m.UserID)).Where(u => u != null).ToList();
        }

        /// <summary>The name a number belongs to (user, then group), else the number itself.</summary>
        internal static string NameOf(string number)
        {
            lock (Sync)
            {
                UserEntry user = FindUser(number);
                if (user != null)
                    return user.Name;
                GroupEntry group = FindGroup(number);
                return group != null ? group.Name : number;
            }
        }

        /// <summary>0 free, 1 busy, 2 logged off, 9 unknown: a user's own state, for a group the best of its members'.</summary>
        internal static int BusyState(string nameOrNumber)
        {
            lock (Sync)
            {
                UserEntry user = FindUser(nameOrNumber);
                if (user != null)
                    return BusyState(user.State);
                GroupEntry group = FindGroup(nameOrNumber);
                if (group == null)
                    return 9;
                List<int> states = Members(group).Select(u => BusyState(u.State)).ToList();
                return states.Contains(0) ? 0 : states.Contains(1) ? 1 : 2;
            }
        }

        private static int BusyState(UserState state)
        {
            if (state == UserState.UserStateLoggedOn)
                return 0;
            return state > UserState.UserStateLoggedOn ? 1 : 2;
        }

        /// <summary>Adds a missed call to the user's call list, or replaces the entry with the same id.</summary>
        internal static void AddPhoneCall(int userID, UserPhoneCallListEntry entry)
        {
            lock (Sync)
            {
                UserEntry user = FindUser(userID);
                if (user == null)
                    throw new ArgumentException("Unknown user id: " + userID);
                user.PhoneCalls.RemoveAll(c => c.IpPbxPhoneCallID == entry.IpPbxPhoneCallID);
                user.PhoneCalls.Add(entry);
            }
        }

        /// <summary>SQL LIKE matching with % and _, ignoring case.</summary>
        internal static bool Like(string value, string pattern)
        {
            string regex = "^" + Regex.Escape(pattern ?? String.Empty).Replace("%", ".*").Replace("_", ".") + "$";
            return Regex.IsMatch(value ?? String.Empty, regex, RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }

        #endregion

        #region AUDIO

        /// <summary>
        /// Length in seconds of a WAV file, read from its header: the file as named (or in the program's
        /// folder), else a stored file of that name; 0 when none is found or it is no WAV file.
        /// </summary>
        internal static double AudioLength(string file)
        {
            if (String.IsNullOrEmpty(file))
                return 0;
            foreach (string path in new[] { file, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file) })
            {
                if (File.Exists(path))
                {
                    byte[] header = new byte[65536];
                    int read;
                    using (FileStream stream = File.OpenRead(path))
                        read = stream.Read(header, 0, header.Length);
                    Array.Resize(ref header, read);
                    return WaveSeconds(header);
                }
            }
            lock (Sync)
            {
                string name = Path.GetFileName(file);
                FileListEntry stored = Data.Files.FirstOrDefault(f => String.Equals(f.Name, file, StringComparison.OrdinalIgnoreCase))
                    ?? Data.Files.FirstOrDefault(f => String.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                return stored != null ? WaveSeconds(stored.Data) : 0;
            }
        }

        private static double WaveSeconds(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 12 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE")
                return 0;
            long position = 12;
            int byteRate = 0;
            while (position + 8 <= bytes.Length)
            {
                string chunk = Encoding.ASCII.GetString(bytes, (int)position, 4);
                uint size = BitConverter.ToUInt32(bytes, (int)position + 4);
                if (chunk == "fmt " && position + 20 <= bytes.Length)
                    byteRate = BitConverter.ToInt32(bytes, (int)position + 16);
                else if (chunk == "data")
                    return byteRate > 0 ? (double)size / byteRate : 0;
                position += 8 + size + (size % 2);
            }
            return 0;
        }

        #endregion

        #region XML

        private static StoreData Parse(XElement root, string folder)
        {
            StoreData result = new StoreData();

            XElement config = root.Element("GlobalConfig");
            if (config != null)
            {
                result.GlobalConfig.HoldMusicFile = Text(config, "HoldMusicFile");
                result.GlobalConfigItems.DefautLocationID = Number(config, "DefaultLocationID");
                result.GlobalConfigItems.DefaultCallAccessProfileID = Number(config, "DefaultCallAccessProfileID");
                result.GlobalConfigItems.DefaultAdminProfileID = Number(config, "DefaultAdminProfileID");
                result.GlobalConfigItems.DefaultFeatureProfileID = Number(config, "DefaultFeatureProfileID");
            }

            foreach (XElement element in root.Elements("User"))
            {
                UserEntry user = new UserEntry();
                user.Name = Text(element, "Name");
                user.UserID = Number(element, "Id");
                user.State = (UserState)Enum.Parse(typeof(UserState), Text(element, "State", "UserStateLoggedOff"));
                user.ShortName = Text(element, "ShortName");
                user.Comment = Text(element, "Comment");
                user.DefaultFwd = Number(element, "DefaultFwd");
                user.DefaultFwdNum = Text(element, "DefaultFwdNum");
                user.ConferenceUser = Flag(element, "ConferenceUser");
                user.Numbers.AddRange(element.Elements("Number").Select(n => n.Value.Trim()));
                foreach (XElement call in element.Elements("PhoneCall"))
                {
                    UserPhoneCallListEntry entry = new UserPhoneCallListEntry();
                    entry.IpPbxPhoneCallID = Number(call, "Id");
                    entry.CallingNumber = Text(call, "CallingNumber");
                    entry.CallingName = Text(call, "CallingName");
                    entry.CalledNumber = Text(call, "CalledNumber");
                    entry.ConnectedName = Text(call, "ConnectedName");
                    entry.DateTimeUTC = Time(call, "DateTimeUTC").UtcDateTime;
                    user.PhoneCalls.Add(entry);
                }
                result.Users.Add(user);
            }
            foreach (UserEntry user in result.Users.Where(u => u.UserID == 0))
                user.UserID = result.Users.Max(u => u.UserID) + 1;

            foreach (XElement element in root.Elements("Group"))
            {
                GroupEntry group = new GroupEntry();
                group.Name = Text(element, "Name");
                group.GroupID = Number(element, "Id");
                group.IsEveryoneGroup = Flag(element, "IsEveryoneGroup");
                group.CallingTimeout = Number(element, "CallingTimeout", 60);
                group.CallingType = (GroupCallingType)Enum.Parse(typeof(GroupCallingType), Text(element, "CallingType", "Ascending"));
                group.LastCalledPosition = Number(element, "LastCalledPosition");
                foreach (XElement member in element.Elements("Member"))
                {
                    UserEntry user = result.Users.FirstOrDefault(u => u.Name == Text(member, "User"));
                    if (user == null)
                        throw new InvalidDataException("Group " + group.Name + ": unknown member " + Text(member, "User"));
                    MembershipEntry membership = new MembershipEntry();
                    membership.UserID = user.UserID;
                    membership.Position = Number(member, "Position");
                    group.MembershipEntryCollection.Add(membership);
                }
                foreach (XElement number in element.Elements("Number"))
                {
                    InternalNumberEntry entry = new InternalNumberEntry();
                    entry.Number = number.Value.Trim();
                    group.InternalNumberEntryCollection.Items.Add(entry);
                }
                result.Groups.Add(group);
            }
            foreach (GroupEntry group in result.Groups.Where(g => g.GroupID == 0))
                group.GroupID = result.Groups.Max(g => g.GroupID) + 1;
            foreach (GroupEntry group in result.Groups)
            {
                foreach (MembershipEntry membership in group.MembershipEntryCollection)
                    membership.GroupID = group.GroupID;
                foreach (InternalNumberEntry number in group.InternalNumberEntryCollection)
                    number.GroupID = group.GroupID;
            }

            foreach (XElement element in root.Elements("File"))
            {
                FileListEntry file = new FileListEntry();
                file.FileID = element.Attribute("Id") != null ? new Guid(Text(element, "Id")) : Guid.NewGuid();
                file.Name = Text(element, "Name");
                file.Description = Text(element, "Description");
                file.Category = Text(element, "Category");
                file.Scope = (FileScope)Enum.Parse(typeof(FileScope), Text(element, "Scope", "All"));
                UserEntry owner = result.Users.FirstOrDefault(u => u.Name == Text(element, "Owner"));
                file.OwnerUserID = owner != null ? owner.UserID : 0;
                file.LastModificationUTC = element.Attribute("LastModificationUTC") != null ? Time(element, "LastModificationUTC") : DateTimeOffset.UtcNow;
                file.Data = element.Attribute("Path") != null ? File.ReadAllBytes(Path.Combine(folder, Text(element, "Path"))) : new byte[0];
                result.Files.Add(file);
            }

            foreach (XElement element in root.Elements("ActiveCall"))
            {
                ActiveCallEntry call = new ActiveCallEntry();
                call.CallID = (uint)Number(element, "CallID");
                call.CallStatus = Text(element, "CallStatus");
                call.OriginationNumber = Text(element, "OriginationNumber");
                call.OriginationName = Text(element, "OriginationName");
                call.CalledNumber = Text(element, "CalledNumber");
                call.CalledName = Text(element, "CalledName");
                call.DestinationNumber = Text(element, "DestinationNumber");
                call.DestinationName = Text(element, "DestinationName");
                call.OriginationDeviceName = Text(element, "OriginationDeviceName");
                call.DestinationDeviceName = Text(element, "DestinationDeviceName");
                call.Charges = Text(element, "Charges");
                call.ProjectNumber = Text(element, "ProjectNumber");
                call.Start = element.Attribute("Start") != null ? Time(element, "Start") : DateTimeOffset.UtcNow;
                result.ActiveCalls.Add(call);
            }
            return result;
        }

        private static string Text(XElement element, string name, string fallback = "")
        {
            XAttribute attribute = element.Attribute(name);
            return attribute != null ? attribute.Value : fallback;
        }

        private static int Number(XElement element, string name, int fallback = 0)
        {
            XAttribute attribute = element.Attribute(name);
            return attribute != null ? int.Parse(attribute.Value) : fallback;
        }

        private static bool Flag(XElement element, string name)
        {
            string value = Text(element, name, "false");
            return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        private static DateTimeOffset Time(XElement element, string name)
        {
            return DateTimeOffset.Parse(Text(element, name), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal).ToUniversalTime();
        }

        #endregion
    }

    /// <summary>A read-only list of entries, the base of the stand-in's collections.</summary>
    public class EntryList<T> : IEnumerable<T>
    {
        internal List<T> Items = new List<T>();

        public int Count { get { return Items.Count; } }

        public T this[int index] { get { return Items[index]; } }

        public IEnumerator<T> GetEnumerator() { return Items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }
}
