using System;
using System.Collections.Generic;
using System.Threading;
using Gurock.SmartInspect;

namespace PriviTro
{
    /// <summary>
    /// Static cache of group member states and per-user info, shared by all threads. Each of the
    /// three maps has its own lock, and each cache key also gets its own processing lock, so a
    /// refresh of one group does not block reads or refreshes of another.
    /// </summary>
    public static class CachedUserStates
    {           
        #region Member variables
        /// <summary>
        /// When set, the next UpdateUserStates call bypasses the group cache, and the per-user
        /// cache where this flag is checked. An UpdateUserStates call that found it set clears it
        /// on return, including a failed one.
        /// </summary>
        public static bool ForceUpdate;
        /// <summary>
        /// Keyed by cache key, which is the group name plus an optional filter suffix. Each value
        /// is a snapshot copy of a member dictionary, not the caller's instance.
        /// </summary>
        private static readonly Dictionary<string, SortedDictionary<string, UserInfo>> CachedGroups = new Dictionary<string, SortedDictionary<string, UserInfo>>(); 
        /// <summary>
        /// Same keys as CachedGroups. The timestamp is written only after its group entry, so a key
        /// found here also exists there.
        /// </summary>
        private static readonly Dictionary<string, DateTime> CachedGroupsUpdateTimeStamps = new Dictionary<string, DateTime>();
        private static readonly SortedDictionary<string, UserInfo> CachedUserInfo = new SortedDictionary<string, UserInfo>();   
        private static readonly ReaderWriterLockSlim LockCachedGroupsUpdateTimeStamps = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private static readonly ReaderWriterLockSlim LockCachedGroups = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        private static readonly ReaderWriterLockSlim LockCachedUserInfo = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);       
        /// <summary>
        /// One lock per cache key. It is created on first use under a lock on this dictionary and
        /// is never removed.
        /// </summary>
        private static readonly Dictionary<string, ReaderWriterLockSlim> LockProcessing = new Dictionary<string, ReaderWriterLockSlim>();
        #endregion

        #region Methods     

