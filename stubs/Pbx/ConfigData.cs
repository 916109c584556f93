// Stand-in for the PBX's configuration database client library (not the real one), written from
// the program's calls only. Everything answers from and writes to PbxStandIn.Store, in memory.
// Entries read through an enum or facade are copies; Update()/Update(bool) commits them back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IpPbxSrv;
using PbxStandIn;
using SWConfigDataClientLib.DBContentChangeManagement;
using SWConfigDataClientLib.Proxies.Admin;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.GlobalConfig;
using SWConfigDataClientLib.Proxies.Groups;
using SWConfigDataClientLib.Proxies.PhoneClient;
using SWConfigDataClientLib.Proxies.Users;
using SWConfigDataSharedLib.Exceptions;

namespace SWConfigDataClientLib
{
    /// <summary>Entry point of the configuration client; works on PbxStandIn.Store.</summary>
    public class LibManager
    {
        public AdminFacade GetAdminFacade() { return new AdminFacade(); }

        public GroupEnum GetGroupEnum() { return new GroupEnum(); }

        public UserEnum GetUserEnum() { return new UserEnum(); }

        public PhoneClientFacade GetPhoneClientFacade() { return new PhoneClientFacade(); }

        public Proxies.IppbxServer.IppbxServerFacade GetIppbxServerFacade() { return new Proxies.IppbxServer.IppbxServerFacade(); }

        public GlobalConfigEnum GetGlobalConfigEnum() { return new GlobalConfigEnum(); }

        public GlobalConfigItems GetGlobalConfigItems()
        {
            lock (Store.Sync) { return Store.Data.GlobalConfigItems.Clone(); }
        }

        public FilesFacade GetFilesFacade() { return new FilesFacade(); }

        public void AddInterest(ChangeInterest interest) { Store.AddInterest(interest); }

        public void RemoveInterest(ChangeInterest interest) { Store.RemoveInterest(interest); }
    }
}

namespace SWConfigDataClientLib.Data
{
    /// <summary>Sort order of a filter; the stand-in keeps the store's order.</summary>
    public class OrderByList
    {
    }
}

namespace SWConfigDataClientLib.DBContentChangeManagement
{
    public delegate void EntryChanged(object sender, DBChangeEventArgs e);

    public class DBChangeEventArgs : EventArgs
    {
        public DBChangeEventArgs(string tableName) { TableName = tableName; }

        public string TableName { get; private set; }

        public override string ToString() { return "Table changed: " + TableName; }
    }

    /// <summary>Registered with LibManager.AddInterest; TableChanged fires after a write to one of its tables.</summary>
    public class ChangeInterest : IDisposable
    {
        private readonly List<string> tables = new List<string>();

        public string SubscriberText { get; set; }

        public event EntryChanged TableChanged;

        public void SetTableOfInterest(string table)
        {
            lock (tables) { tables.Add(table); }
        }

        public void Clear()
        {
            lock (tables) { tables.Clear(); }
        }

        public void Dispose()
        {
            Store.RemoveInterest(this);
            Clear();
            TableChanged = null;
        }

        internal bool IsInterestedIn(string table)
        {
            lock (tables) { return tables.Contains(table); }
        }

        internal void Raise(string table)
        {
            EntryChanged handler = TableChanged;
            if (handler != null && IsInterestedIn(table))
                handler(this, new DBChangeEventArgs(table));
        }

        public override string ToString()
        {
            lock (tables) { return SubscriberText + " (" + String.Join(", ", tables) + ")"; }
        }
    }
}

namespace SWConfigDataClientLib.Proxies.Admin
{
    public class AdminFacade
    {
        public ActiveCallPrimaryCollection GetActiveCallsView()
        {
            ActiveCallPrimaryCollection result = new ActiveCallPrimaryCollection();
            lock (Store.Sync)
            {
                foreach (ActiveCallEntry call in Store.Data.ActiveCalls)
                {
                    ActiveCallEntry copy = call.Clone();
                    copy.DurationTimeSpan = DateTimeOffset.UtcNow - call.Start;
                    result.Items.Add(copy);
                }
            }
            return result;
        }
    }

