/*
 * Caches, per group name, a sorted dictionary of PBXConfigUser entries along with the time it was
 * stored, so callers can reuse a recent result. SetUserState stores the dictionary and stamps it
 * with DateTime.Now. GetUserState returns it only while it is younger than the caller's
 * RefreshInterval. Both hold one shared Mutex around the two dictionaries, which SetUserState
 * always writes together.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using IpPbxSrv;

namespace PriviTro
{
    public static class CachedLogonStates
    {
        public static bool GetUserState(string GroupName, int RefreshInterval, ref SortedDictionary<string, PBXConfigUser> LogonStates, ref int RealTimeUserCount)
        {
            mutex.WaitOne();

            bool bResult = false;
            object TimeStamp;
            if (CachedLogonStatesTimeStamps.TryGetValue(GroupName, out TimeStamp))
            {
                // Example: with RefreshInterval 30, an entry stored 10 s ago returns true, the
                // stored dictionary itself (not a copy) and its count. At 30 s or later, or with
                // RefreshInterval 0, it returns false and leaves both ref arguments unchanged.
                if ((DateTime.Now.Subtract((DateTime) TimeStamp).TotalSeconds < RefreshInterval) &&
                    CachedLogonStatesCollection.TryGetValue(GroupName, out LogonStates))
                {
                    //Anzahl der Benutzer hochsetzen und Liste holen
                    RealTimeUserCount = CachedLogonStatesCollection[GroupName].Count;
                    bResult = true;
                }
            }

            mutex.ReleaseMutex();
            return bResult;
        }

        public static void SetUserState(string GroupName,
                      SortedDictionary<string, PBXConfigUser> RealTimeLogonStates)
        {
            mutex.WaitOne();
            CachedLogonStatesCollection[GroupName] = RealTimeLogonStates;
            CachedLogonStatesTimeStamps[GroupName] = DateTime.Now;
            mutex.ReleaseMutex();
        }

        private static readonly
            Dictionary<string, SortedDictionary<string, PBXConfigUser>> CachedLogonStatesCollection =
            new Dictionary<string, SortedDictionary<string, PBXConfigUser>>();
        private static readonly
            Dictionary<string, object> CachedLogonStatesTimeStamps =
            new Dictionary<string, object>();

        private static readonly Mutex mutex = new Mutex();
    }
}
