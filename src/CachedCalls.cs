/*
 * Keeps a process-wide snapshot of active calls that UpdateActiveCalls rebuilds on each pass from
 * the admin facade's active-calls view, and that the TryGet and Contains methods read under a
 * shared reader-writer lock. When the directory registry key exists, numbers unknown to CDSCache
 * are looked up by ResolveNumbers over anonymous LDAP. ResolveNumbers formats the best matching
 * entry through BuildName. The result is cached in ResolvedNumbers until the number no longer
 * appears on any call. Each call is sorted into the outgoing, incoming or internal list and
 * reported to CDR as active, and calls that disappeared since the previous pass are reported ended
 * and dropped in a second write-locked phase.
 */
using System; 
using System.Collections.Generic; 
using System.Text;
using System.Threading;

using SWConfigDataClientLib.Proxies.Admin; 

using System.DirectoryServices.Protocols; 

using Gurock.SmartInspect;

using Microsoft.Win32;

namespace PriviTro {
	///<summary>
	/// Cached active calls data structure
	///</summary>
	public static class CachedCalls {
		/// <summary>
		/// Last view returned by the admin facade; replaced wholesale on every pass and enumerated
		/// only while the write lock is held.
		/// </summary>
		private static ActiveCallPrimaryCollection ActiveCallPrimaryCollection;
		/// <summary>
		/// Per-direction views rebuilt each pass. A call lands in at most one of them, and a call
		/// with both device names set and a non-routing destination lands in none.
		/// </summary>
		private static readonly List<ActiveCallEntry> ActiveOutgoingCalls = new List<ActiveCallEntry>();
		private static readonly List<ActiveCallEntry> ActiveIncomingCalls = new List<ActiveCallEntry>();
		private static readonly List<ActiveCallEntry> ActiveInternalCalls = new List<ActiveCallEntry>();
		/// <summary>
		/// Calls seen in the current pass, keyed by CallID; a repeated CallID keeps the last entry.
		/// </summary>
		private static readonly Dictionary<uint, ActiveCallEntry> ActiveCalls = new Dictionary<uint, ActiveCallEntry>();
		/// <summary>
		/// Calls present in AllCalls but absent from the current pass. It is filled in the first
		/// locked phase and emptied in the second, so it holds entries only between them or when
		/// the second phase throws before clearing.
		/// </summary>
		private static readonly Dictionary<uint, ActiveCallEntry> EndedCalls = new Dictionary<uint, ActiveCallEntry>();
		/// <summary>
		/// Every call seen and not yet reported ended; it survives across passes and is the
		/// baseline for detecting ended calls.
		/// </summary>
		private static readonly Dictionary<uint, ActiveCallEntry> AllCalls = new Dictionary<uint, ActiveCallEntry>();
		/// <summary>
		/// Cache from number to display name. An empty value means a lookup ran and found no entry,
		/// which still keeps that number from being looked up again while it stays on a call.
		/// </summary>
		private static readonly Dictionary<string, string> ResolvedNumbers = new Dictionary<string, string>();
		/// <summary>
		/// Every number on a call in the current pass, used only to prune ResolvedNumbers; filled
		/// only when the directory key exists.
		/// </summary>
		private static readonly List<string> DisplayedNumbers = new List<string>();
		/// <summary>
		/// Guards every collection above. NoRecursion means no method here may take the lock while
		/// already holding it, and UpdateActiveCalls holds the write lock across LDAP lookups, so
		/// readers wait for them.
		/// </summary>
		private static readonly ReaderWriterLockSlim LockCalls = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

		/// <summary>
		/// Only emits trace enter and leave; the collections are ready from their static
		/// initialisers.
		/// </summary>
		public static void Init() {
			Tracing.Controller.EnterThread(Level.Message, "QueueController::CachedCalls:Init");
            Tracing.Controller.LeaveThread(Level.Message, "QueueController::CachedCalls:Init");
		}