    public class ActiveCallPrimaryCollection : EntryList<ActiveCallEntry>
    {
    }

    public class ActiveCallEntry
    {
        public uint CallID { get; set; }
        public string CallStatus { get; set; } = String.Empty;
        public string CalledName { get; set; } = String.Empty;
        public string CalledNumber { get; set; } = String.Empty;
        public string DestinationName { get; set; } = String.Empty;
        public string DestinationNumber { get; set; } = String.Empty;
        public string OriginationName { get; set; } = String.Empty;
        public string OriginationNumber { get; set; } = String.Empty;
        public string DestinationDeviceName { get; set; } = String.Empty;
        public string OriginationDeviceName { get; set; } = String.Empty;
        public string Charges { get; set; } = String.Empty;
        public string ProjectNumber { get; set; } = String.Empty;
        public DateTimeOffset Start { get; set; } = DateTimeOffset.UtcNow;
        public TimeSpan DurationTimeSpan { get; set; }

        internal ActiveCallEntry Clone() { return (ActiveCallEntry)MemberwiseClone(); }

        public override string ToString()
        {
            return String.Format("{0} {1}: {2} -> {3} ({4})", CallID, CallStatus, OriginationNumber, DestinationNumber, CalledNumber);
        }
    }
}

namespace SWConfigDataClientLib.Proxies.Users
{
    public class UserEnum
    {
        public UserPrimaryCollection PrimaryCollection { get; private set; } = new UserPrimaryCollection();

        /// <summary>Reads the users whose names match the LIKE pattern (% and _) into PrimaryCollection.</summary>
        public void ExecuteNameFilter(string pattern, Data.OrderByList orderBy)
        {
            UserPrimaryCollection result = new UserPrimaryCollection();
            lock (Store.Sync)
            {
                foreach (UserEntry user in Store.Data.Users)
                    if (Store.Like(user.Name, pattern))
                        result.Items.Add(user.Clone());
            }
            PrimaryCollection = result;
        }

        /// <summary>Commits the entries added to PrimaryCollection (those without an id yet).</summary>
        public void Update()
        {
            foreach (UserEntry user in PrimaryCollection.Items.ToList())
                if (user.UserID == 0)
                    user.Update(true);
        }
    }

    public class UserPrimaryCollection : EntryList<UserEntry>
    {
        public void Add(UserEntry user) { Items.Add(user); }

        public bool ContainsEntryInLocalCollectionByName(string name) { return GetEntryFromLocalCollectionByName(name) != null; }

