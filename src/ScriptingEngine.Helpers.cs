/*
 * Works out whether the destinations of a queue's destination set can take a call, and holds the
 * small call helpers used around that check. CheckLogonState walks the members of one destination
 * set and reads each member's state from one of several sources: the PBX line state, the PBX user
 * state, a per-user post-processing record in the Global store, or a remote HTTP server. It folds
 * these into a single result for the target destination: 0 means logged off, 1 busy and 2 free.
 * While doing so it fills the caller's list of numbers to alert and updates shared Parameters
 * flags and the set's FreeMembers count. CheckMembersToLogOff keeps per-member delivery failure
 * counters in the same Global store. The other methods announce numbers as audio prompts, resolve
 * names and numbers through CDSCache, and read or end the current call while catching PBX errors.
 */
namespace PriviTro
{
    using System;
    using System.Collections.Generic;
    using System.Data.OleDb;
    using System.IO;
    using System.Net;
    using System.Text;
    using IpPbxSrv;

    #region Class: ScriptingEngine
    public partial class ScriptingEngine
    {
        #region Private methods
        /// <summary>
        /// Returns the state of OuterDestination as 0 (logged off), 1 (busy) or 2 (free). Only
        /// members whose DestinationIndex matches OuterDestination change the result; other members
        /// of the same set are only logged and counted. SelectedDestinations is rebuilt on every
        /// call and ends up holding the first number of each free, alerting user of the outer
        /// destination, or "Not set" or "Empty". The method also writes FreeMembers,
        /// InitialDelivery and the AllDestinations flags, so calling it changes how later calls
        /// behave.
        /// </summary>
        private int CheckLogonState(Destination OuterDestination, ref List<string> SelectedDestinations)
        {
            // Without the scripting configuration no state can be read, so the destination is
            // reported busy (1). This return happens before SelectedDestinations, FreeMembers or
            // Parameters are touched.
            if (CDSCache.PBXConfigScripting == null)
            {
                LogString(true, "PBX Object not yet initialized, return busy");
                return 1;
            }

            // The result states are ordered LoggedOff (0) < Busy (1) < Free (2). The repeated
            // "state = (state > X) ? state : X" is therefore a maximum that can only raise the
            // result. For example, a busy device followed by a logged-off device still gives 1.
            const int FreeState     = 2;
            // The Line* constants read the int returned by IsUserOrGroupBusyEx: 0 is a free line,
            // 1 a locked line, 2 logged off and 9 unknown. NoneState (9) on the local variable
            // line means the PBX has not been asked yet.
            const int LineLockState = 1;
            const int LineFreeState = 0;
            const int LineLoggedOffState = 2;
            const int DontKnowState = 9;
            const int BusyState     = 1;
            const int LoggedOffState= 0;
            const int NoneState     = 9;

            // When checkWholeSet is true, every destination in the set is examined, so all free members are
            // counted and logged. When it is false, only OuterDestination is checked, and the
            // loops stop at the first free result.
            var checkWholeSet = false;
            // Configuration object used to look up the users registered on a destination number.
            var configObject = new PBXConfigClass();
            PBXDispatchCollection users = null;
            var line      = NoneState;
            var logonState = NoneState;
            // The result starts at logged off. An outer destination with no registered users, or
            // with every user skipped as the calling user, therefore returns 0.
            var state = LoggedOffState;
            var freeMembers = 0;
            // The list is reset on every call, and the "Not set" placeholder is replaced once a
            // free alerting user is found.
            SelectedDestinations.Clear();
            SelectedDestinations.Add("Not set");

            // check initial delivery
            if (Parameters["InitialDelivery"] == "0")
            {
                // check instant delivery
                if (Parameters["InstantDelivery"] == "1")
                {
                    // instant delivery, check other destinations in destination set for busy, needed for correct logging
                    if (DestinationSets[OuterDestination.DestinationSet - 1].FreeMembers == null)
                    {
                        // A null FreeMembers means this set has not been counted yet, so this
                        // first call examines the whole set. Once the count is stored below, later
                        // instant-delivery calls check only the outer destination.
                        checkWholeSet = true;
                    }
                }
                else
                {
                    // no instant delivery, only set secondary (alerting)
                    if (OuterDestination.Alerting != AlertingType.NoAlerting)
                    {
                        // With alerting configured, the whole set is examined and the per-user
                        // loops do not stop at the first free user. As a result, every free user
                        // of the outer destination contributes a number to SelectedDestinations.
                        // If InitialDelivery is not "0", checkWholeSet stays false in all cases.
                        checkWholeSet = true;
                    }
                }
            }

            // Starts from the full destination list of all sets; the loop filters it down to
            // OuterDestination's set.
            var destinations = Destinations;

            if (OuterDestination.DeliveryMapping == DeliveryMappingModes.PickupToLastAgent ||
                OuterDestination.DeliveryMapping == DeliveryMappingModes.PickupToLastEmployee)
            {
                // For the two pickup-to-last mappings, only the outer destination itself is
                // examined, whatever the other members of its set are.
                destinations = new List<Destination> {OuterDestination};
            }

            foreach (var destination in destinations)
            {
                // Only members of the same destination set are relevant to the result and to the
                // free count.
                if (destination.DestinationSet != OuterDestination.DestinationSet)
                {
                    continue;
                }
                
                // With checkWholeSet false, the other indexes of the set are skipped, so freeMembers counts
                // only this destination.
                if (destination.DestinationIndex != OuterDestination.DestinationIndex && checkWholeSet == false)
                {
                    continue;   
                }
                
                // The StateChecking mode of each member picks the source of its state. Every
                // branch changes the result only when the member's index matches the outer
                // destination.
                switch (destination.StateChecking)
                {
                    case StateCheckingModes.Device:
                        // get logged on devices
                        users = (PBXDispatchCollection)configObject.GetUserByAddress(destination.Number);
                        // The line is reset for each destination, so IsUserOrGroupBusyEx is asked
                        // at most once per destination even when the number has several users or
                        // devices.
                        line = NoneState;
                        // Device mode decides from the line state of the destination number. The
                        // user's own State is only written to the log. If GetUserByAddress returns
                        // no users, this destination leaves the result unchanged.
                        foreach (PBXConfigUser user in users)
                        {
                            // get state
                            var userState = user.State;

                            // determine if line is locked, but only once if user has multiple devices
                            if (line == NoneState)
                            {
                                // The line is fetched lazily inside the loop, so a number with no
                                // registered users never causes a line query.
                                line = (int)PbxScript.IsUserOrGroupBusyEx(destination.Number);
                            }
                            
                            // check if calling user
                            if (PbxCall.CallingPartyName == user.Name && Parameters["InitialDelivery"] == "0")
                            {
                                // skip calling user when initial delivery is not set
                                LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (skipped, calling user)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);
                            }
                            else
                            {
                                switch (line)
                                {
                                    case LineFreeState:
                                        {
                                            // determine if we are in post processing state
                                            var postProcessingEnd = (DateTime)Global.GetGlobalProperty("GroupDelivery:PostProcessingEnd:" + user.Name, DateTime.MinValue);
                                            var postProcessTime = (int)Global.GetGlobalProperty("GroupDelivery:PostProcessingTime:" + user.Name, 0);
                                            // A free line counts as free only when any stored
                                            // post-processing end time has passed and the stored
                                            // time is not -1. When nothing is stored, the defaults
                                            // MinValue and 0 make the user free. For example, an
                                            // end of 10:05 checked at 10:03 takes the
                                            // post-processing branch and counts as busy.
                                            if(postProcessingEnd <= DateTime.Now && postProcessTime != -1)
                                            {
                                                // line free
                                                LogString(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (free, line free)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState));
                                                // freeMembers counts free devices across the whole set
                                                // when checkWholeSet is true. It becomes the FreeMembers of
                                                // the set.
                                                freeMembers++;
                                                // Members at other indexes are counted in
                                                // freeMembers but never change the result or the
                                                // selected numbers.
                                                if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                                {
                                                    state = FreeState;
                                                    if (destination.Alerting != AlertingType.NoAlerting)
                                                    {
                                                        if (destination.Alerting == AlertingType.FreeOnly || destination.Alerting == AlertingType.FreeAndBusy)
                                                        {
                                                            // Checking index 0 means the placeholder is removed
                                                            // only the first time; later free users simply
                                                            // append their number.
                                                            if (SelectedDestinations[0] == "Not set")
                                                            {
                                                                SelectedDestinations.Remove("Not set");
                                                            }
                                                            // Only the first entry of the user's Numbers is
                                                            // taken. A user with no numbers adds nothing, which
                                                            // can leave the list empty and lead to "Empty"
                                                            // below.
                                                            foreach (object number in (PBXVarCollection)user.Numbers)
                                                            {
                                                                SelectedDestinations.Add(number.ToString());
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            else 
                                            {
                                                // line busy during post processing
                                                LogString(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (free, but postprocessing until: {6})", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState, postProcessingEnd));
                                                if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                                {
                                                    // Post-processing raises the result to busy but
                                                    // cannot lower a free result already found for
                                                    // another device.
                                                    state = (state > BusyState) ? state : BusyState;
                                                }
                                            }
                                            break;
                                        }
                                    // A line value of 2 from the PBX means logged off here,
                                    // although the result constant FreeState also has the value 2.
                                    case LineLoggedOffState:
                                        {
                                            // user logged off
                                            LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (logged off)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);
                                            if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                            {
                                                state = (state > LoggedOffState) ? state : LoggedOffState;
                                            }
                                            break;
                                        }
                                    // An unknown line state (9) is treated like logged off for the
                                    // result.
                                    case DontKnowState:
                                        {
                                            // error getting user or group state
                                            LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (logged off, error on getting state)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);      					
                                            if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                            {
                                                state = (state > LoggedOffState) ? state : LoggedOffState;
                                            }
                                            break;
                                        }
                                    case LineLockState:
                                        {
                                            // user busy
                                            LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (busy)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);
                                            if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                            {
                                                state = (state > BusyState) ? state : BusyState;
                                            }
                                            break;
                                        }
                                }

                                // When only the outer destination is checked, the first free user
                                // ends the device loop, so at most one number is selected. The
                                // check after the destination switch then ends the destination
                                // loop as well.
                                if (checkWholeSet == false && state == FreeState)
                                {
                                    break;
                                }
                            }
                        }
                        break;
                    // Strict mode first maps the user's own logon state, and consults the line
                    // state only for users who are logged on.
                    case StateCheckingModes.Strict:
                        // get logged on devices
                        users = (PBXDispatchCollection)configObject.GetUserByAddress(destination.Number);
                        line = NoneState;
                        foreach (PBXConfigUser user in users)
                        {
                            // get state
                            var userState = user.State;

                            // determine state
                            logonState = DontKnowState;
                            // Mapping of user states: UserInited and UserStateLoggedOff become
                            // logged off, UserStateLoggedOn becomes free, any later enum value
                            // becomes busy, and any other value stays unknown.
                            if (userState == UserState.UserInited)
                            {
                                logonState = LoggedOffState;
                            }
                            if (userState == UserState.UserStateLoggedOff)
                            {
                                logonState = LoggedOffState;
                            }
                            if (userState == UserState.UserStateLoggedOn)
                            {
                                logonState = FreeState;
                            }
                            // This relies on the UserState enum order, where every value after
                            // UserStateLoggedOn counts as busy.
                            if (userState > UserState.UserStateLoggedOn)
                            {
                                logonState = BusyState;
                            }

                            // check if calling user
                            if (PbxCall.CallingPartyName == user.Name && Parameters["InitialDelivery"] == "0")
                            {
                                // skip calling user when initial delivery is not set
                                LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (skipped, calling user)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);
                            }
                            else
                            {
                                switch (logonState)
                                {
                                    case LoggedOffState:
                                        {
                                            // user logged off
                                            LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (logged off)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);
                                            if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                            {
                                                state = (state > LoggedOffState) ? state : LoggedOffState;
                                            }
                                            break;
                                        }
                                    case BusyState:
                                        {
                                            // user busy
                                            LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (busy)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);
                                            if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                            {
                                                state = (state > BusyState) ? state : BusyState;
                                            }
                                            break;
                                        }
                                    case FreeState:
                                        {
                                            // determine if line is locked
                                            if (line == NoneState)
                                            {
                                                // Only logged-on users cause a line query, and the
                                                // query result is reused for the remaining users of
                                                // this destination.
                                                line = (int)PbxScript.IsUserOrGroupBusyEx(destination.Number);
                                            }
                                            // A locked line does not increment freeMembers, so the
                                            // user is not counted as free in the set.
                                            if (line == LineLockState)
                                            {
                                            	// line locked
                                                LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (free, but line locked)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);
                                                // With EvaluateLockedLineAsLoggedOff set to "1", a
                                                // locked line raises the result only to logged off
                                                // (0) instead of busy (1). Members at other indexes
                                                // fall through both branches and leave the result
                                                // unchanged.
                                                if (Parameters["EvaluateLockedLineAsLoggedOff"] == "1" && destination.DestinationIndex == OuterDestination.DestinationIndex)
                                                {
                                                    // line locked evaluated as logged off
                                                    state = (state > LoggedOffState) ? state : LoggedOffState;
                                                }
                                                else if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                                {
                                                    // line locked evaluated as busy
                                                    state = (state > BusyState) ? state : BusyState;
                                                }
                                            }
                                            else
                                            {
                                                // determine if we are in post processing state
                                                var postProcessingEnd = (DateTime)Global.GetGlobalProperty("GroupDelivery:PostProcessingEnd:" + user.Name, DateTime.MinValue);
                                                var postProcessTime = (int)Global.GetGlobalProperty("GroupDelivery:PostProcessingTime:" + user.Name, 0);
                                                // Same post-processing test as in Device mode: free
                                                // only after the stored end time and only when the
                                                // stored time is not -1.
                                                if (postProcessingEnd <= DateTime.Now && postProcessTime != -1)
                                                {
                                                    // line free
                                                    LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (free, line free)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);
                                                    freeMembers++;
                                                    if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                                    {
                                                        state = FreeState;
                                                        if (destination.Alerting != AlertingType.NoAlerting)
                                                        {
                                                            if (destination.Alerting == AlertingType.FreeOnly || destination.Alerting == AlertingType.FreeAndBusy)
                                                            {
                                                                if (SelectedDestinations[0] == "Not set")
                                                                {
                                                                    SelectedDestinations.Remove("Not set");
                                                                }
                                                                // Only the first entry is used.
                                                                foreach (object number in (PBXVarCollection)user.Numbers)
                                                                {
                                                                    SelectedDestinations.Add(number.ToString());
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    // line busy during post processing
                                                    LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (free, but postprocessing until: {6})", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState, postProcessingEnd), destination);
                                                    if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                                    {
                                                        state = (state > BusyState) ? state : BusyState;
                                                    }
                                                }
                                            }
                                            break;
                                        }
                                    case DontKnowState:
                                        {
                                            // error getting user or group state
                                            LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (logged off, error on getting state)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState), destination);
                                            if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                            {
                                                state = (state > LoggedOffState) ? state : LoggedOffState;
                                            }
                                            break;
                                        }
                                }
                                if (checkWholeSet == false && state == FreeState)
                                {
                                    break;
                                }
                            }
                        }
                        break;
                    // Always mode ignores logon and line state, and only post-processing can make
                    // an internal user busy.
                    case StateCheckingModes.Always:
                        // check if external
                        if (destination.NumberType == NumberTypes.External)
                        {
                            // external always free
                            LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: Free", destination.Number, destination.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking), destination);
                            // An external number gets no user lookup and counts as free at once.
                            state = FreeState;
                        }
                        else
                        {
                            // get logged on devices
                            users = (PBXDispatchCollection)configObject.GetUserByAddress(destination.Number);
                            // A logged-off user is still free here unless post-processing applies,
                            // and no per-user free count is kept in this mode.
                            foreach (PBXConfigUser user in users)
                            {
                                // get state
                                var userState = user.State;

                                // determine if we are in post processing state
                                var postProcessingEnd = (DateTime)Global.GetGlobalProperty("GroupDelivery:PostProcessingEnd:" + user.Name, DateTime.MinValue);
                                var postProcessTime = (int)Global.GetGlobalProperty("GroupDelivery:PostProcessingTime:" + user.Name, 0);
                                // This is the exact negation of the free test used in the other
                                // modes, so the same stored values give the same busy or free
                                // decision.
                                if (postProcessingEnd > DateTime.Now || postProcessTime == -1)
                                {
                                    // line busy during post processing
                                    LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (free, but postprocessing until: {6})", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, userState, postProcessingEnd), destination);
                                    if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                    {
                                        state = (state > BusyState) ? state : BusyState;
                                    }
                                }
                                else
                                {
                                    // user logged off, but still free
                                    LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} State checking: {4} State: {5} (always free)", destination.Number, user.Name, destination.DestinationSet, destination.DestinationIndex, destination.StateChecking, user.State), destination);
                                    if (destination.DestinationIndex == OuterDestination.DestinationIndex)
                                    {
                                        state = FreeState;
                                    }
                                }
                            }
                        }
                        // Overwrites whatever was counted so far with 999. Any member checked in
                        // Always mode therefore makes the set's stored FreeMembers at least this
                        // value, unless later members add to it.
                        freeMembers = 999;
                        break;
                    // Remote modes ask another server over HTTP for the member's state.
                    case StateCheckingModes.Remote1:
                    case StateCheckingModes.Remote2:
                    case StateCheckingModes.Remote3:
                    case StateCheckingModes.Remote4:
                    case StateCheckingModes.Remote5:
                    case StateCheckingModes.Remote6:
                    case StateCheckingModes.Remote7:
                    case StateCheckingModes.Remote8:
                    case StateCheckingModes.Remote9:
                        { 
                        // "9" stands for no usable answer, whether the request failed or nothing
                        // was parsed.
                        const string standardState = "9";
                        var answerState = standardState;
                        // determine state begin
                        var serverIndex = int.Parse(destination.StateChecking.ToString().Substring(destination.StateChecking.ToString().Length - 1)) - 1;
                        string answer = string.Empty;
                        // The member number is put into the query string as it is.
                        string requestUrl = string.Format("http://{0}/UserOrGroupState?UserName={1}", RemoteServers[serverIndex].Name, destination.Number);
                        
                        try
                        {
                            WebRequest webRequest = WebRequest.Create(requestUrl);
                            using WebResponse webResponse = webRequest.GetResponse();
                            using StreamReader streamReader = new StreamReader(webResponse.GetResponseStream(), Encoding.ASCII);
                            StringBuilder builder = new StringBuilder();
                            // All response lines are joined with no separator until Peek reports
                            // end of stream (-1).
                            while (streamReader.Peek() != -1)
                            {
                                builder.Append(streamReader.ReadLine());
                            }

                            answer = builder.ToString();
                            // The answer is read as "state,name". For example, "1,Front desk"
                            // gives state "1" and sets destination.Name to "Front desk". An answer
                            // without a comma keeps the whole text as the state and names the
                            // destination "Remote Destination".
                            var answerSplit = answer.Split(new[] { ',' });
                            answerState = answerSplit[0];
                            destination.Name = answerSplit.Length > 1 ? answerSplit[1].Replace(Environment.NewLine, "") : "Remote Destination";
                        }
                        catch (WebException)
                        {
                            // Only WebException is caught and mapped to "9"; other exceptions
                            // leave CheckLogonState.
                            answerState = standardState;
                        }

                        // determine state based on answer
	                    switch (answerState)
	                    {
		                    // Answers other than "0", "1", "2" and "9" match no case, so they
		                    // leave the result unchanged and are not logged.
		                    case "0":
			                    LogObject(true, string.Format("Destination: {0} State checking: {1} Server: {2} State: {3} (logged off) Web request answer: {4}", destination.Number, destination.StateChecking, RemoteServers[serverIndex].Name, answerState, answer), destination);
			                    if (destination.DestinationIndex == OuterDestination.DestinationIndex)
			                    {
					                state = (state > LoggedOffState) ? state : LoggedOffState;
			                    }
			                    break;
		                    case "1":
                                LogObject(true, string.Format("Destination: {0} State checking: {1} Server: {2} State: {3} (busy) Web request answer: {4}", destination.Number, destination.StateChecking, RemoteServers[serverIndex].Name, answerState, answer), destination);
			                    if (destination.DestinationIndex == OuterDestination.DestinationIndex)
			                    {
                                    state = (state > BusyState) ? state : BusyState;
			                    }
			                    break;
		                    case "2":
                                LogObject(true, string.Format("Destination: {0} State checking: {1} Server: {2} State: {3} (free) Web request answer: {4}", destination.Number, destination.StateChecking, RemoteServers[serverIndex].Name, answerState, answer), destination);
			                    if (destination.DestinationIndex == OuterDestination.DestinationIndex)
			                    {
				                    state = FreeState;
			                    }
			                    break;
                            // A failed or unreadable request is logged and leaves the result
                            // unchanged, so it neither frees nor blocks the destination.
                            case "9":
                                LogObject(true, string.Format("Destination: {0} State checking: {1} Server: {2} Error retrieving status from remote server", destination.Number, destination.StateChecking, RemoteServers[serverIndex].Name, answer), destination);
			                    break;
	                    }
                        }
                        break;
                    // Pickup mode reports free without asking the PBX.
                    case StateCheckingModes.Pickup:
	                    state = FreeState;
                        break;
                }
                // With only the outer destination being checked, a free result ends the
                // destination loop.
                if (checkWholeSet == false && state == FreeState)
                {
                    break;
                }
            }

            // The list ends up empty only when the placeholder was removed but the free user had
            // no number to add.
            if (SelectedDestinations.Count == 0)
            {
                SelectedDestinations.Add("Empty");
            }
            // Only the first evaluation of a set stores its free count; later calls leave it
            // unchanged even if they counted differently.
            if (DestinationSets[OuterDestination.DestinationSet - 1].FreeMembers == null)
            {
                DestinationSets[OuterDestination.DestinationSet - 1].FreeMembers = freeMembers;
            }
            // From here on, later checks treat this as a non-initial delivery, which affects the
            // skipping of the calling user and the checkWholeSet logic.
            Parameters["InitialDelivery"] = "0";
            // Any destination found busy or free clears the all-logged-off flag, so the flag stays
            // "1" only while every evaluated destination is logged off.
            if (state > LoggedOffState && Parameters["AllDestinationsLoggedOff"] == "1")
            {
                Parameters["AllDestinationsLoggedOff"] = "0";
            }
            // Only a free result clears the all-busy flag, so logged-off and busy destinations
            // both keep it.
            if (state > BusyState && Parameters["AllDestinationsBusy"] == "1")
            {
                Parameters["AllDestinationsBusy"] = "0";
            }

            // free up resources
            users = null;
            configObject = null;
            // The returned value is the maximum state seen for the outer destination, or 2 when a
            // free user set it directly.
            return state;
        }

        /// <summary>
        /// Increments a Global failure counter for each member in the semicolon-separated list and
        /// collects into logOffList the members whose count has reached the threshold of the
        /// destination's AutoLogOff mode.
        /// </summary>
        private void CheckMembersToLogOff(Destination Destination, string Members)
        {
            const int AutoLogOffOn1TimeOuts = 1;
            const int AutoLogOffOn2TimeOuts = 2;
            const int AutoLogOffOn3TimeOuts = 3;
            const int AutoLogOffOn4TimeOuts = 4;
            const int AutoLogOffOn5TimeOuts = 5;

            var logOffList = new List<string>();
	        // Every piece of the split becomes a member. For example, "anna;ben;" gives "anna",
	        // "ben" and an empty string, each with its own counter key.
	        foreach (var member in Members.Split(new[] { ';' }))
	        {
                // increment fail count
                var deliveryFailures = (int)Global.GetGlobalProperty("GroupDelivery:DeliveryAttempts:" + member, 0);
		        // A member with no stored counter starts from 0, so its first failure is saved as
		        // 1.
		        deliveryFailures++;
                LogString(true, string.Format("Save delivery attempts in queue controller global store (GroupDelivery:DeliveryAttempts:{0}={1})", member, deliveryFailures));

		        // save fail count in global store
		        Global.SetGlobalProperty("GroupDelivery:DeliveryAttempts:" + member, deliveryFailures);
                // Only the five LogOffOnNTimeOuts modes select members; any other AutoLogOff value
                // only updates the counter.
                switch (Destination.AutoLogOff)
                {
                    // The test "count > N - 1" is the same as "count >= N". Because the counter
                    // only grows in this method, every failure from the Nth onward qualifies. For
                    // example, in the three-timeout mode, counts 3 and 4 are collected and count 2
                    // is not.
                    case AutoLogOffModes.LogOffOn1TimeOuts:
		                // log member off when fail count is 1
		                if (deliveryFailures > AutoLogOffOn1TimeOuts - 1) 
                        {
			                logOffList.Add(member);
		                }
                        break;
                    case AutoLogOffModes.LogOffOn2TimeOuts:
		                // log member off when fail count is 2
		                if (deliveryFailures > AutoLogOffOn2TimeOuts - 1) 
                        {
			                logOffList.Add(member);
		                }
                        break;
                    case AutoLogOffModes.LogOffOn3TimeOuts:
		                // log member off when fail count is 3
		                if (deliveryFailures > AutoLogOffOn3TimeOuts - 1) 
                        {
			                logOffList.Add(member);
		                }
                        break;
                    case AutoLogOffModes.LogOffOn4TimeOuts:
		                // log member off when fail count is 4
		                if (deliveryFailures > AutoLogOffOn4TimeOuts - 1) 
                        {
			                logOffList.Add(member);
		                }
                        break;
                    case AutoLogOffModes.LogOffOn5TimeOuts:
		                // log member off when fail count is 5
		                if (deliveryFailures > AutoLogOffOn5TimeOuts - 1) 
                        {
			                logOffList.Add(member);
		                }
                        break;
                }
	        }
        }

        /// <summary>
        /// Plays Number either digit by digit, for Type "1" or "True", or as a single file named
        /// after the whole number, for Type "2". Any other Type plays nothing.
        /// </summary>
        private void AnnounceNumber(int Number, string Type)
        {
            if (Type == "1" || Type == "True")
            {
                // NumberAsText
                string numberAsText = Number.ToString();
                // Each character of the decimal text is played in order. For example, 205 plays
                // two.wav, zero.wav, five.wav. A minus sign matches no case and is skipped
                // silently.
                for (int index = 0; index < numberAsText.Length; index++)
                {
                    var numberChar = numberAsText[index];
                    switch (numberChar)
                    {
                        case '1':
                            PbxCall.PlayMessage("one.wav");
                            break;
                        case '2':
                            PbxCall.PlayMessage("two.wav");
                            break;
                        case '3':
                            PbxCall.PlayMessage("three.wav");
                            break;
                        case '4':
                            PbxCall.PlayMessage("four.wav");
                            break;
                        case '5':
                            PbxCall.PlayMessage("five.wav");
                            break;
                        case '6':
                            PbxCall.PlayMessage("six.wav");
                            break;
                        case '7':
                            PbxCall.PlayMessage("seven.wav");
                            break;
                        case '8':
                            PbxCall.PlayMessage("eight.wav");
                            break;
                        case '9':
                            PbxCall.PlayMessage("nine.wav");
                            break;
                        case '0':
                            PbxCall.PlayMessage("zero.wav");
                            break;
                    }
                }
            }
            else
            {
                // The whole value becomes the file name. For example, 205 plays "205.wav".
                if (Type == "2")
                {
                    // NumberAsFilename
                    PbxCall.PlayMessage(Number + ".wav");
                }
            }
        }

        #region GetConnectedNumber
        /// <summary>
        ///     Gets the external connected number.
        /// </summary>
        /// <param name="Number">The internal connected number.</param>
        /// <returns>The external connected number, if no external connected number is found, it is the original connected number.</returns>
        private static string GetConnectedNumber(string Name, string Number)
        {
            int userID;
            var connectedNumberExternal = string.Empty;
            // Both lookups must succeed, name to user ID and then user ID to number. If either
            // fails, the given Number is returned instead, even if the first lookup had already
            // written to the out variable.
            if (!(CDSCache.TryGetUserIDFromUserName(Name, out userID) && 
                  CDSCache.TryGetUserNumberFromUserID(userID, out connectedNumberExternal)))
            {
                connectedNumberExternal = Number;
            }

            return connectedNumberExternal;
        }
        #endregion

        /// <summary>
        /// Returns the connected party's name without any "(call routing)" marker, or "no name
        /// found" when nothing else remains.
        /// </summary>
        private string GetConnectedName()
        {
            // The marker is removed wherever it appears, and the result is trimmed so that a name
            // made only of the marker and spaces becomes empty.
            string returnValue = PbxCall.ConnectedName.Replace("(call routing)", string.Empty).Trim();
            if(returnValue == string.Empty)
            {
                returnValue = "no name found";
            }

            return returnValue;
        }

        /// <summary>
        /// Fills Destination.Name and Destination.NumberType from CDSCache and returns the name.
        /// The lookups write Name directly through out arguments, so Name must be a field.
        /// </summary>
        private static string GetDeliveryName(ref Destination Destination)
        {
            // This relies on the enum order: every Remote mode is at or after Remote1, and all
            // other modes come before it.
            if (Destination.StateChecking < StateCheckingModes.Remote1)
            {
                int uid;
                int gid;
                // A user match is tried first, so a number known as both user and group is
                // classified as a user.
                if (CDSCache.TryGetUserIDFromInternalNumber(Destination.Number, out uid) &&
                    CDSCache.TryGetUserNameFromUserID(uid, out Destination.Name))
                {
                    // user was found.
                    Destination.NumberType = NumberTypes.User;
                }
                else if (CDSCache.TryGetGroupIDFromInternalNumber(Destination.Number, out gid) &&
                         CDSCache.TryGetGroupNameFromGroupID(gid, out Destination.Name))
                {
                    // group was found.
                    Destination.NumberType = NumberTypes.Group;
                }
                else
                {
                    // nothing was found
                    Destination.Name = "External destination";
                    // A number matching neither a user nor a group is treated as external, and its
                    // name is replaced by a fixed text.
                    Destination.NumberType = NumberTypes.External;
                }
            }
            else if (Destination.StateChecking >= StateCheckingModes.Remote1)
            {
                // Remote destinations keep their current Name; only the type is set.
                Destination.NumberType = NumberTypes.Remote;
            }

            return Destination.Name;
        }

        /// <summary>
        /// Gets the current call ID. If the call ID is zero,
        /// no call is being made and so no action allowed
        /// </summary>
        private int TryGetCallId()
        {
            // Returns 0 when the PBX call object throws. Callers such as TryTerminateCall treat 0
            // as having no call to act on.
            var callID = 0;
            try
            {
                callID = PbxCall.CallId;
            }
            catch (Exception ex)
            {
                Tracing.ScriptingEngine.LogException(CallID + ": QueueScriptingEngine::TryGetCallId", ex);
            }

            return callID;
        }

        /// <summary>
        /// Reports whether the caller has hung up. A -1 from the PBX means disconnected, and any
        /// exception while asking is also treated as disconnected, so callers stop handling the
        /// call on errors.
        /// </summary>
        private bool TryGetIsOriginatorDisconnected()
        {
            var isOriginatorDisconnected = false;
            try
            {
                if (PbxCall.IsOriginatorDisconnected == -1)
                {
                    isOriginatorDisconnected = true;
                    LogString(String.Format("Call {0} in queue {1} has been disconnected", CallIdentifier, QueueIdentifier));
                }
            }
            catch (Exception ex)
            {
                Tracing.ScriptingEngine.LogException(CallID + ": QueueScriptingEngine::TryGetIsOriginatorDisconnected", ex);
                LogString(true, String.Format("Error checking if call {0} in queue {1} has been disconnected. So call must have been disconnected!", CallIdentifier, QueueIdentifier));
                // On a failed query, assuming disconnection makes callers stop handling the call
                // instead of continuing after an error.
                isOriginatorDisconnected = true;
            }

            return isOriginatorDisconnected;
        }

        /// <summary>
        /// Ends the current call with the given result, but only when a nonzero call ID can be
        /// read. Exceptions are logged and not rethrown.
        /// </summary>
        private void TryTerminateCall(IpPbxSrv.PBXResult result)
        {
            try
            {
                // A call ID of 0 means no call is present, or the ID could not be read, so
                // Terminate is not attempted.
                if (TryGetCallId() != 0) 
                {
                    PbxCall.Terminate(result);
                }
            }
            catch (Exception ex)
            {
                Tracing.ScriptingEngine.LogException(CallID + ": QueueScriptingEngine::TryTerminateCall", ex);
            }
        }

        #endregion
    }
    #endregion
}
