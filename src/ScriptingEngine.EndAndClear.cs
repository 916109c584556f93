/*
 * Ends a queued call in two steps that run in order. BlockEnd marks the call as disconnected for
 * display. When an agent name is known, it also stores post-processing and last-call timestamps as
 * global properties, keyed by that name or number, then sets NextAction to Clear. BlockClear reads
 * the call's Status property back from the queue and branches on it, writing end-of-call record
 * fields and removing, terminating or reactivating the call as each status requires. Exceptions
 * from activating or terminating the PBX call are logged, so the clear step always reaches its
 * final NextAction.
 */
using System;

using IpPbxSrv;
using Gurock.SmartInspect;

namespace PriviTro
{
	public partial class ScriptingEngine
	{
		// BlockEnd
		// Sets call properties on call end and writes data into groups
		private void BlockEnd()
		{
			// Set call properties
			Queues.SetCallProperty(this.QueueID, this.CallID, "Status", "Disconnected");
			Queues.SetCallProperty(this.QueueID, this.CallID, "StatusDisplay", Language.StatusDisconnected);
			// The suffix shown after disconnect comes from ConnectedNameSuffixAfterDisconnect,
			// while BlockClear's Disconnected branch later writes ConnectedNameSuffix to a
			// separate property.
			Queues.SetCallProperty(this.QueueID, this.CallID, "StatusSuffix", this.ConnectedNameSuffixAfterDisconnect);
			Queues.SetCallProperty(this.QueueID, this.CallID, "StyleSheet", "ColorSetInactiveConnection");
			
			// Set last call time in global properties
			if (this.CurrentDestination != null && this.Parameters["ConnectedName"] != string.Empty && this.Parameters["ConnectedName"] != "no name found")
			{
				// Reached only with a current destination and a usable connected name; "no name
				// found" is treated like an empty name, so nothing is stored under that
				// placeholder key.
				LogString(true, string.Format("Setting last call time for {0} ({1}) to: {2}", this.Parameters["ConnectedName"], this.Parameters["ConnectedNumber"], DateTime.Now));
				LogString(true, string.Format("Setting postprocessing time for {0} ({1}) to: {2} seconds", this.Parameters["ConnectedName"], this.Parameters["ConnectedNumber"], this.CurrentDestination.PostProcessingTime));
				Global.SetGlobalProperty("GroupDelivery:PostProcessingTime:" + this.Parameters["ConnectedName"], this.CurrentDestination.PostProcessingTime);
				// PostProcessingEnd is now plus the destination's post-processing seconds: a call
				// ending at 12:00:00 with PostProcessingTime 30 stores 12:00:30. Each DateTime.Now
				// call reads the clock again, so the stored times can differ slightly.
				Global.SetGlobalProperty("GroupDelivery:PostProcessingEnd:" + this.Parameters["ConnectedName"], DateTime.Now.AddSeconds(this.CurrentDestination.PostProcessingTime));
				Global.SetGlobalProperty("GroupDelivery:LastCallTime:" + this.Parameters["ConnectedName"], DateTime.Now);
				// This key uses the connected number rather than the name, so it is tracked apart
				// from the three name-keyed entries above.
				Global.SetGlobalProperty("GroupDelivery:LongestWaiting:" + this.Parameters["ConnectedNumber"], DateTime.Now);

				// Records the start of post-processing in the group log, with the post-processing
				// seconds and the call ID.
				LoggingGroups.WriteLoggingEntry(String.Empty, this.Parameters["ConnectedName"], "postprocessing started", this.CurrentDestination.PostProcessingTime, this.CallID);
			}
			else
			{
				// Without a destination or name, no global property is written, so the agent's
				// post-processing and last-call entries keep their previous values.
				LogString(true, "Cannot set last call time, user name not found or empty");
			}
			
			// Queue removal, CDR fields and call termination are left to the Clear step. Status
			// was just set to Disconnected, so that step takes its Disconnected branch unless the
			// status changes in between.
			this.NextAction = Action.Clear;
		}

