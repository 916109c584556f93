/*
 * Expands a user or group reference into the user entries a caller should work with, using only
 * lookups in CDSCache. The alias EveryOne maps to the configured everyone group. The reference is
 * then tested as internal user number, user name, internal group number and group name, in that
 * order, and the first match decides. A user is appended as given, while a group contributes the
 * members of the plain group that also appear in its "(sorted)" counterpart, in the sorted group's
 * order.
 */
using System;
using System.Collections.Generic;
using SWConfigDataClientLib.Proxies.Admin;

using Gurock.SmartInspect;

namespace PriviTro {

	public static class CachedUsers {

		/// <summary>
		/// Appends to the caller's list without clearing it. Returns 1 only when the input was an
		/// internal group number, which yields member numbers; a group name returns 0 while
		/// appending member names. An unknown reference appends nothing, and a null reference
		/// throws inside the try, is logged, and returns 0.
		/// </summary>
		public static int UpdateUsers(string GroupNameNumber, ref List<string> UserNamesNumbers) {
			
			Tracing.Controller.EnterThread(Level.Message, "QueueController::CachedUsers:UpdateUsers");

			int IsGroupNumber = 0;
			try {				
				string ResolvedGroupNameNumber = GroupNameNumber;
				if (ResolvedGroupNameNumber.Equals("EveryOne", StringComparison.OrdinalIgnoreCase)) {
					ResolvedGroupNameNumber = CDSCache.EveryOneGroup;
				}
				if (CDSCache.ContainsInternalUserNumber(ResolvedGroupNameNumber)) {
					IsGroupNumber = 0;
					Tracing.Controller.LogString(Level.Message, "QueueController::CachedUsers:UpdateUsers:User number", ResolvedGroupNameNumber);
					UserNamesNumbers.Add(ResolvedGroupNameNumber);
				}
				else
				if (CDSCache.ContainsUserName(ResolvedGroupNameNumber)) {
					IsGroupNumber = 0;
					Tracing.Controller.LogString(Level.Message, "QueueController::CachedUsers:UpdateUsers:User name", ResolvedGroupNameNumber);
					UserNamesNumbers.Add(ResolvedGroupNameNumber);
				}
				else
				if (CDSCache.ContainsInternalGroupNumber(ResolvedGroupNameNumber)) {
					IsGroupNumber = 1;
					Tracing.Controller.LogString(Level.Message, "QueueController::CachedUsers:UpdateUsers:Group number", ResolvedGroupNameNumber);
					List<int> GroupMembersPlain = new List<int>();
					List<int> GroupMembersSorted = new List<int>();
					int GroupID;
					// The group number is mapped to its ID and then to its name, because members
					// are found by name through the plain and (sorted) groups.
					CDSCache.TryGetGroupIDFromInternalNumber(ResolvedGroupNameNumber, out GroupID);
					string GroupName;
					CDSCache.TryGetGroupNameFromGroupID(GroupID, out GroupName);
					Tracing.Controller.LogString(Level.Message, "QueueController::CachedUsers:UpdateUsers:Group name", GroupName);
					CDSCache.TryCheckGroups(GroupName);
					int GroupIDPlain;
					if (CDSCache.TryGetGroupIDFromGroupName(GroupName, out GroupIDPlain)) {
						CDSCache.TryGetGroupMembersFromGroupID(GroupIDPlain, out GroupMembersPlain);
					}
					int GroupIDSorted;
					if (CDSCache.TryGetGroupIDFromGroupName(GroupName + " (sorted)", out GroupIDSorted)) {
						CDSCache.TryGetGroupMembersFromGroupID(GroupIDSorted, out GroupMembersSorted);
					}
					// Order comes from the sorted group and membership from the plain one: plain
					// {3,5,7} and sorted [7,4,3] add 7 then 3. With no (sorted) group the list
					// stays empty and nothing is added.
					foreach (int GroupMember in GroupMembersSorted) {
						string UserNumber;
						// Members without a user number are skipped silently.
						if (GroupMembersPlain.Contains(GroupMember) && CDSCache.TryGetUserNumberFromUserID(GroupMember, out UserNumber)) {
							UserNamesNumbers.Add(UserNumber);
						}
					}
					Tracing.Controller.LogCollection(Level.Message, "QueueController::CachedUsers:UpdateUsers:Group member numbers", UserNamesNumbers);
				}
				else
				if (CDSCache.ContainsGroupName(ResolvedGroupNameNumber)) {
					IsGroupNumber = 0;
					Tracing.Controller.LogString(Level.Message, "QueueController::CachedUsers:UpdateUsers:Group name", ResolvedGroupNameNumber);
					List<int> GroupMembersPlain = new List<int>();
					List<int> GroupMembersSorted = new List<int>();
					string GroupName = ResolvedGroupNameNumber;
					CDSCache.TryCheckGroups(GroupName);
					int GroupIDPlain;
					if (CDSCache.TryGetGroupIDFromGroupName(GroupName, out GroupIDPlain)) {
						CDSCache.TryGetGroupMembersFromGroupID(GroupIDPlain, out GroupMembersPlain);
					}
					int GroupIDSorted;
					if (CDSCache.TryGetGroupIDFromGroupName(GroupName + " (sorted)", out GroupIDSorted)) {
						CDSCache.TryGetGroupMembersFromGroupID(GroupIDSorted, out GroupMembersSorted);
					}
					// Same intersection as for group numbers, but yielding user names.
					foreach (int GroupMember in GroupMembersSorted) {
						string UserName;
						if (GroupMembersPlain.Contains(GroupMember) && CDSCache.TryGetUserNameFromUserID(GroupMember, out UserName)) {
							UserNamesNumbers.Add(UserName);
						}
					}
					Tracing.Controller.LogCollection(Level.Message, "QueueController::CachedUsers:UpdateUsers:Group member names", UserNamesNumbers);
				}
				else {
					Tracing.Controller.LogString(Level.Message, "QueueController::CachedUsers:UpdateUsers:Name or number not found", GroupNameNumber);
				}
			}
			catch (Exception e) {
				Tracing.Controller.LogException("QueueController::CachedUsers:UpdateUsers", e);
			}
			finally {
				Tracing.Controller.LeaveThread(Level.Message, "QueueController::CachedUsers:UpdateUsers");
			}
			return IsGroupNumber;
		}

		/// <summary>
		/// Nothing to release.
		/// </summary>
		public static void Dispose() {
		}
	}
}