		/// <summary>
		/// Runs in two write-locked phases: the first rebuilds every view and collects ended calls,
		/// the second reports those ended calls to CDR as finished and forgets them. Exceptions are
		/// logged instead of propagated, and only the second phase rethrows a thread abort
		/// explicitly.
		/// </summary>
		public static void UpdateActiveCalls() {
			Tracing.Controller.EnterThread(Level.Message, "QueueController::CachedCalls:UpdateActiveCalls");

			bool ADDomainConfigured = false;
			bool DirectoryUnavailable = false;

			try {
				LockCalls.EnterWriteLock();

				// Without the facade the previous snapshot stays untouched; the finally block
				// still releases the lock on this early return.
				if (CDSCache.AdminFacade == null) {
					Tracing.Controller.LogMessage("QueueController::CachedCalls:UpdateActiveCalls:Velvodex lib manager not initialized, exit function");
					Tracing.Controller.LeaveThread(Level.Message, "QueueController::CachedCalls:UpdateActiveCalls");
					return;
				}

				// Only the key's existence matters here; it switches on directory lookups,
				// DisplayedNumbers tracking and cache pruning for this pass.
				using (RegistryKey DirectoryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Metaservices for VelvodexWare")) {
					if (DirectoryKey != null) {
						ADDomainConfigured = true;
					}
				}

				Tracing.Controller.LogMessage("QueueController::CachedCalls:UpdateActiveCalls:Get active calls from VelvodexWare");
				ActiveCallPrimaryCollection = CDSCache.AdminFacade.GetActiveCallsView();
				Tracing.Controller.LogCollection(Level.Message, "QueueController::CachedCalls:UpdateActiveCalls:Calls", ActiveCallPrimaryCollection);

				// Per-pass views are rebuilt from scratch, while AllCalls and ResolvedNumbers
				// carry over so ended calls and known names are recognised across passes.
				ActiveOutgoingCalls.Clear();
				ActiveIncomingCalls.Clear();
				ActiveInternalCalls.Clear();
				ActiveCalls.Clear();
				DisplayedNumbers.Clear();

				// DirectoryUnavailable starts false and turns true after the first lookup that
				// returns null. ResolveNumbers returns null only on an LDAP error, so one
				// unreachable server stops further lookups for the rest of this pass instead of
				// waiting out the timeout once per number.
				foreach (ActiveCallEntry Call in ActiveCallPrimaryCollection) {
					if (ADDomainConfigured) {
						// A number is looked up only if it is non-empty, not already cached, and
						// not a user name, group name or internal number known to CDSCache; the
						// same test is repeated for the called and destination numbers.
						if (!DirectoryUnavailable && !String.IsNullOrEmpty(Call.OriginationNumber) && !ResolvedNumbers.ContainsKey(Call.OriginationNumber) && !CDSCache.ContainsUserName(Call.OriginationNumber) && !CDSCache.ContainsGroupName(Call.OriginationNumber) && !CDSCache.ContainsInternalUserNumber(Call.OriginationNumber) && !CDSCache.ContainsInternalGroupNumber(Call.OriginationNumber)) {
							string ResolvedNumber = ResolveNumbers(Call.OriginationNumber);
							if (ResolvedNumber != null) {
								ResolvedNumbers[Call.OriginationNumber] = ResolvedNumber;
							}
							else {
								DirectoryUnavailable = true;
							}
						}
						if (!DirectoryUnavailable && !String.IsNullOrEmpty(Call.CalledNumber) && !ResolvedNumbers.ContainsKey(Call.CalledNumber) && !CDSCache.ContainsUserName(Call.CalledNumber) && !CDSCache.ContainsGroupName(Call.CalledNumber) && !CDSCache.ContainsInternalUserNumber(Call.CalledNumber) && !CDSCache.ContainsInternalGroupNumber(Call.CalledNumber)) {
							string ResolvedNumber = ResolveNumbers(Call.CalledNumber);
							if (ResolvedNumber != null) {
								ResolvedNumbers[Call.CalledNumber] = ResolvedNumber;
							}
							else {
								DirectoryUnavailable = true;
							}
						}
						if (!DirectoryUnavailable && !String.IsNullOrEmpty(Call.DestinationNumber) && !ResolvedNumbers.ContainsKey(Call.DestinationNumber) && !CDSCache.ContainsUserName(Call.DestinationNumber) && !CDSCache.ContainsGroupName(Call.DestinationNumber) && !CDSCache.ContainsInternalUserNumber(Call.DestinationNumber) && !CDSCache.ContainsInternalGroupNumber(Call.DestinationNumber)) {
							string ResolvedNumber = ResolveNumbers(Call.DestinationNumber);
							if (ResolvedNumber != null) {
								ResolvedNumbers[Call.DestinationNumber] = ResolvedNumber;
							}
							else {
								DirectoryUnavailable = true;
							}
						}
						// Only a cached non-empty name replaces the display name. A name
						// containing (call routing) in any letter case keeps that marker as a
						// lower-case prefix: a routed origin resolving to R becomes "(call
						// routing) R".
						if (!String.IsNullOrEmpty(Call.OriginationNumber) && ResolvedNumbers.ContainsKey(Call.OriginationNumber) && !String.IsNullOrEmpty(ResolvedNumbers[Call.OriginationNumber])) {
							Call.OriginationName = (Call.OriginationName.IndexOf("(call routing)", StringComparison.OrdinalIgnoreCase) != -1 ? "(call routing) " + ResolvedNumbers[Call.OriginationNumber] : ResolvedNumbers[Call.OriginationNumber]);
						}
						if (!String.IsNullOrEmpty(Call.CalledNumber) && ResolvedNumbers.ContainsKey(Call.CalledNumber) && !String.IsNullOrEmpty(ResolvedNumbers[Call.CalledNumber])) {
							Call.CalledName = (Call.CalledName.IndexOf("(call routing)", StringComparison.OrdinalIgnoreCase) != -1 ? "(call routing) " + ResolvedNumbers[Call.CalledNumber] : ResolvedNumbers[Call.CalledNumber]);
						}
						if (!String.IsNullOrEmpty(Call.DestinationNumber) && ResolvedNumbers.ContainsKey(Call.DestinationNumber) && !String.IsNullOrEmpty(ResolvedNumbers[Call.DestinationNumber])) {
							Call.DestinationName = (Call.DestinationName.IndexOf("(call routing)", StringComparison.OrdinalIgnoreCase) != -1 ? "(call routing) " + ResolvedNumbers[Call.DestinationNumber] : ResolvedNumbers[Call.DestinationNumber]);
						}
						// Empty numbers are recorded too, but they never get a cache entry, so
						// they do not affect pruning.
						if (!DisplayedNumbers.Contains(Call.OriginationNumber)) {
							DisplayedNumbers.Add(Call.OriginationNumber);
						}
						if (!DisplayedNumbers.Contains(Call.CalledNumber)) {
							DisplayedNumbers.Add(Call.CalledNumber);
						}
						if (!DisplayedNumbers.Contains(Call.DestinationNumber)) {
							DisplayedNumbers.Add(Call.DestinationNumber);
						}
					}
					// Conference legs, matched by the configured conference user or the literal
					// (Conference), lose their number and show the conference user as their name;
					// this runs after resolution, so it overrides any resolved name.
					if (Call.CalledNumber == CDSCache.ConferenceUser || Call.CalledNumber == "(Conference)") {
						Call.CalledNumber = String.Empty;
						Call.CalledName = CDSCache.ConferenceUser;
					}
					if (Call.DestinationNumber == CDSCache.ConferenceUser || Call.DestinationNumber == "(Conference)") {
						Call.DestinationNumber = String.Empty;
						Call.DestinationName = CDSCache.ConferenceUser;
					}
					// AllCalls accumulates across passes while ActiveCalls holds only this pass;
					// their difference below yields the ended calls.
					AllCalls[Call.CallID] = Call;
					ActiveCalls[Call.CallID] = Call;
					// Direction comes from device names: an empty origin device with a real
					// destination is outgoing, an origin device with no destination or a routing
					// destination is incoming, and no origin device with no destination or a
					// routing destination is internal.
					if (Call.OriginationDeviceName == String.Empty && Call.DestinationDeviceName != String.Empty && !Call.DestinationDeviceName.Contains("(call routing)")) {
						ActiveOutgoingCalls.Add(Call);
					}
					if (Call.OriginationDeviceName != String.Empty && (Call.DestinationDeviceName == String.Empty || Call.DestinationDeviceName.Contains("(call routing)"))) {
						ActiveIncomingCalls.Add(Call);
					}
					if (Call.OriginationDeviceName == String.Empty && (Call.DestinationDeviceName == String.Empty || Call.DestinationDeviceName.Contains("(call routing)"))) {
						ActiveInternalCalls.Add(Call);
					}
					// false marks the call as still active. Ended calls are finalised with true
					// further below.
					CDR.SetCDRProperty(Call, false);
				}
				// Example: AllCalls holds 1, 2 and 3 and this pass saw 1 and 3, so call 2 goes to
				// EndedCalls.
				foreach (KeyValuePair<uint, ActiveCallEntry> AllCall in AllCalls) {
					if (!ActiveCalls.ContainsKey(AllCall.Key)) {
						EndedCalls[AllCall.Key] = AllCall.Value;
					}
				}
				// Drops cached names for numbers no longer on any call, so a number that returns
				// later is looked up anew; empty results are dropped the same way, which allows a
				// retry.
				if (ADDomainConfigured) {
					List<string> ResolvedNumbersToRemove = new List<string>();
					foreach (KeyValuePair<string, string> ResolvedNumber in ResolvedNumbers) {
						if (!DisplayedNumbers.Contains(ResolvedNumber.Key)) {
							ResolvedNumbersToRemove.Add(ResolvedNumber.Key);
						}
					}
					foreach (string ResolvedNumberToRemove in ResolvedNumbersToRemove) {
						ResolvedNumbers.Remove(ResolvedNumberToRemove);
					}
				}
				Tracing.Controller.LogDictionary(Level.Message, "QueueController::CachedCalls:UpdateActiveCalls:Active calls", ActiveCalls);
				Tracing.Controller.LogDictionary(Level.Message, "QueueController::CachedCalls:UpdateActiveCalls:Ended calls", EndedCalls);
				Tracing.Controller.LogCollection(Level.Message, "QueueController::CachedCalls:UpdateActiveCalls:Outgoing calls", ActiveOutgoingCalls);
				Tracing.Controller.LogCollection(Level.Message, "QueueController::CachedCalls:UpdateActiveCalls:Incoming calls", ActiveIncomingCalls);
				Tracing.Controller.LogCollection(Level.Message, "QueueController::CachedCalls:UpdateActiveCalls:Internal calls", ActiveInternalCalls);
			}
			catch (Exception CatchedException) {
				Tracing.ScriptingEngine.LogException("QueueController::CachedCalls:UpdateActiveCalls", CatchedException);
			}
			finally {
				LockCalls.ExitWriteLock();
			}
			// The lock is taken anew for the second phase, so between the phases readers can see
			// ContainsEndedCall return true for calls about to be finalised.
			try {
				LockCalls.EnterWriteLock();
				// Each ended call is reported finished once and removed from AllCalls, so it is
				// not detected as ended again on the next pass.
				foreach (KeyValuePair<uint, ActiveCallEntry> EndedCall in EndedCalls) {
					CDR.SetCDRProperty(EndedCall.Value, true);
					AllCalls.Remove(EndedCall.Key);
				}
				EndedCalls.Clear();
			}
			catch (ThreadAbortException) {
				throw;
			}
			catch (Exception PropertyException) {
				Tracing.Controller.LogException("QueueController::CachedCalls:UpdateActiveCalls", PropertyException);
			}
			finally {
				LockCalls.ExitWriteLock();
			}
			Tracing.Controller.LeaveThread(Level.Message, "QueueController::CachedCalls:UpdateActiveCalls");
		}