		// BlockClear
		// Removes call from queue and enables agents to get the next call
		private void BlockClear()
		{
			// A missing Status yields the empty string, which falls to the default branch and
			// removes the call.
			string Status = (string)Queues.GetCallProperty(QueueID, CallID, "Status", String.Empty);
			// Call length in whole seconds since StartTime; the double is truncated, so a start at
			// 10:00:00.0 and now 10:02:05.9 gives 125. A missing StartTime defaults to the current
			// time, giving 0.
			int CallSeconds = (int)DateTime.Now.Subtract((DateTime)Queues.GetCallProperty(QueueID, CallID, "StartTime", DateTime.Now)).TotalSeconds;
			LogString(String.Format("Call status: {0}", Status));

			switch (Status)
			{
				case "Disconnected":
					// Return values 44 and 70 only pick a different log message; the property
					// writes and removal below are the same in all three cases.
					if (this.ReturnValue == 44)
					{
						LogString(true, String.Format("Call {0} will be removed from queue {1}, queue size exceeded. Removing call from queue in {2} seconds", this.CallIdentifier, this.QueueIdentifier, this.Parameters["DisconnectTimeout"]));
					}
					else if (this.ReturnValue == 70)
					{
						LogString(true, String.Format("Call {0} will be removed from queue {1}, queue is closed. Removing call from queue in {2} seconds", this.CallIdentifier, this.QueueIdentifier, this.Parameters["DisconnectTimeout"]));
					}
					else
					{
						LogString(true, String.Format("Call {0} from queue {1} has been disconnected. Removing call from queue in {2} seconds", this.CallIdentifier, this.QueueIdentifier, this.Parameters["DisconnectTimeout"]));
					}
					
					// Stores the final connected name and suffix for display, next to the CDR end
					// date, the duration in CDRCustom2 and the final state.
					Queues.SetCallProperty(this.QueueID, this.CallID, "ConnectedName", this.Parameters["ConnectedName"]);
					Queues.SetCallProperty(this.QueueID, this.CallID, "ConnectedNameSuffix", this.ConnectedNameSuffix);
					Queues.SetCallProperty(this.QueueID, this.CallID, "StyleSheet", "ColorSetInactiveConnection");
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDREndDate", DateTime.Now);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRCustom2", CallSeconds);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "Disconnected");
					
					// Only the exact string "-1" removes the call here; any other timeout value
					// leaves the call in the queue as far as this method is concerned.
					if (this.Parameters["DisconnectTimeout"] == "-1") 
					{
						// No trace is wanted, remove call from queue directly 
						Queues.RemoveCallFromQueue(this.QueueID, this.CallID);
					}

					try 
					{ 
						// The call is reactivated only when the parameter is exactly "1" and the
						// PBX reports it as held, meaning any nonzero IsOnHold.
						if (this.Parameters["ActivateCallOnExit"] == "1" && this.PbxCall.IsOnHold != 0)
						{
							this.PbxCall.Activate();
						}
					} 
					catch (Exception exc)
					{
						// The exception is logged and swallowed so the trace check and NextAction
						// after the switch still run.
						Tracing.ScriptingEngine.LogException(this.CallID + ": QueueScriptingEngine::BlockClear", exc);
					}

					break;

				case "Aborted":
					// Aborted calls are terminated with normal call clearing whether or not they
					// stay in the queue.
					LogString(true, String.Format("Call {0} from queue {1} has been aborted. Removing call from queue in {2} seconds. Terminating call.", this.CallIdentifier, this.QueueIdentifier, this.Parameters["AbortTimeout"]));
					Queues.SetCallProperty(this.QueueID, this.CallID, "StyleSheet", "ColorSetInactiveConnection");
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDREndDate", DateTime.Now);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "Aborted");
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRCustom2", CallSeconds);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "Disconnected");

					// With AbortTimeout "-1" the call leaves the queue at once; the termination
					// below happens either way.
					if (this.Parameters["AbortTimeout"] == "-1") 
					{
						// No trace is wanted, remove call from queue directly 
						Queues.RemoveCallFromQueue(this.QueueID, this.CallID);
					}
					
					try {this.PbxCall.Terminate(PBXResult.PBXCallTermNormalCallClearing);} catch (Exception exc) {Tracing.ScriptingEngine.LogException(this.CallID + ": QueueScriptingEngine::BlockClear", exc);}
					break;