        public UserEntry GetEntryFromLocalCollectionByName(string name)
        {
            return Items.FirstOrDefault(u => String.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class UserEntry
    {
        public int UserID { get; set; }
        public string Name { get; set; } = String.Empty;
        public string ShortName { get; set; } = String.Empty;
        public string Comment { get; set; } = String.Empty;
        public string DefaultFwdNum { get; set; } = String.Empty;
        public int DefaultFwd { get; set; }
        public bool ConferenceUser { get; set; }
        public bool SIPLoginAllowed { get; set; }
        public bool WindowsLoginAllowed { get; set; }
        public bool IpPbxLoginAllowed { get; set; }
        public int LocationID { get; set; }
        public int ProfileID { get; set; }
        public int AdminProfileID { get; set; }
        public int FeatureProfileID { get; set; }

        // Kept by the store: the PBX state, the internal numbers and the call list.
        internal UserState State = UserState.UserStateLoggedOff;
        internal List<string> Numbers = new List<string>();
        internal List<UserPhoneCallListEntry> PhoneCalls = new List<UserPhoneCallListEntry>();
        private List<int> deletedPhoneCalls = new List<int>();

        /// <summary>The user's call list as stored now.</summary>
        public UserPhoneCallListPrimaryCollection GetUserPhoneCallList()
        {
            UserPhoneCallListPrimaryCollection result = new UserPhoneCallListPrimaryCollection();
            lock (Store.Sync)
            {
                UserEntry stored = Store.FindUser(UserID);
                if (stored != null)
                    result.Items.AddRange(stored.PhoneCalls.Select(c => c.Clone()));
            }
            return result;
        }

        /// <summary>Marks a call list entry for deletion; Update commits it.</summary>
        public void DeleteUserPhoneCall(int phoneCallID) { deletedPhoneCalls.Add(phoneCallID); }

        /// <summary>Writes the entry to the store (adds it when new) and applies deleted call list entries.</summary>
        public void Update(bool refresh)
        {
            bool changed;
            lock (Store.Sync)
            {
                List<UserEntry> users = Store.Data.Users;
                UserEntry stored = UserID != 0 ? Store.FindUser(UserID) : null;
                if (stored == null && users.Any(u => String.Equals(u.Name, Name, StringComparison.OrdinalIgnoreCase)))
                    throw new SBaseException("A user named " + Name + " already exists");
                if (stored == null && UserID == 0)
                    UserID = users.Count == 0 ? 1 : users.Max(u => u.UserID) + 1;
                UserEntry copy = Clone();
                if (stored != null)
                {
                    changed = stored.Signature() != Signature();
                    copy.State = stored.State;
                    copy.Numbers = stored.Numbers;
                    copy.PhoneCalls = stored.PhoneCalls.Where(c => !deletedPhoneCalls.Contains(c.IpPbxPhoneCallID)).ToList();
                    users[users.IndexOf(stored)] = copy;
                }
                else
                {
                    changed = true;
                    copy.State = UserState.UserStateLoggedOff;
                    copy.Numbers = new List<string>();
                    copy.PhoneCalls = new List<UserPhoneCallListEntry>();
                    users.Add(copy);
                }
                copy.deletedPhoneCalls = new List<int>();
                deletedPhoneCalls.Clear();
            }
            if (changed)
                Store.Changed("Users");
        }

        internal UserEntry Clone()
        {
            UserEntry copy = (UserEntry)MemberwiseClone();
            copy.Numbers = new List<string>(Numbers);
            copy.PhoneCalls = new List<UserPhoneCallListEntry>(PhoneCalls);
            copy.deletedPhoneCalls = new List<int>();
            return copy;
        }

        private string Signature()
        {
            return String.Join("\u0001", new object[] { Name, ShortName, Comment, DefaultFwdNum, DefaultFwd, ConferenceUser, SIPLoginAllowed, WindowsLoginAllowed, IpPbxLoginAllowed, LocationID, ProfileID, AdminProfileID, FeatureProfileID });
        }

        public override string ToString() { return String.Format("{0} ({1})", Name, UserID); }
    }

    public class UserPhoneCallListPrimaryCollection : EntryList<UserPhoneCallListEntry>
    {
        public bool ContainsObjectByPrimaryKey(int phoneCallID) { return GetObjectByPrimaryKey(phoneCallID) != null; }

        public UserPhoneCallListEntry GetObjectByPrimaryKey(int phoneCallID)
        {
            return Items.FirstOrDefault(c => c.IpPbxPhoneCallID == phoneCallID);
        }
    }

    /// <summary>An entry of a user's call list (a missed call, or one connected elsewhere).</summary>
    public class UserPhoneCallListEntry
    {
        public int IpPbxPhoneCallID { get; set; }
        public string CallingNumber { get; set; } = String.Empty;
        public string CallingName { get; set; } = String.Empty;
        public string CalledNumber { get; set; } = String.Empty;
        public string ConnectedName { get; set; } = String.Empty;
        public DateTime DateTimeUTC { get; set; }

        internal UserPhoneCallListEntry Clone() { return (UserPhoneCallListEntry)MemberwiseClone(); }

        public override string ToString() { return String.Format("{0}: {1} {2} -> {3} {4}", IpPbxPhoneCallID, CallingNumber, CallingName, CalledNumber, ConnectedName); }
    }

    public class InternalNumberEntry
    {
        public int GroupID { get; set; }
        public bool IsGroupIDNull { get { return GroupID == 0; } }
        public string Number { get; set; } = String.Empty;

        public override string ToString() { return Number; }
    }
}

namespace SWConfigDataClientLib.Proxies.Groups
{
    public enum GroupCallingType
    {
        Null,
        Ascending
    }

    public class GroupEnum
    {
        public GroupPrimaryCollection PrimaryCollection { get; private set; } = new GroupPrimaryCollection();

        /// <summary>Reads the groups whose names match the LIKE pattern (% and _) into PrimaryCollection.</summary>
        public void ExecuteNameFilter(string pattern, Data.OrderByList orderBy)
        {
            GroupPrimaryCollection result = new GroupPrimaryCollection();
            lock (Store.Sync)
            {
                foreach (GroupEntry group in Store.Data.Groups)
                    if (Store.Like(group.Name, pattern))
                        result.Items.Add(group.Clone());
            }
            PrimaryCollection = result;
        }

        /// <summary>Commits the entries added to PrimaryCollection (those without an id yet).</summary>
        public void Update()
        {
            foreach (GroupEntry group in PrimaryCollection.Items.ToList())
                if (group.GroupID == 0)
                    group.Update(true);
        }

        public bool containsGroupByName(string name) { return getGroupEntryFromCollection(name) != null; }

        public GroupEntry getGroupEntryFromCollection(string name) { return PrimaryCollection.GetEntryFromLocalCollectionByName(name); }
    }

    public class GroupPrimaryCollection : EntryList<GroupEntry>
    {
        public void Add(GroupEntry group) { Items.Add(group); }

        public GroupEntry GetEntryFromLocalCollectionByName(string name)
        {
            return Items.FirstOrDefault(g => String.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class GroupEntry
    {
        public int GroupID { get; set; }
        public string Name { get; set; } = String.Empty;
        public bool IsEveryoneGroup { get; set; }
        public int CallingTimeout { get; set; }
        public GroupCallingType CallingType { get; set; }
        public int LastCalledPosition { get; set; }
        public MembershipEntryCollection MembershipEntryCollection { get; private set; } = new MembershipEntryCollection();
        public InternalNumberEntryCollection InternalNumberEntryCollection { get; private set; } = new InternalNumberEntryCollection();

        /// <summary>Writes the group and its memberships to the store (adds the group when new).</summary>
        public void Update(bool refresh)
        {
            bool groupChanged, membersChanged;
            lock (Store.Sync)
            {
                List<GroupEntry> groups = Store.Data.Groups;
                GroupEntry stored = GroupID != 0 ? groups.FirstOrDefault(g => g.GroupID == GroupID) : null;
                if (stored == null && groups.Any(g => String.Equals(g.Name, Name, StringComparison.OrdinalIgnoreCase)))
                    throw new SBaseException("A group named " + Name + " already exists");
                if (stored == null && GroupID == 0)
                    GroupID = groups.Count == 0 ? 1 : groups.Max(g => g.GroupID) + 1;
                foreach (MembershipEntry member in MembershipEntryCollection)
                    member.GroupID = GroupID;
                GroupEntry copy = Clone();
                if (stored != null)
                {
                    groupChanged = stored.Signature() != Signature();
                    membersChanged = stored.MembersSignature() != MembersSignature();
                    copy.InternalNumberEntryCollection = stored.InternalNumberEntryCollection;
                    groups[groups.IndexOf(stored)] = copy;
                }
                else
                {
                    groupChanged = true;
                    membersChanged = MembershipEntryCollection.Count != 0;
                    copy.InternalNumberEntryCollection = new InternalNumberEntryCollection();
                    groups.Add(copy);
                }
            }
            if (groupChanged && membersChanged)
                Store.Changed("Groups", "Membership");
            else if (groupChanged)
                Store.Changed("Groups");
            else if (membersChanged)
                Store.Changed("Membership");
        }

        internal GroupEntry Clone()
        {
            GroupEntry copy = (GroupEntry)MemberwiseClone();
            copy.MembershipEntryCollection = new MembershipEntryCollection();
            copy.MembershipEntryCollection.CopyFrom(MembershipEntryCollection);
            copy.InternalNumberEntryCollection = new InternalNumberEntryCollection();
            copy.InternalNumberEntryCollection.Items.AddRange(InternalNumberEntryCollection.Select(n => new InternalNumberEntry { GroupID = n.GroupID, Number = n.Number }));
            return copy;
        }

        private string Signature()
        {
            return String.Join("\u0001", new object[] { Name, IsEveryoneGroup, CallingTimeout, CallingType, LastCalledPosition });
        }

        private string MembersSignature()
        {
            return String.Join(";", MembershipEntryCollection.Select(m => m.UserID + ":" + m.Position).OrderBy(s => s, StringComparer.Ordinal));
        }

        public override string ToString() { return String.Format("{0} ({1})", Name, GroupID); }
    }

    public class MembershipEntry
    {
        public int UserID { get; set; }
        public int GroupID { get; set; }
        public int Position { get; set; }

        public override string ToString() { return String.Format("User {0} in group {1} at {2}", UserID, GroupID, Position); }
    }

    public class MembershipEntryCollection : EntryList<MembershipEntry>
    {
        public void Add(MembershipEntry member) { Items.Add(member); }

        public void Remove(MembershipEntry member) { Items.Remove(member); }

        public bool ContainsObjectByPrimaryKey(int userID, int groupID) { return GetObjectByPrimaryKey(userID, groupID) != null; }

        public MembershipEntry GetObjectByPrimaryKey(int userID, int groupID)
        {
            return Items.FirstOrDefault(m => m.UserID == userID && m.GroupID == groupID);
        }

        /// <summary>Appends copies of the other collection's entries.</summary>
        public void CopyFrom(MembershipEntryCollection other)
        {
            Items.AddRange(other.Items.Select(m => new MembershipEntry { UserID = m.UserID, GroupID = m.GroupID, Position = m.Position }).ToList());
        }

        public MembershipEntrySortableCollection CreateSortableFilterCollection()
        {
            MembershipEntrySortableCollection result = new MembershipEntrySortableCollection();
            result.Items.AddRange(Items);
            return result;
        }
    }

    public class MembershipEntrySortableCollection : EntryList<MembershipEntry>
    {
        public enum SortableAttributes
        {
            Position
        }

        /// <summary>Stable sort by the attribute.</summary>
        public void Sort(SortableAttributes attribute)
        {
            Items = Items.OrderBy(m => m.Position).ToList();
        }
    }

    public class InternalNumberEntryCollection : EntryList<InternalNumberEntry>
    {
    }
}

namespace SWConfigDataClientLib.Proxies.PhoneClient
{
    public class PhoneClientFacade
    {
        /// <summary>The user's internal numbers (Name = user name) and those of the groups the user is in (Name = group name).</summary>
        public UserNumberMappingViewCollection GetUserAndGroupMappings(int userID)
        {
            UserNumberMappingViewCollection result = new UserNumberMappingViewCollection();
            lock (Store.Sync)
            {
                UserEntry user = Store.FindUser(userID);
                if (user == null)
                    return result;
                foreach (string number in user.Numbers)
                    result.Items.Add(new UserNumberMappingViewEntry { Name = user.Name, InternalNumber = number });
                foreach (GroupEntry group in Store.Data.Groups)
                    if (group.MembershipEntryCollection.Any(m => m.UserID == userID))
                        foreach (InternalNumberEntry number in group.InternalNumberEntryCollection)
                            result.Items.Add(new UserNumberMappingViewEntry { Name = group.Name, InternalNumber = number.Number });
            }
            return result;
        }
    }

    public class UserNumberMappingViewCollection : EntryList<UserNumberMappingViewEntry>
    {
    }

    public class UserNumberMappingViewEntry
    {
        public string Name { get; set; } = String.Empty;
        public string InternalNumber { get; set; } = String.Empty;

        public override string ToString() { return Name + ": " + InternalNumber; }
    }
}

namespace SWConfigDataClientLib.Proxies.Files
{
    [Flags]
    public enum FileScope
    {
        User = 1,
        Intern = 2,
        Extern = 4,
        All = User | Intern | Extern
    }

    public static class PreDefinedFileCategory
    {
        public const string MusicOnHold = "MusicOnHold";
    }

    public class FilesFacade
    {
        public void ClearLocalFileCache()
        {
        }

        /// <summary>
        /// Files whose name matches the LIKE pattern, whose scope shares a flag with the given one, in one of
        /// the categories, owned by the user (any owner when userID is 0).
        /// </summary>
        public FileListPrimaryCollection GetFileList(string name, FileScope scope, string[] categories, int userID, bool flag)
        {
            return Select(f => Store.Like(f.Name, name) && (f.Scope & scope) != 0 && categories.Contains(f.Category) && (userID == 0 || f.OwnerUserID == userID));
        }

        public FileListPrimaryCollection GetFileList(string name, FileScope scope, string category, int userID, bool flag)
        {
            return GetFileList(name, scope, new[] { category }, userID, flag);
        }

        public FileListPrimaryCollection GetFileList(string name, FileScope scope, int userID, bool flag)
        {
            return Select(f => Store.Like(f.Name, name) && (f.Scope & scope) != 0 && (userID == 0 || f.OwnerUserID == userID));
        }

        public FileListPrimaryCollection GetAllFiles()
        {
            return Select(f => true);
        }

        /// <summary>Stores the local file's bytes under the name (replacing a file of the same name, category and owner).</summary>
        public FileListEntry AddIpPbxFile(string name, FileScope scope, string category, int userID, bool flag1, bool flag2, string description, bool flag3, bool flag4, string text, string localFile, bool flag5, bool flag6)
        {
            return Add(name, scope, category, userID, description, File.ReadAllBytes(localFile));
        }

        /// <summary>Stores the bytes under the name (replacing a file of the same name, category and owner).</summary>
        public FileListEntry AddIpPbxFile(string name, FileScope scope, string category, int userID, bool flag1, bool flag2, string description, bool flag3, bool flag4, string text, byte[] data, bool flag5)
        {
            return Add(name, scope, category, userID, description, data);
        }

        public void DeleteIpPbxFile(Guid fileID)
        {
            lock (Store.Sync) { Store.Data.Files.RemoveAll(f => f.FileID == fileID); }
        }

        public byte[] GetIpPbxFileBuffer(FileListEntry file, bool flag)
        {
            lock (Store.Sync)
            {
                FileListEntry stored = Store.Data.Files.FirstOrDefault(f => f.FileID == file.FileID);
                if (stored == null)
                    throw new FileNotFoundException("No stored file with id " + file.FileID, file.Name);
                return (byte[])stored.Data.Clone();
            }
        }

        private static FileListPrimaryCollection Select(Func<FileListEntry, bool> match)
        {
            FileListPrimaryCollection result = new FileListPrimaryCollection();
            lock (Store.Sync) { result.Items.AddRange(Store.Data.Files.Where(match).Select(f => f.Clone())); }
            return result;
        }

        private static FileListEntry Add(string name, FileScope scope, string category, int userID, string description, byte[] data)
        {
            lock (Store.Sync)
            {
                List<FileListEntry> files = Store.Data.Files;
                FileListEntry file = files.FirstOrDefault(f => f.Name == name && f.Category == category && f.OwnerUserID == userID);
                if (file == null)
                {
                    file = new FileListEntry { FileID = Guid.NewGuid() };
                    files.Add(file);
                }
                file.Name = name;
                file.Scope = scope;
                file.Category = category;
                file.OwnerUserID = userID;
                file.Description = description;
                file.Data = (byte[])data.Clone();
                file.LastModificationUTC = DateTimeOffset.UtcNow;
                return file.Clone();
            }
        }
    }

    public class FileListPrimaryCollection : EntryList<FileListEntry>
    {
    }

    public class FileListEntry
    {
        public Guid FileID { get; set; }
        public string Name { get; set; } = String.Empty;
        public string Description { get; set; } = String.Empty;
        public string Category { get; set; } = String.Empty;
        public DateTimeOffset LastModificationUTC { get; set; }

        internal FileScope Scope = FileScope.All;
        internal int OwnerUserID;
        internal byte[] Data = new byte[0];

        internal FileListEntry Clone() { return (FileListEntry)MemberwiseClone(); }

        public override string ToString() { return String.Format("{0} ({1}, {2})", Name, Category, FileID); }
    }
}

namespace SWConfigDataClientLib.Proxies.GlobalConfig
{
    public class GlobalConfigEnum
    {
        public GlobalConfigEntry GetCurrentObject()
        {
            lock (Store.Sync) { return Store.Data.GlobalConfig.Clone(); }
        }
    }

    public class GlobalConfigEntry
    {
        public string HoldMusicFile { get; set; } = String.Empty;

        internal GlobalConfigEntry Clone() { return (GlobalConfigEntry)MemberwiseClone(); }

        public override string ToString() { return "HoldMusicFile=" + HoldMusicFile; }
    }

    public class GlobalConfigItems
    {
        public int DefautLocationID { get; set; }
        public int DefaultCallAccessProfileID { get; set; }
        public int DefaultAdminProfileID { get; set; }
        public int DefaultFeatureProfileID { get; set; }

        internal GlobalConfigItems Clone() { return (GlobalConfigItems)MemberwiseClone(); }
    }
}

namespace SWConfigDataClientLib.Proxies.IppbxServer
{
    public enum SPCState
    {
        StateDialingEstablished
    }

    public class IppbxServerFacade
    {
        /// <summary>Adds the named user to the collection and returns it.</summary>
        public UserEntry AddUserByUserName(UserPrimaryCollection collection, string userName, bool flag)
        {
            Users.UserEntry stored;
            lock (Store.Sync) { stored = Store.FindUser(userName); }
            if (stored == null || !String.Equals(stored.Name, userName, StringComparison.OrdinalIgnoreCase))
                throw new SBaseException("Unknown user: " + userName);
            UserEntry user = new UserEntry { UserID = stored.UserID, Name = stored.Name };
            collection.Items.Add(user);
            return user;
        }
    }

    public class UserPrimaryCollection : EntryList<UserEntry>
    {
        public UserPrimaryCollection(bool flag)
        {
        }
    }

    public class UserEntry
    {
        public int UserID { get; set; }
        public string Name { get; set; } = String.Empty;

        /// <summary>Writes a call list entry for the user, replacing one with the same id.</summary>
        public void AddPhoneCall(IppbxServerFacade facade, int phoneCallID, string callingNumber, string callingName, SPCState state, DateTime dateTimeUTC, string calledNumber, string connectedName)
        {
            Store.AddPhoneCall(UserID, new Users.UserPhoneCallListEntry { IpPbxPhoneCallID = phoneCallID, CallingNumber = callingNumber, CallingName = callingName, DateTimeUTC = dateTimeUTC, CalledNumber = calledNumber, ConnectedName = connectedName });
        }

        public override string ToString() { return String.Format("{0} ({1})", Name, UserID); }
    }
}

namespace SWConfigDataSharedLib.Exceptions
{
    public class SBaseException : Exception
    {
        public SBaseException(string message) : base(message) { }
    }

    public class SDBConcurrencyException : SBaseException
    {
        public SDBConcurrencyException(string message) : base(message) { }
    }
}

namespace IpPbxCDSClientLib
{
    // Imported by the program, nothing of it used.
    internal class Placeholder
    {
    }
}

namespace IpPbxCDSSharedLib.Client
{
    // Imported by the program, nothing of it used.
    internal class Placeholder
    {
    }
}