		/// <summary>
		/// Returns a new list holding the same entry objects, so callers can enumerate it outside
		/// the lock. The result is false and the list empty when no such calls exist.
		/// </summary>
		public static bool TryGetOutgoingCalls(out List<ActiveCallEntry> OutgoingCalls) {
			try {
				LockCalls.EnterReadLock();
				OutgoingCalls = new List<ActiveCallEntry>(ActiveOutgoingCalls);
				return (ActiveOutgoingCalls.Count != 0);
			}
			finally {
				LockCalls.ExitReadLock();
			}
		}

		/// <summary>
		/// Same contract as TryGetOutgoingCalls, for incoming calls.
		/// </summary>
		public static bool TryGetIncomingCalls(out List<ActiveCallEntry> IncomingCalls) {
			try {
				LockCalls.EnterReadLock();
				IncomingCalls = new List<ActiveCallEntry>(ActiveIncomingCalls);
				return (ActiveIncomingCalls.Count != 0);
			}
			finally {
				LockCalls.ExitReadLock();
			}
		}

		/// <summary>
		/// Same contract as TryGetOutgoingCalls, for internal calls.
		/// </summary>
		public static bool TryGetInternalCalls(out List<ActiveCallEntry> InternalCalls) {
			try {
				LockCalls.EnterReadLock();
				InternalCalls = new List<ActiveCallEntry>(ActiveInternalCalls);
				return (ActiveInternalCalls.Count != 0);
			}
			finally {
				LockCalls.ExitReadLock();
			}
		}