				case "Voicemail":
					LogString(true, String.Format("Call {0} from queue {1} has been connected to voicemail. Removing call from queue in {2} seconds. Terminating call.", this.CallIdentifier, this.QueueIdentifier, this.Parameters["VoicemailTimeout"]));
					// Status is rewritten to VoicemailFinished and the suffix cleared, so a later
					// read of this call's status no longer matches the Voicemail case.
					Queues.SetCallProperty(this.QueueID, this.CallID, "Status", "VoicemailFinished");
					Queues.SetCallProperty(this.QueueID, this.CallID, "StatusSuffix", "");
					Queues.SetCallProperty(this.QueueID, this.CallID, "ConnectedName", this.Parameters["ConnectedName"]);
					Queues.SetCallProperty(this.QueueID, this.CallID, "StyleSheet", "ColorSetInactiveConnection");
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "VoicemailFinished");
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDREndDate", DateTime.Now);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRCustom2", CallSeconds);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "Disconnected");

					if (this.Parameters["VoicemailTimeout"] == "-1")
					{
						Queues.RemoveCallFromQueue(this.QueueID, this.CallID);
					}
					
					try {this.PbxCall.Terminate(PBXResult.PBXCallTermNormalCallClearing);} catch (Exception exc) {Tracing.ScriptingEngine.LogException(this.CallID + ": QueueScriptingEngine::BlockClear", exc);}
					break;

				case "Callback requested":
				// Both spellings share one branch. The call is never removed from the queue here,
				// so its entry remains, while the PBX call itself is terminated.
				case "Callback":
					LogString(true, String.Format("Call {0} from queue {1} has requested a callback. Leave call in queue. Terminating call", this.CallIdentifier, this.QueueIdentifier));
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDREndDate", DateTime.Now);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRCustom2", CallSeconds);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "Disconnected");
					try {this.PbxCall.Terminate(PBXResult.PBXCallTermNormalCallClearing);} catch (Exception exc) {Tracing.ScriptingEngine.LogException(this.CallID + ": QueueScriptingEngine::BlockClear", exc);}
					break;

				case "Cancelled":
					LogString(true, String.Format("Call {0} will be removed from queue {1}. Terminating call.", this.CallIdentifier, this.QueueIdentifier));
					Queues.SetCallProperty(this.QueueID, this.CallID, "StyleSheet", "ColorSetInactiveConnection");
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDREndDate", DateTime.Now);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRCustom2", CallSeconds);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "Disconnected");
					// Cancelled calls are removed without consulting any timeout parameter.
					Queues.RemoveCallFromQueue(this.QueueID, this.CallID);
					try {this.PbxCall.Terminate(PBXResult.PBXCallTermNormalCallClearing);} catch (Exception exc) {Tracing.ScriptingEngine.LogException(this.CallID + ": QueueScriptingEngine::BlockClear", exc);}
					break;

				// Lost calls get CDR fields and optional removal, but their PBX call is not
				// terminated.
				case "Lost":
					LogString(true, String.Format("Call {0} from queue {1} has been lost. Removing call from queue in {2} seconds", this.CallIdentifier, this.QueueIdentifier, this.Parameters["LostTimeout"]));
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDREndDate", DateTime.Now);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "Lost");
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRCustom2", CallSeconds);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "Disconnected");

					if (this.Parameters["LostTimeout"] == "-1")
					{
						// No trace is wanted, remove call from queue directly 
						Queues.RemoveCallFromQueue(this.QueueID, this.CallID);
					}
					
					break;

				default:
					// Any other status, including an empty one, is cleaned up like a cancelled
					// call except that the PBX call is not terminated.
					LogString(true, String.Format("Call {0} will be removed from queue {1}, unexpexted state.", this.CallIdentifier, this.QueueIdentifier));
					Queues.SetCallProperty(this.QueueID, this.CallID, "StyleSheet", "ColorSetInactiveConnection");
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDREndDate", DateTime.Now);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRCustom2", CallSeconds);
					Queues.SetCallProperty(this.QueueID, this.CallID, "CDRState", "Disconnected");
					Queues.RemoveCallFromQueue(this.QueueID, this.CallID);
					break;
			}

			// Both checks are plain string comparisons: a trace is sent unless SendTraceOnEnd is
			// "0" or SendTraceOnError is "Done".
			if (this.Parameters["SendTraceOnEnd"] != "0" && this.Parameters["SendTraceOnError"] != "Done")
			{
				this.SendTrace();
			}
			
			// Every branch, including ones where activating or terminating the PBX call threw,
			// leads here to Finished.
			this.NextAction = Action.Finished;
		}
	}
}