        /// <summary>
        /// Fills UserStates for a group and filter, from the cache when fresh and from VelvodexWare
        /// otherwise. Returns false only when an exception was caught, in which case UserStates may
        /// be partly filled.
        /// </summary>
        public static bool UpdateUserStates(string GroupName, Globals.FilterType FilterType, ref SortedDictionary<string, UserInfo> UserStates)
        {
            Tracing.Controller.EnterThread(Level.Message, "QueueController::CachedUserStates:UpdateUserStates");

            bool Result = true;
            bool Forced = ForceUpdate;
            // For a filter type not handled below, the key stays the name exactly as passed in,
            // before the 'EveryOne' mapping.
            string GroupNameLock = GroupName;
            try
            {
                // change groupname 'EveryOne' to VelvodexWare/NetPhone group name str_AllUsers
                if (GroupName.Equals("EveryOne", StringComparison.OrdinalIgnoreCase))
                {
                    GroupName = CDSCache.EveryOneGroup;
                }

                // LoggedOn and All share one cache key and so one cache entry. LoggedOff and
                // Sorted get suffixed keys, so each caches separately.
                if (FilterType == Globals.FilterType.LoggedOn || FilterType == Globals.FilterType.All)
                {
                    GroupNameLock = GroupName;                    
                }
                else if (FilterType == Globals.FilterType.LoggedOff)
                {
                    GroupNameLock = GroupName + " (logged off)";                  
                }
                else if (FilterType == Globals.FilterType.Sorted)
                {
                    GroupNameLock = GroupName + " (sorted)";
                }

                #region check if group is cached and update is needed
                // With RefreshPageTimeout 5, an entry updated 4 s ago is served from cache and one
                // updated 6 s ago is refreshed. Exactly 5 s still counts as fresh. A missing
                // timestamp means no cache use.
                DateTime UpdateTimeStamp = new DateTime();
                bool UseCache = !ForceUpdate && TryGetCachedGroupsUpdateTimeStamp(GroupNameLock, out UpdateTimeStamp) && DateTime.Now.Subtract(UpdateTimeStamp).Ticks <= new TimeSpan(0, 0, Globals.RefreshPageTimeout).Ticks;
                #endregion                

                if (UseCache)
                {
                    // if group is cached and no update is needed get values from cache
                    UpdateUserStatesFromCache(GroupNameLock, ref UserStates);
                }
                else
                {
                    #region if group was not cached or update is needed or forced refresh is requested check member list of group

                    // get groups and members (in every case not only logged on users)                               
                    if (FilterType != Globals.FilterType.All)
                    {
                        // All skips the group and member check. The other filters check groups
                        // before refreshing.
                        CDSCache.TryCheckGroups(GroupName);
                    }                

                    #endregion

                    #region create lock for events thread synchronization

                    // The lock makes the check-and-create atomic, so two threads cannot install
                    // different locks for the same key.
                    ReaderWriterLockSlim LockGroup;
                    lock (LockProcessing)
                    {
                        if (!LockProcessing.ContainsKey(GroupNameLock))
                        {
                            LockProcessing[GroupNameLock] = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
                        }
                        LockGroup = LockProcessing[GroupNameLock];
                    }

                    #endregion

                    // lock whole method if more than one thread tries to get state for same group at the same time
                    // increases performance if more than one VelvodexWare/NetPhone event is fired
                    LockGroup.EnterWriteLock();
                    try
                    {
                        // Re-read after getting the write lock, because another thread may have
                        // refreshed this key while this one waited. If no timestamp exists, the
                        // out value is DateTime.MinValue, so the age far exceeds the timeout and a
                        // refresh follows. This recheck ignores ForceUpdate, so a forced caller
                        // that waited here gets the other thread's fresh result.
                        TryGetCachedGroupsUpdateTimeStamp(GroupNameLock, out UpdateTimeStamp);

                        // nothing changed. because another thread was faster updating the group
                        // now this thread can read from cache                    
                        if (DateTime.Now.Subtract(UpdateTimeStamp).Ticks > new TimeSpan(0, 0, Globals.RefreshPageTimeout).Ticks)
                        {
                            // update from VelvodexWare/NetPhone
                            UpdateUserStatesFromVelvodexWare(GroupNameLock, ref UserStates);                    
                        }
                        else
                        {
                            // update user info from cache foreach group member
                            UpdateUserStatesFromCache(GroupNameLock, ref UserStates);                                            
                        }
                    }
                    finally
                    {
                        LockGroup.ExitWriteLock();
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions do not reach the caller; they become a false result.
                Tracing.Controller.LogException("QueueController::CachedUserStates:UpdateUserStates", e);
                Result = false;
            }
            finally
            {
                Tracing.Controller.LeaveThread(Level.Message, "QueueController::CachedUserStates:UpdateUserStates");
            }

            // Runs after the try block, so a failed call also clears the flag it found set.
            if (Forced)
            {
                ForceUpdate = false;
            }
            return Result;
        }

        /// <summary>
        /// Members come from CDSCache, and states come from one address lookup on the group name.
        /// Users returned by that lookup but absent from the member list are ignored. Each matched
        /// member is removed from the list, so the second pass handles only members the lookup did
        /// not return.
        /// </summary>
        private static void UpdateUserStatesFromVelvodexWare(string GroupName, ref SortedDictionary<string, UserInfo> UserStates)
        {
            Tracing.Controller.LogString(Level.Message, "QueueController::CachedUserStates:UpdateUserStates:Update group members from VelvodexWare", GroupName);

            #region Get members for group from CDSCache

            int GroupID;
            List<int> MembersFromCache = new List<int>();
            if (CDSCache.TryGetGroupIDFromGroupName(GroupName, out GroupID))
            {
                CDSCache.TryGetGroupMembersFromGroupID(GroupID, out MembersFromCache);
            }
            
            #endregion

            // retrieve states of users wich are member of group and refresh cache
            IpPbxSrv.PBXDispatchCollection Collection = (IpPbxSrv.PBXDispatchCollection)CDSCache.PBXConfigCDS.GetUserByAddress(GroupName);
            foreach (IpPbxSrv.PBXConfigUser User in Collection)
            {
                if (MembersFromCache.Contains(User.UserId))
                {
                    #region if possible get user state from PBXConfigUser

                    UserInfo UserInfo = null;
                    // The per-user cache uses a strict "<" on seconds, unlike the group check. An
                    // entry exactly RefreshPageTimeout seconds old is refetched.
                    if (!ForceUpdate && TryGetCachedUserInfo(User.Name, out UserInfo) && DateTime.Now.Subtract(UserInfo.Updated).TotalSeconds < Globals.RefreshPageTimeout)
                    {
                        // retrieve user state from cache
                        TryGetCachedUserInfo(User.Name, out UserInfo);
                        Tracing.Controller.LogString(Level.Message, "QueueController::CachedUserStates:UpdateUserStates:Update user state from cache (PBXConfig)", User.Name);
                    }
                    else
                    {
                        UserInfo = new UserInfo
                        {
                            State = User.State,
                            Updated = DateTime.Now
                        };
                        // The number comes from CDSCache here. The second pass reads it from the
                        // user object instead.
                        CDSCache.TryGetUserNumberFromUserID(User.UserId, out UserInfo.Number);

                        // enter writelock but do not break leaving method scope
                        LockCachedUserInfo.EnterWriteLock();
                        try
                        {
                            CachedUserInfo[User.Name] = UserInfo;
                        }
                        finally
                        {
                            LockCachedUserInfo.ExitWriteLock();
                        }

                        Tracing.Controller.LogString(Level.Message, "QueueController::CachedUserStates:UpdateUserStates:Update user state from VelvodexWare (PBXConfig)", User.Name);
                    }

                    if (UserInfo != null)
                    {
                        // Writes into the caller's dictionary in place, so entries already present
                        // are kept unless overwritten.
                        UserStates[User.Name] = UserInfo;
                    }

                    #endregion

                    // remove obtained user from MembersFromCache list to track which users have to be
                    // checked for logon state
                    MembersFromCache.Remove(User.UserId);
                }
            }

            Collection = null;


            #region check remaining members of MembersFromCache list

            // Members not returned by the group lookup are looked up one by one by user name.
            foreach (int ID in MembersFromCache)
            {                
                #region if possible get user state from cache

                string UserName;
                UserInfo UserInfo = null;
                if (CDSCache.TryGetUserNameFromUserID(ID, out UserName))
                {
                    // When ForceUpdate is set, the short-circuit skips the cache read and UserInfo
                    // stays null. When a stale entry exists, UserInfo holds it until replaced
                    // below.
                    if (ForceUpdate || !TryGetCachedUserInfo(UserName, out UserInfo) || DateTime.Now.Subtract(UserInfo.Updated).TotalSeconds >= Globals.RefreshPageTimeout)
                    {
                        // get from PBXConfig only group members, not other cds members like attendants                        
                        Collection = (IpPbxSrv.PBXDispatchCollection)CDSCache.PBXConfigCDS.GetUserByAddress(UserName);

                        // Only the first returned user is used; the break below ends the loop.
                        foreach (IpPbxSrv.PBXConfigUser User in Collection)
                        {
                            // only one should exist and every PBXConfigObject has calvet like states (NotPresent, etc.)
                            // so no check for PBXConfigUser needed

                            UserInfo = new UserInfo
                            {
                                State = User.State,
                                Updated = DateTime.Now
                            };
                            try
                            {
                                // Takes only the first number. Any exception while reading numbers
                                // is swallowed and leaves Number unset.
                                foreach (object Number in (IpPbxSrv.PBXVarCollection)User.Numbers)
                                {
                                    UserInfo.Number = Number.ToString();
                                    break;
                                }
                            }
                            catch { }

                            // enter writelock but do not break leaving method scope
                            LockCachedUserInfo.EnterWriteLock();
                            try
                            {
                                CachedUserInfo[User.Name] = UserInfo;
                            }
                            finally
                            {
                                LockCachedUserInfo.ExitWriteLock();
                            }
                            break;
                        }

                        Collection = null;
                        Tracing.Controller.LogString(Level.Message, "QueueController::CachedUserStates:UpdateUserStates:Update user state from VelvodexWare (CDS)", UserName);
                    }
                    else
                    {
                        // retrieve user state from cache
                        TryGetCachedUserInfo(UserName, out UserInfo);
                        Tracing.Controller.LogString(Level.Message, "QueueController::CachedUserStates:UpdateUserStates:Update user state from cache (CDS)", UserName);
                    }
                    // If the lookup returned no user, this adds the stale cached entry when one
                    // existed. With no entry, UserInfo is null and the member is left out.
                    if (UserInfo != null)
                    {
                        UserStates[UserName] = UserInfo;
                    }
                }

                #endregion
            }

            #endregion

            // enter writelock but do not break leaving method scope
            LockCachedGroups.EnterWriteLock();
            // The group entry is stored before its timestamp. A reader that finds the timestamp
            // therefore always finds the group.
            try
            {
                // Stores a copy, so later writes into the caller's dictionary do not alter the
                // cache. The cache read path hands out this stored instance itself.
                CachedGroups[GroupName] = new SortedDictionary<string, UserInfo>(UserStates);
            }
            finally
            {
                LockCachedGroups.ExitWriteLock();
            }

            // enter writelock but do not break leaving method scope
            LockCachedGroupsUpdateTimeStamps.EnterWriteLock();
            try
            {
                CachedGroupsUpdateTimeStamps[GroupName] = DateTime.Now;
            }
            finally
            {
                LockCachedGroupsUpdateTimeStamps.ExitWriteLock();
            }            
        }

        /// <summary>
        /// Replaces the caller's reference with the cached instance. If the key is absent,
        /// TryGetValue sets it to null.
        /// </summary>
        private static void UpdateUserStatesFromCache(string GroupName, ref SortedDictionary<string, UserInfo> UserStates)
        {
            Tracing.Controller.LogString(Level.Message, "QueueController::CachedUserStates:UpdateUserStates:Update group members from cache", GroupName);
            TryGetCachedGroup(GroupName, out UserStates);
        }

        /// <summary>
        /// Holds the read lock only for the lookup. The returned object is used afterwards without
        /// any lock.
        /// </summary>
        public static bool TryGetCachedUserInfo(string UserName, out UserInfo UserInfo)
        {
            LockCachedUserInfo.EnterReadLock();
            try
            {
                return CachedUserInfo.TryGetValue(UserName, out UserInfo);
            }
            finally
            {
                LockCachedUserInfo.ExitReadLock();
            }
        }

        public static bool TryGetCachedGroup(string GroupName, out SortedDictionary<string, UserInfo> CachedGroup)
        {
            LockCachedGroups.EnterReadLock();
            try
            {
                return CachedGroups.TryGetValue(GroupName, out CachedGroup);
            }
            finally
            {
                LockCachedGroups.ExitReadLock();
            }
        }

        public static bool TryGetCachedGroupsUpdateTimeStamp(string GroupName, out DateTime UpdateTimeStamp)
        {
            LockCachedGroupsUpdateTimeStamps.EnterReadLock();
            try
            {
                return CachedGroupsUpdateTimeStamps.TryGetValue(GroupName, out UpdateTimeStamp);
            }
            finally
            {
                LockCachedGroupsUpdateTimeStamps.ExitReadLock();
            }
        }

        public static void Dispose()
        {            
        }
        #endregion
    }
}