		/// <summary>
		/// True only for calls in the latest completed pass; a call missing from the facade view
		/// answers false as soon as that pass finishes.
		/// </summary>
		public static bool ContainsActiveCall(uint CallID) {
			try {
				LockCalls.EnterReadLock();
				return ActiveCalls.ContainsKey(CallID);
			}
			finally {
				LockCalls.ExitReadLock();
			}
		}

		/// <summary>
		/// EndedCalls is cleared at the end of every update, so unless the second phase throws,
		/// this answers true only between the two locked phases of UpdateActiveCalls.
		/// </summary>
		public static bool ContainsEndedCall(uint CallID) {
			try {
				LockCalls.EnterReadLock();
				return EndedCalls.ContainsKey(CallID);
			}
			finally {
				LockCalls.ExitReadLock();
			}
		}

		/// <summary>
		/// Escapes characters that carry meaning in an LDAP filter value as a backslash and two hex
		/// digits. It works one character at a time, so an inserted backslash is never escaped
		/// twice: 12*3 becomes 12\2a3. Null yields an empty string.
		/// </summary>
		private static string EscapeLDAPFilterValue(string Value) {
			if (Value == null) {
				return String.Empty;
			}
			StringBuilder Escaped = new StringBuilder();
			foreach (char C in Value) {
				switch (C) {
					case '\\': Escaped.Append(@"\5c"); break;
					case '*': Escaped.Append(@"\2a"); break;
					case '(': Escaped.Append(@"\28"); break;
					case ')': Escaped.Append(@"\29"); break;
					case '\0': Escaped.Append(@"\00"); break;
					default: Escaped.Append(C); break;
				}
			}
			return Escaped.ToString();
		}

		/// <summary>
		/// Looks one number up and returns the formatted name. The result is empty when no entry
		/// matches or on a non-LDAP error, and null only after an LdapException, which
		/// UpdateActiveCalls treats as the directory being unreachable. A fresh anonymous LDAPv3
		/// connection is opened and disposed per call.
		/// </summary>
		private static string ResolveNumbers(string Number) {
			Tracing.Controller.EnterThread(Level.Message, "QueueController::CachedCalls:ResolveNumbers");

			String Name = String.Empty;
			LdapConnection LDAPConnection = null;
			try {
				// These values apply only when the registry key is missing. Since
				// UpdateActiveCalls calls this only when the key exists, the registry defaults
				// below normally win, including a one-second timeout rather than two.
				String LDAPServer = "";
				int LDAPPort = 389;
				String SearchBaseStage1 = "valdanoserver";
				String SearchBaseStage2 = "valdanophonebook";
				String DisplayString = @"""%sn!', '%%givenname!%%' ('company')'%%' 'streetaddress' '%%postalcode' '%%l%"";""%displayname%%' ('company')'%%' 'streetaddress' '%%postalcode' '%%l%""";
				int TimeOut = 2;
				int SearchLimit = 5;

				using (RegistryKey RegistryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Metaservices for VelvodexWare")) {
					if (RegistryKey != null) {
						LDAPServer = RegistryKey.GetValue("LDAPServer", "localhost").ToString();
						// int.Parse throws on a non-numeric value, which lands in the general
						// catch, so the number resolves to an empty name rather than null.
						LDAPPort = int.Parse(RegistryKey.GetValue("LDAPPort", "389").ToString());
						SearchBaseStage1 = RegistryKey.GetValue("SearchBaseStage1","valdanoserver").ToString();
						SearchBaseStage2 = RegistryKey.GetValue("SearchBaseStage2","valdanophonebook").ToString();
						DisplayString = RegistryKey.GetValue("LDAPDisplayString", @"""%sn!', '%%givenname!%%' ('company')'%%' 'streetaddress' '%%postalcode' '%%l%"";""%displayname%%' ('company')'%%' 'streetaddress' '%%postalcode' '%%l%""").ToString();
						TimeOut = int.Parse(RegistryKey.GetValue("LDAPTimeout",1).ToString());
						SearchLimit = int.Parse(RegistryKey.GetValue("LDAPSearchLimit",5).ToString());
					}
				}

				Tracing.Controller.LogString(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP server", LDAPServer);
				Tracing.Controller.LogInt(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP port", LDAPPort);
				Tracing.Controller.LogString(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP dc", SearchBaseStage1);
				Tracing.Controller.LogString(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP dc phonebook search", SearchBaseStage2);
				Tracing.Controller.LogInt(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP timeout", TimeOut);
				Tracing.Controller.LogInt(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP search limit", SearchLimit);

				Tracing.Controller.LogMessage("QueueController::CachedCalls:ResolveNumbers:Connecting to LDAP server");
				LdapDirectoryIdentifier LDAPConnectionIdentifier = new LdapDirectoryIdentifier(LDAPServer, LDAPPort);
				LDAPConnection = new LdapConnection(LDAPConnectionIdentifier);
				LDAPConnection.AuthType = AuthType.Anonymous;
				LDAPConnection.SessionOptions.ProtocolVersion = 3;
				// TimeSpan(0,0,0,n) is n seconds and bounds each request on this connection.
				LDAPConnection.Timeout = new TimeSpan(0,0,0,TimeOut);	// timeout for everything (bind dns + search dns)

				Tracing.Controller.LogString(Level.Message, "QueueController::CachedCalls:ResolveNumbers:Number", Number);

				// The number is escaped so characters such as * cannot turn the filter into a
				// wildcard match.
				String SearchString = "(searchnumber=" + EscapeLDAPFilterValue(Number) + ")";
				SearchRequest SearchRequest = new SearchRequest();
				SearchResultEntry SearchResultEntry = null;
				int FieldsFilled = 0;
				int LongestNumberLength = 0;

				// Perform LDAP search stage 1 if configured
                if (SearchBaseStage1 != String.Empty) {
					// Stage 1 tries the semicolon-separated bases in order and stops at the first
					// that returns entries. Among them the entry with the most attributes whose
					// first value is non-blank wins, and ties keep the earlier entry: counts of 4,
					// 6 and 6 pick the second.
					foreach (string SearchBase in SearchBaseStage1.Split(';')) {
						Tracing.Controller.LogString(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP search base", SearchBase);
						Tracing.Controller.LogString(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP search string", SearchString);
						SearchRequest.DistinguishedName = "dc=" + SearchBase;
						SearchRequest.Filter = SearchString;
						SearchRequest.TimeLimit = new TimeSpan(0,0,0,TimeOut);	// timeout for search dns
						SearchRequest.SizeLimit = SearchLimit;
						SearchRequest.Scope = SearchScope.Subtree;
						Tracing.Controller.LogMessage("QueueController::CachedCalls:ResolveNumbers:Performing LDAP search");
						SearchResponse SearchResponse = (SearchResponse)LDAPConnection.SendRequest(SearchRequest);
						Tracing.Controller.LogInt(Level.Message, "QueueController::CachedCalls:ResolveNumbers:Search results found", SearchResponse.Entries.Count);
						if (SearchResponse.Entries.Count > 0) {
							foreach (SearchResultEntry CandidateEntry in SearchResponse.Entries) {
								int CandidateFieldsFilled = 0;
								foreach (string AttributeName in CandidateEntry.Attributes.AttributeNames) {
									if (CandidateEntry.Attributes[AttributeName].GetValues(Type.GetType("System.String")).GetValue(0).ToString().Trim() != String.Empty) {
										CandidateFieldsFilled++;
									}
								}
								if (CandidateFieldsFilled > FieldsFilled) {
									SearchResultEntry = CandidateEntry;
									FieldsFilled = CandidateFieldsFilled;
								}
							}
							break;
						}
					}
				}
				// Perform LDAP search stage 2 if configured
                if (SearchBaseStage2 != String.Empty && SearchResultEntry == null) {
					// Stage 2 runs only when stage 1 found nothing, against a single base. It
					// keeps the entry holding the longest attribute value that starts with + and
					// does not mention fax or facsimile in any case: +1 555 0100 and +15550100123
					// in two entries pick the second, 12 characters against 11.
					Tracing.Controller.LogString(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP search base", SearchBaseStage2);
					Tracing.Controller.LogString(Level.Message, "QueueController::CachedCalls:ResolveNumbers:LDAP search string", SearchString);
					SearchRequest.DistinguishedName = "dc=" + SearchBaseStage2;
					SearchRequest.Filter = SearchString;
					SearchRequest.TimeLimit = new TimeSpan(0,0,0,TimeOut);	// timeout for search dns
					SearchRequest.SizeLimit = SearchLimit;
					SearchRequest.Scope = SearchScope.Subtree;
					Tracing.Controller.LogMessage("QueueController::CachedCalls:ResolveNumbers:Performing LDAP search");
					SearchResponse SearchResponse = (SearchResponse)LDAPConnection.SendRequest(SearchRequest);
					Tracing.Controller.LogInt(Level.Message, "QueueController::CachedCalls:ResolveNumbers:Search results found", SearchResponse.Entries.Count);
					foreach (SearchResultEntry CandidateEntry in SearchResponse.Entries) {
						foreach (string AttributeName in CandidateEntry.Attributes.AttributeNames) {
							if (!CandidateEntry.Attributes[AttributeName].GetValues(Type.GetType("System.String")).GetValue(0).ToString().ToLower().Contains("facsimile") && !CandidateEntry.Attributes[AttributeName].GetValues(Type.GetType("System.String")).GetValue(0).ToString().ToLower().Contains("fax") && CandidateEntry.Attributes[AttributeName].GetValues(Type.GetType("System.String")).GetValue(0).ToString().StartsWith("+") && CandidateEntry.Attributes[AttributeName].GetValues(Type.GetType("System.String")).GetValue(0).ToString().Length > LongestNumberLength) {
								SearchResultEntry = CandidateEntry;
								LongestNumberLength = CandidateEntry.Attributes[AttributeName].GetValues(Type.GetType("System.String")).GetValue(0).ToString().Length;
							}
						}
					}
				}

				// If neither stage matched, Name stays empty, which the caller caches as no name
				// found.
				if (SearchResultEntry != null) {
					Name = BuildName(DisplayString,SearchResultEntry);
					Tracing.Controller.LogString(Level.Message, "QueueController::CachedCalls:ResolveNumbers:Name", Name);
				}
				else {
					Tracing.Controller.LogMessage("QueueController::CachedCalls:ResolveNumbers:No name found");
				}

				SearchRequest = null;
				LDAPConnectionIdentifier = null;
			}
			catch (LdapException LDAPException) {
				Tracing.Controller.LogException("QueueController::CachedCalls:ResolveNumbers", LDAPException);
				Name = null;
			}
			catch (Exception CatchedException) {
				Tracing.Controller.LogException("QueueController::CachedCalls:ResolveNumbers", CatchedException);
			}
			finally {
				// Disposed on every path, including failures, since each lookup opens its own
				// connection.
				if (LDAPConnection != null) {
					LDAPConnection.Dispose();
				}
			}

			Tracing.Controller.LeaveThread(Level.Message, "QueueController::CachedCalls:ResolveNumbers");

			return Name;
		}

		/// <summary>
		/// Expands a display string made of double-quoted alternatives separated by one character.
		/// Text outside % is copied as is, and %attr% inserts the first value of that attribute.
		/// Inside a field, a quoted part before the name or after it is added only when the
		/// attribute exists. A ! in the name marks the field required, and the first alternative
		/// that gives non-blank text with no required field empty is returned trimmed.
		/// </summary>
		private static string BuildName(string LDAPDisplayString, SearchResultEntry LDAPEntry) {
			Tracing.Controller.EnterThread(Level.Message, "QueueController::CachedCalls:BuildName");

			string Name = String.Empty;
			try {
				Tracing.Controller.LogString(Level.Verbose, "QueueController::CachedCalls:BuildName:LDAP display string", LDAPDisplayString);
				bool Quote = false;
				bool LDAPFieldEmpty = false;
				bool OpenFieldDelimiter = false;
				bool OpenSubstringDelimiter = false;
				string Field = String.Empty;
				string Pre = String.Empty;
				string Substring = String.Empty;
				string FieldValue = String.Empty;
				bool SkipNextChar = false;
				// Example: with "%sn!%";"%cn%" and an entry lacking sn, the first alternative sets
				// LDAPFieldEmpty, and the closing quote resets Name and skips the ;. The second
				// alternative then yields the cn value. A field %' ('company')'% with company
				// Sales adds " (Sales)", and without a company attribute adds nothing.
				foreach (char C in LDAPDisplayString) {
					if (SkipNextChar) {
						SkipNextChar = false;
					}
					else if (C == '\'' && OpenFieldDelimiter != false && OpenSubstringDelimiter == false) {
						OpenSubstringDelimiter = true;
					}
					else if (C == '\'' && OpenFieldDelimiter != false && OpenSubstringDelimiter != false) {
						OpenSubstringDelimiter = false;
					}
					else if (C == '%' && OpenFieldDelimiter == false) {
						OpenFieldDelimiter = true;
						OpenSubstringDelimiter = false;
					}
					else if (C == '%' && OpenFieldDelimiter != false) {
						OpenFieldDelimiter = false;
						OpenSubstringDelimiter = false;
						// The ! is stripped before lookup. Pre and Substring are added only
						// together with a present attribute, so the separators disappear with a
						// missing field.
						if (LDAPEntry.Attributes.Contains(Field.Replace("!", String.Empty))) {
							FieldValue = LDAPEntry.Attributes[Field.Replace("!", String.Empty)].GetValues(Type.GetType("System.String")).GetValue(0).ToString();
							Name += Pre + FieldValue + Substring;
						}
						Tracing.Controller.LogString(Level.Verbose, "QueueController::CachedCalls:BuildName:LDAP field " + Field, FieldValue);
						// FieldValue is still empty here when the attribute is absent, so a
						// missing required attribute counts as empty too.
						if (Field.Contains("!") && FieldValue == String.Empty) {
							LDAPFieldEmpty = true;
						}
						Field = String.Empty;
						Pre = String.Empty;
						Substring = String.Empty;
						FieldValue = String.Empty;
					}
					else if (C == '"' && Quote == false) {
						Quote = true;
					}
					else if (C == '"' && Quote != false) {
						Quote = false;
						// Skips the separator after the closing quote so it never reaches Name.
						SkipNextChar = true;
						if (Name.Trim() != String.Empty && !LDAPFieldEmpty) {
							break;
						}
						Name = String.Empty;
						Field = String.Empty;
						Pre = String.Empty;
						Substring = String.Empty;
						FieldValue = String.Empty;
						LDAPFieldEmpty = false;
					}
					else if (OpenFieldDelimiter && !OpenSubstringDelimiter) {
						Field += C;
					}
					else if (OpenFieldDelimiter && OpenSubstringDelimiter != false) {
						if (Field == String.Empty) {
							Pre += C;
						}
						else {
							Substring += C;
						}
					}
					else if (!OpenFieldDelimiter || !OpenSubstringDelimiter) {
						Name += C;
					}
				}
				Name = Name.Trim();
				Tracing.Controller.LogString(Level.Verbose, "QueueController::CachedCalls:BuildName:LDAP result", Name);
			}
			catch	(Exception CatchedException) {
				Tracing.Controller.LogException("QueueController::CachedCalls:BuildName", CatchedException);
			}

			Tracing.Controller.LeaveThread(Level.Message, "QueueController::CachedCalls:BuildName");

			return Name;
		}

		/// <summary>
		/// Only traces; nothing is released.
		/// </summary>
		public static void Dispose() {
			Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::CachedCalls:Destructor");
			Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::CachedCalls:Destructor");
		}
	}
}
