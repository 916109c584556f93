/*
 * Drives one caller through a call queue, one pass at a time, until the call is connected, leaves
 * the queue or is cleared. Each pass can first hand control to a custom delivery handler through
 * the EventInterruptOrFinished and EventProceed events. It then rebuilds destinations and media
 * lists from the Parameters dictionary when flagged, refreshes the call's queue properties and
 * tests the exit conditions. Next it picks a destination by the delivery mode, tries ConnectToEx,
 * and plays a welcome, a periodic announcement or a selection menu before sleeping. State that
 * must outlive a pass sits in locals and in members such as Destinations, DestinationSets,
 * CurrentDestination, ParametersChanged and ParametersLocked, while the rotary position, last
 * agent mappings and longest-waiting stamps live in Global properties shared with other calls.
 */
using Gurock.SmartInspect;
using IpPbxCDSClientLib;
using IpPbxSrv;
using SWConfigDataClientLib.Proxies.Files;
using SWConfigDataClientLib.Proxies.GlobalConfig;
using System;
using System.Collections.Generic;
using System.IO;
using PriviTro;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

using Globals = PriviTro.Globals;

namespace PriviTro
{
	public partial class ScriptingEngine
	{
		/// <summary>
		/// Runs one queued call from entry until it is delivered, leaves the queue or is cleared.
		/// Every exit sets ReturnValue and NextAction before returning. The loop itself repeats
		/// only while NextAction is not End, Clear or Finished.
		/// </summary>
		private void BlockProcessCall()
		{
			// Fallback ring time for a destination whose own timeout field is zero or unparsable.
			// It is also the ring time for pickup and last agent destinations. A destination with
			// no timeout field at all gets the raw ConnectTime parse, or 15, instead of this
			// value.
			int connectTime;
			// Added to the queue time after a failed attempt to give nextDeliveryTime, so the next
			// standard or instant delivery waits this long. The raw HoldTime string is tested
			// separately at the end of each pass, where "-1" removes the sleep between passes.
			int holdTime;
			// Interval between periodic announcements. A value of 0 stops announcements from being
			// scheduled and from playing, even when AnnouncementFile names files.
			int announcementTimeout;
			// Interval between selection menus. A value of 0 stops menus from being scheduled and
			// also blocks the before- and after-first-connect menus, because the menu block
			// requires a nonzero value.
			int selectionTimeout;
			// Passed to GetDtmfInput as the wait for a key after the menu audio. It is also added
			// to each selection file's length when the dead-call trigger is computed.
			int selectionDtmfTimeout;
			// Queue time at which the call leaves with return value 47 and the Escalation action.
			// A value of 0 disables escalation.
			int escalationTimeout;
			// Queue time at which the call leaves for queue voicemail with return value 46. It is
			// also the default threshold for Time-mode destinations and color sets that give none.
			int callTimeout;
			// Default threshold for Size-mode destinations whose third field is missing,
			// unparsable or zero. It is compared against the number of calls in the queue.
			int queueSize;
			// Seconds a stored caller-to-agent or caller-to-employee mapping stays valid after a
			// successful connect. The expiry is written next to the mapping in the Global store.
			int lastAgentExpirationTimeout;
			// A value of -1 means no start point has been recorded for the current rotary pass. It
			// is reset to -1 whenever the custom delivery function flags a changed forwarding
			// destination.
			int rotaryStartIndex = -1;
			// A value of -1 means no start point has been recorded for the current sequential
			// pass. Like the rotary start index, it is reset when the forwarding destination is
			// flagged as changed.
			int sequentialStartIndex = -1;
			// The timed action due next, either an announcement or a selection menu, or None. It
			// is compared with queueTime near the end of each pass and rescheduled after each
			// action runs.
			ActionType nextActionType = ActionType.None;
			// Queue time at which nextActionType becomes due. Only this first assignment uses a
			// raw timeout, because the queue time starts near zero. Every later assignment adds
			// the timeout to the queue time just read.
			int nextActionTime = 0;
			// This is the largest of all destination delivery timeouts, welcome lengths,
			// announcement lengths and selection lengths, plus a margin added later. It is written
			// to the call as DeadCallTriggerTimeout.
			int deadCallTriggerTimeout = 0;
			// A value of 9 means no destination has been checked yet. Of the results
			// CheckLogonState returns, only 2 leads to a delivery.
			int logonState = 9;
			// When CustomDelivery is "1", the handler is called only while this is true. It is
			// cleared after the handler returns and set again at the end of the pass, so the
			// handler runs at most once per pass.
			bool callCustomDelivery = true;
			// Forces a destination rebuild on the next check, independent of the 10-second
			// refresh. It starts true so the first pass builds the list, and it is set again when
			// the handler changes ForwardingDestination.
			bool updateDestinations = true;
			// True only on the first pass. That pass checks logon states and may exit through the
			// logged-off path, but it never connects the call.
			bool initialDelivery = true;
			// Remote servers are parsed on the first pass only. Nothing in this method sets this
			// back to true, so handler changes to RemoteServers are not picked up here.
			bool updateRemoteServers = true;
			// Gates the hold music block. It starts true and is set true again when the handler
			// reports a HoldMusic change.
			bool updateHoldMusic = true;
			// Gates the rebuild of the welcome, announcement, selection and color lists, the
			// DeadCallTriggerTimeout write and a disconnect check. It is set again by handler
			// changes to any of those parameters.
			bool updateAnnouncements = true;
			// Decides whether this pass makes a connect attempt. Several checks in sequence can
			// turn it on or off again before the attempt.
			bool deliver = false;
			// False during the first pass only. The after-first-connect selection menu waits for
			// it, so that menu appears on the second pass at the earliest.
			bool afterFirstLoop = false;
			// MinValue makes the first 10-second test succeed at once. Resetting it to MinValue
			// later has the same effect on the next pass.
			DateTime lastDestinationUpdate = DateTime.MinValue;
			// Replaced by the first entry of ForwardingDestination on every rebuild. An unknown
			// mode name leaves the previous value in place.
			DeliveryModes deliveryMode = DeliveryModes.Simple;
			// Filled by CheckLogonState through its ref parameter. Before dialing, element 0 is
			// read for the "Empty" and "Not set" markers, and any other content is joined with ';'
			// to form the dial string.
			List<string> alternativeNumbers = new List<string>();

			// Each unparsable timing parameter falls back to a fixed default. The same defaults
			// are reapplied when the custom delivery function changes the parameter.
			if (!int.TryParse(Parameters["ConnectTime"], out connectTime))
			{
				connectTime = 5;
			}
			if (!int.TryParse(Parameters["HoldTime"], out holdTime))
			{
				holdTime = 5;
			}
			if (!int.TryParse(Parameters["AnnouncementTimeout"], out announcementTimeout))
			{
				announcementTimeout = 0;
			}
			if (!int.TryParse(Parameters["SelectionTimeout"], out selectionTimeout))
			{
				selectionTimeout = 0;
			}
			if (!int.TryParse(Parameters["SelectionDTMFTimeout"], out selectionDtmfTimeout))
			{
				selectionDtmfTimeout = 3;
			}
			if (!int.TryParse(Parameters["EscalationTimeout"], out escalationTimeout))
			{
				escalationTimeout = 0;
			}
			if (!int.TryParse(Parameters["CallTimeout"], out callTimeout))
			{
				callTimeout = 3600;
			}
			if (!int.TryParse(Parameters["Size"], out queueSize))
			{
				queueSize = 100;
			}
			if (!int.TryParse(Parameters["LastAgentDeliveryExpirationTimeout"], out lastAgentExpirationTimeout))
			{
				lastAgentExpirationTimeout = 3600;
			}
			// The first scheduled action uses the raw timeout as an absolute queue time. Every
			// later schedule adds the timeout to the current queue time instead.
			if (Parameters["AnnouncementFile"] != "0" && announcementTimeout != 0)
			{
				// Example: AnnouncementFile "news.wav" with AnnouncementTimeout 30 schedules the
				// first announcement at queue time 30. The announcement takes precedence over a
				// configured selection.
				nextActionType = ActionType.Announcement;
				nextActionTime = announcementTimeout;
			}
			else if (Parameters["AnnouncementFile"] == "0" || announcementTimeout == 0)
			{
				// Reached when no announcement is configured or its timeout is 0. Example:
				// SelectionFile "menu.wav" with SelectionTimeout 20 schedules a menu at queue time
				// 20. If neither is configured, nextActionType keeps its initial None.
				if (Parameters["SelectionFile"] != "0" && selectionTimeout != 0)
				{
					nextActionType = ActionType.Selection;
					nextActionTime = selectionTimeout;
				}
				else if (Parameters["SelectionFile"] == "0" && selectionTimeout == 0 && Parameters["AnnouncementFile"] == "0" && announcementTimeout == 0)
				{
					nextActionType = ActionType.None;
				}
			}
			// Seconds the call has spent in the queue, read from the call's "Duration" property.
			// The last value is passed as the default argument on every read.
			int queueTime = 0;
			// Receives the queue size from GetQueueAttributes. It is not read afterwards in this
			// method.
			int queueSizeProperty = 0;
			// The call's place in the queue. Position 1 is the head, which standard delivery
			// requires, and 0 is treated as an error.
			int position = 0;
			int callsInQueue = 0;
			// Index into AnnouncementFiles of the next periodic announcement. It advances after
			// each announcement turn and wraps according to AnnouncementRepeat.
			int announcementIndex = 0;
			// Standard and instant delivery wait until queueTime reaches this value. It starts at
			// 0, so the first eligible pass may deliver, and failed attempts push it forward.
			int nextDeliveryTime = 0;
			// Start position of the next sequential scan. It survives across passes, so each pass
			// continues after the last destination checked.
			int sequentialIndex = 0;
			// Loaded from the shared Global rotary counter on every rotary selection. It is not
			// kept between passes.
			int rotaryIndex = 0;
			LogString(string.Format("List event timing and status information (Initial) for call {0}", QueueIdentifier));
			// The caller's name, canonical number and device type are copied into Parameters and
			// the queue's call properties before the loop. The same refresh happens at the head
			// and end of every pass, so the handler and queue displays always see current caller
			// data.
			queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
			Parameters["CallerName"] = PbxCall.CallingPartyName;
			Parameters["CallerNumber"] = PbxScript.ConvertToCanonical(PbxCall.CallingPartyNumber);
			Parameters["CallingDeviceType"] = PbxCall.CallingDeviceType;
			Queues.SetCallProperty(QueueID, CallID, "CallerName", Parameters["CallerName"]);
			Queues.SetCallProperty(QueueID, CallID, "CallerNumber", Parameters["CallerNumber"]);
			LogString(true, string.Format("Queue time: {0} Position: {1} Next action: {2} Next action timeout: {3} Welcome before connect: {4} Selection before connect: {5} Selection after connect: {6}", queueTime, position, nextActionType, nextActionTime, Parameters["PlayWelcomeBeforeConnect"], Parameters["SelectionBeforeFirstConnect"], Parameters["SelectionAfterFirstConnect"]));
			LogString(true, string.Format("Caller name: {0} Caller number: {1} Calling device: {2}", Parameters["CallerName"], Parameters["CallerNumber"], Parameters["CallingDeviceType"]));
			// One iteration is one pass: custom handler, list rebuilds, status refresh, exit
			// checks, delivery attempt, welcome, announcement or selection, then sleep. Exits
			// happen through return statements inside the body.
			do
			{
				if (Parameters["CustomDelivery"] == "1")
				{
					if (callCustomDelivery)
					{
						LogString("Custom delivery mode, calling custom delivery function");
						// Cleared before signalling, so that when the handler returns the set
						// contains only the names it changed during this call.
						ParametersChanged.Clear();
						// EventType is set before the event is signalled, so the waiting side sees
						// CustomAction when it wakes.
						EventType = HookSignaling.CustomAction;
						EventInterruptOrFinished.Set();
						// Start time used below to decide whether the wait ended by timeout.
						DateTime customDeliveryStart = DateTime.Now;
						// Signals the custom delivery handler and waits up to 25 seconds for it to
						// answer.
						EventProceed.WaitOne(new TimeSpan(0, 0, 0, 25), false);
						// The elapsed time is measured rather than using the WaitOne result.
						// Anything over 24 seconds is logged as a timeout.
						if (DateTime.Now.Subtract(customDeliveryStart).TotalSeconds > 24)
						{
							LogList(true, "Custom delivery mode, custom delivery function returned with timeout!!!", ParametersChanged);
						}
						else
						{
							Dictionary<string, string> changedParameters = new Dictionary<string, string>();
							// Copies each changed name with its current value into a dictionary,
							// only for logging.
							foreach (string changedParameter in ParametersChanged)
							{
								// A changed parameter that no longer exists is listed with an
								// empty value.
								changedParameters[changedParameter] = (Parameters.ContainsKey(changedParameter) ? Parameters[changedParameter] : string.Empty);
							}
							LogDictionary(true, "Custom delivery mode, custom delivery function returned, list changed parameters", changedParameters, Color.LightSteelBlue);
						}
						// The caller may have hung up while the custom function was running. In
						// that case the method stops here.
						if (CheckSituationAndSendMail(true, MailNotifications.Disconnect, null))
						{
							return;
						}
						// Each recognised name below is turned into an update flag and then
						// removed from ParametersChanged. Names still present afterwards are read
						// by later checks in this pass.
						if (ParametersChanged.Contains("ForwardingDestination"))
						{
							// Sequence progress is reset only when the handler explicitly sets
							// ForwardingDestinationChanged. A plain edit only forces the
							// destination list to be rebuilt.
							if (Parameters["ForwardingDestinationChanged"] == "1")
							{
								// Clearing SequenceCompleted and both start indices restarts the
								// Adv6/Adv7 completion detection for sequential and rotary modes.
								// It also lets delivery proceed again if a previous sequence had
								// blocked it.
								Parameters["SequenceCompleted"] = "0";
								Parameters["ForwardingDestinationChanged"] = "0";
								sequentialStartIndex = -1;
								rotaryStartIndex = -1;
							}
							ParametersChanged.Remove("ForwardingDestination");
							// Forces the rebuild on this same pass, before any delivery is tried.
							updateDestinations = true;
							// Setting the last update to MinValue makes the next rebuild count as
							// a full refresh.
							lastDestinationUpdate = DateTime.MinValue;
						}
						if (ParametersChanged.Contains("AnnouncementWelcome"))
						{
							// Welcome, announcement and selection changes all trigger the same
							// rebuild, because the rebuild also recomputes the dead-call trigger
							// from the file lengths.
							ParametersChanged.Remove("AnnouncementWelcome");
							updateAnnouncements = true;
						}
						if (ParametersChanged.Contains("AnnouncementFile"))
						{
							ParametersChanged.Remove("AnnouncementFile");
							updateAnnouncements = true;
						}
						if (ParametersChanged.Contains("SelectionFile"))
						{
							ParametersChanged.Remove("SelectionFile");
							updateAnnouncements = true;
						}
						// HoldMusic is deliberately left in ParametersChanged here. It is removed
						// only after the hold-music reactivation check further down.
						if (ParametersChanged.Contains("HoldMusic"))
						{
							// Because updateHoldMusic never goes back to false in this method,
							// setting it here mainly matters if it was never set. The name itself
							// stays in ParametersChanged until the reactivation check after
							// delivery.
							updateHoldMusic = true;
						}
						if (ParametersChanged.Contains("ColorSchema"))
						{
							ParametersChanged.Remove("ColorSchema");
							updateAnnouncements = true;
						}
						// The timing names are not removed from ParametersChanged. The
						// rescheduling test below reads AnnouncementTimeout and SelectionTimeout
						// again. An unparsable new value falls back to the same default used at
						// the start.
						if (ParametersChanged.Contains("ConnectTime"))
						{
							if (!int.TryParse(Parameters["ConnectTime"], out connectTime))
							{
								connectTime = 5;
							}
						}
						if (ParametersChanged.Contains("HoldTime"))
						{
							if (!int.TryParse(Parameters["HoldTime"], out holdTime))
							{
								holdTime = 5;
							}
						}
						if (ParametersChanged.Contains("AnnouncementTimeout"))
						{
							if (!int.TryParse(Parameters["AnnouncementTimeout"], out announcementTimeout))
							{
								announcementTimeout = 0;
							}
						}
						if (ParametersChanged.Contains("SelectionTimeout"))
						{
							if (!int.TryParse(Parameters["SelectionTimeout"], out selectionTimeout))
							{
								selectionTimeout = 0;
							}
						}
						if (ParametersChanged.Contains("SelectionDTMFTimeout"))
						{
							if (!int.TryParse(Parameters["SelectionDTMFTimeout"], out selectionDtmfTimeout))
							{
								selectionDtmfTimeout = 3;
							}
						}
						if (ParametersChanged.Contains("EscalationTimeout"))
						{
							if (!int.TryParse(Parameters["EscalationTimeout"], out escalationTimeout))
							{
								escalationTimeout = 0;
							}
						}
						if (ParametersChanged.Contains("CallTimeout"))
						{
							if (!int.TryParse(Parameters["CallTimeout"], out callTimeout))
							{
								callTimeout = 3600;
							}
						}
						if (ParametersChanged.Contains("LastAgentDeliveryExpirationTimeout"))
						{
							if (!int.TryParse(Parameters["LastAgentDeliveryExpirationTimeout"], out lastAgentExpirationTimeout))
							{
								lastAgentExpirationTimeout = 3600;
							}
						}
						// When either timeout changes, the next action is rescheduled relative to
						// the current queue time. Announcement is preferred unless a selection is
						// already pending.
						if (ParametersChanged.Contains("AnnouncementTimeout") || ParametersChanged.Contains("SelectionTimeout"))
						{
							// The queue time is refreshed so the new schedule counts from now.
							// Example: at queue time 50 with a new SelectionTimeout of 20, a menu
							// is due at 70.
							queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
							// Trace with both actions configured: a pending Announcement or None
							// becomes a Selection at queueTime + selectionTimeout, and a pending
							// Selection becomes an Announcement at queueTime +
							// announcementTimeout.
							if (Parameters["SelectionFile"] == "0" || selectionTimeout == 0 || (nextActionType != ActionType.Announcement && nextActionType != ActionType.None))
							{
								// Trace with only the announcement configured: a pending None
								// becomes an Announcement. An already pending Announcement falls
								// into the inner branch, so its old nextActionTime is kept.
								if (Parameters["AnnouncementFile"] == "0" || announcementTimeout == 0 || (nextActionType != ActionType.Selection && nextActionType != ActionType.None))
								{
									if (Parameters["SelectionFile"] == "0" && selectionTimeout == 0 && Parameters["AnnouncementFile"] == "0" && announcementTimeout == 0)
									{
										nextActionType = ActionType.None;
									}
								}
								else
								{
									nextActionType = ActionType.Announcement;
									nextActionTime = queueTime + announcementTimeout;
								}
							}
							else
							{
								nextActionType = ActionType.Selection;
								nextActionTime = queueTime + selectionTimeout;
							}
						}
						// EventType is reset so the signalling state does not stay at CustomAction
						// once the handler's results are processed.
						EventType = HookSignaling.Unknown;
						callCustomDelivery = false;
					}
				}
				// Destinations are rebuilt when forced, and at least every 10 seconds. This lets
				// group membership changes take effect while the call waits.
				if (updateDestinations || DateTime.Now.Subtract(lastDestinationUpdate).TotalSeconds >= 10)
				{
					// The wording distinguishes a timed refresh from a forced one. Only the timed
					// refresh restarts the 10-second window.
					if (DateTime.Now.Subtract(lastDestinationUpdate).TotalSeconds >= 10)
					{
						LogString(string.Format("Updates possible destinations for {0}", QueueIdentifier));
						// The refresh time is stamped only on the timed path. A forced rebuild
						// within the 10-second window does not delay the next timed refresh.
						lastDestinationUpdate = DateTime.Now;
					}
					else
					{
						LogString(string.Format("List possible destinations for {0}", QueueIdentifier));
					}
					LogString(true, string.Format("ForwardingDestination: {0}", Parameters["ForwardingDestination"]));
					// Starts false on every rebuild and is set only by the mode entry.
					// Per-destination ResolveGroupNumber values override it.
					bool resolveGroups = false;
					// Both lists are emptied and rebuilt from scratch. CurrentDestination may
					// still refer to an object from the previous build until a new selection
					// replaces it.
					Destinations.Clear();
					DestinationSets.Clear();
					// Counts entries including the mode entry, so the first destination entry gets
					// set number 1. Because the first entry is always read as the mode, a string
					// that starts directly with a number loses that number.
					int destinationCounter = 0;
					// The first '|' entry names the delivery mode and every later entry is one
					// destination set. For example, "rotary|200,20|300s,15,5" gives Rotary mode,
					// set 1 = 200 with a 20 s timeout, and set 2 = 300 with Strict checking, a 15
					// s timeout and a threshold of 5.
					string[] forwardingEntries = Parameters["ForwardingDestination"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < forwardingEntries.Length; i++)
					{
						// Reset for each entry, so a ResolveGroupNumber setting applies only to
						// the destination in whose brackets it appears.
						TriState resolveGroupNumber = TriState.NotSet;
						destinationCounter++;
						if (destinationCounter == 1)
						{
							// Mode names are matched in lower case. An unknown mode keeps the
							// previous value, which starts as Simple.
							switch (forwardingEntries[i].ToLower())
							{
								case "simple":
									{
										LogString(true, "Delivery mode: Single destination (Simple)");
										deliveryMode = DeliveryModes.Simple;
										break;
									}
								case "time":
									{
										LogString(true, "Delivery mode: Multiple destinations (Time strict order)");
										deliveryMode = DeliveryModes.Time;
										break;
									}
								case "timeadv1":
									{
										LogString(true, "Delivery mode: Multiple destinations (Time advanced / don't skip busy)");
										deliveryMode = DeliveryModes.TimeAdv1;
										break;
									}
								case "timeadv2":
									{
										LogString(true, "Delivery mode: Multiple destinations (Time advanced / skip busy)");
										deliveryMode = DeliveryModes.TimeAdv2;
										break;
									}
								case "size":
									{
										LogString(true, "Delivery mode: Multiple destinations (Size strict order)");
										deliveryMode = DeliveryModes.Size;
										break;
									}
								case "sizeadv1":
									{
										LogString(true, "Delivery mode: Multiple destinations (Size advanced / don't skip busy)");
										deliveryMode = DeliveryModes.SizeAdv1;
										break;
									}
								case "sizeadv2":
									{
										LogString(true, "Delivery mode: Multiple destinations (Size advanced / skip busy)");
										deliveryMode = DeliveryModes.SizeAdv2;
										break;
									}
								// Both spellings select the same mode.
								case "preferred":
								case "prefered":
									{
										LogString(true, "Delivery mode: Multiple destinations (Preferred)");
										deliveryMode = DeliveryModes.Preferred;
										break;
									}
								case "longestwaiting":
									{
										LogString(true, "Delivery mode: Single destination (Longest waiting)");
										deliveryMode = DeliveryModes.LongestWaiting;
										// Only some modes expand group numbers into their members
										// by default. A per-destination ResolveGroupNumber setting
										// overrides this.
										resolveGroups = true;
										break;
									}
								case "sequential":
									{
										LogString(true, "Delivery mode: Multiple destinations (Sequential)");
										deliveryMode = DeliveryModes.Sequential;
										resolveGroups = true;
										break;
									}
								case "sequentialadv1":
									{
										LogString(true, "Delivery mode: Multiple destinations (Sequential advanced / without group resolution)");
										deliveryMode = DeliveryModes.SequentialAdv1;
										break;
									}
								case "sequentialadv2":
									{
										LogString(true, "Delivery mode: Multiple destinations (Sequential advanced / only one sequence)");
										deliveryMode = DeliveryModes.SequentialAdv2;
										resolveGroups = true;
										break;
									}
								case "sequentialadv3":
									{
										LogString(true, "Delivery mode: Multiple destinations (Sequential advanced / only one sequence without group resolution)");
										deliveryMode = DeliveryModes.SequentialAdv3;
										break;
									}
								case "sequentialadv4":
									{
										LogString(true, "Delivery mode: Multiple destinations (Sequential advanced / exit after one sequence)");
										deliveryMode = DeliveryModes.SequentialAdv4;
										resolveGroups = true;
										break;
									}
								case "sequentialadv5":
									{
										LogString(true, "Delivery mode: Multiple destinations (Sequential advanced / exit after one sequence without group resolution)");
										deliveryMode = DeliveryModes.SequentialAdv5;
										break;
									}
								case "sequentialadv6":
									{
										LogString(true, "Delivery mode: Multiple destinations (Sequential advanced / set 'SequenceCompleted' parameter after one sequence)");
										deliveryMode = DeliveryModes.SequentialAdv6;
										resolveGroups = true;
										break;
									}
								case "sequentialadv7":
									{
										LogString(true, "Delivery mode: Multiple destinations (Sequential advanced / set 'SequenceCompleted' parameter after one sequence without group resolution)");
										deliveryMode = DeliveryModes.SequentialAdv7;
										break;
									}
								case "rotary":
									{
										LogString(true, "Delivery mode: Multiple destinations (Rotary)");
										deliveryMode = DeliveryModes.Rotary;
										resolveGroups = true;
										break;
									}
								case "rotaryadv1":
									{
										LogString(true, "Delivery mode: Multiple destinations (Rotary advanced / without group resolution)");
										deliveryMode = DeliveryModes.RotaryAdv1;
										break;
									}
								case "rotaryadv6":
									{
										LogString(true, "Delivery mode: Multiple destinations (Rotary advanced / set 'SequenceFinished' parameter after one sequence)");
										deliveryMode = DeliveryModes.RotaryAdv7;
										resolveGroups = true;
										break;
									}
								case "rotaryadv7":
									{
										LogString(true, "Delivery mode: Multiple destinations (Rotary advanced / set 'SequenceFinished' parameter after one sequence without group resolution)");
										deliveryMode = DeliveryModes.RotaryAdv7;
										break;
									}
								case "random":
									{
										LogString(true, "Delivery mode: Multiple destinations (Random)");
										deliveryMode = DeliveryModes.Random;
										resolveGroups = true;
										break;
									}
								case "randomadv1":
									{
										LogString(true, "Delivery mode: Multiple destinations (Random / without group resolution)");
										deliveryMode = DeliveryModes.RandomAdv1;
										break;
									}
								default:
									{
										break;
									}
							}
						}
						else
						{
							// Built field by field from one '|' entry. In the bracket text, later
							// keys overwrite earlier ones.
							Destination destination = new Destination();
							destination.Alerting = AlertingType.All;
							// This 15 is only a starting value. A timeout field, or connectTime
							// when the field is zero, replaces it below.
							if (!int.TryParse(Parameters["ConnectTime"], out destination.DeliveryTimeout))
							{
								destination.DeliveryTimeout = 15;
							}
							// This is the per-destination state checking default. Bracket
							// parameters and number suffixes may override it.
							destination.StateChecking = (Parameters["StrictLogonStateChecking"] == "1" ? StateCheckingModes.Strict : StateCheckingModes.Device);
							// Field 0 is the number with optional bracket text and state suffix,
							// field 1 the ring timeout and field 2 the threshold. Extra fields are
							// ignored.
							string[] destinationFields = forwardingEntries[i].Split(new char[] { ',' });
							// Supplementary parameters sit in brackets after the number, separated
							// by ';'. Example:
							// "201[Alert=FreeOnly;Device=Mobile;StateChecking=Strict]". The
							// bracket text is removed from the number.
							if (destinationFields[0].Contains("[") && destinationFields[0].Contains("]"))
							{
								// Only the first '[' and first ']' are used. Example:
								// "201[Alert=FreeOnly]" gives openIndex 3 and closeIndex 18, so
								// Substring returns "[Alert=FreeOnly", the brackets are stripped
								// to "Alert=FreeOnly" and the number becomes "201".
								int openIndex = destinationFields[0].IndexOf("[");
								int closeIndex = destinationFields[0].IndexOf("]");
								string supplementary = destinationFields[0].Substring(openIndex, closeIndex - openIndex);
								supplementary = supplementary.Replace("[", "");
								supplementary = supplementary.Replace("]", "");
								destinationFields[0] = destinationFields[0].Replace("[" + supplementary + "]", "");
								destination.SupplementaryParameters = supplementary;
								string[] supplementaryEntries = supplementary.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
								for (int j = 0; j < supplementaryEntries.Length; j++)
								{
									// A value that itself contains '=' splits into more than two
									// parts and the whole entry is skipped.
									string[] keyValue = supplementaryEntries[j].Split(new char[] { '=' });
									// Entries that are not exactly key=value are ignored. Keys are
									// case-sensitive, while values are compared
									// case-insensitively.
									if (keyValue.Length == 2)
									{
										string key = keyValue[0];
										if (key != null)
										{
											// The nested negations act as a switch on the key:
											// Alert, Device, PostProcessingTime, AutoLogOff,
											// StateChecking and ResolveGroupNumber. Any other key,
											// or an unrecognised value, leaves the destination
											// unchanged.
											if (!(key == "Alert"))
											{
												if (!(key == "Device"))
												{
													if (!(key == "PostProcessingTime"))
													{
														if (!(key == "AutoLogOff"))
														{
															if (!(key == "StateChecking"))
															{
																if (key == "ResolveGroupNumber")
																{
																	// Any value other than Yes or No leaves the mode
																	// default in force.
																	if (keyValue[1].Equals("Yes", StringComparison.OrdinalIgnoreCase))
																	{
																		resolveGroupNumber = TriState.True;
																	}
																	if (keyValue[1].Equals("No", StringComparison.OrdinalIgnoreCase))
																	{
																		resolveGroupNumber = TriState.False;
																	}
																}
															}
															else if (keyValue[1].Equals("Strict", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Strict;
															}
															else if (keyValue[1].Equals("Device", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Device;
															}
															else if (keyValue[1].Equals("Always", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Always;
															}
															else if (keyValue[1].Equals("Remote1", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Remote1;
															}
															else if (keyValue[1].Equals("Remote2", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Remote2;
															}
															else if (keyValue[1].Equals("Remote3", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Remote3;
															}
															else if (keyValue[1].Equals("Remote4", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Remote4;
															}
															else if (keyValue[1].Equals("Remote5", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Remote5;
															}
															else if (keyValue[1].Equals("Remote6", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Remote6;
															}
															else if (keyValue[1].Equals("Remote7", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Remote7;
															}
															else if (keyValue[1].Equals("Remote8", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Remote8;
															}
															else if (keyValue[1].Equals("Remote9", StringComparison.OrdinalIgnoreCase))
															{
																destination.StateChecking = StateCheckingModes.Remote9;
															}
														}
														else if (keyValue[1].Equals("DoNotLogOff", StringComparison.OrdinalIgnoreCase))
														{
															destination.AutoLogOff = AutoLogOffModes.DoNotLogOff;
														}
														else if (keyValue[1].Equals("LogOffOnTimeOut", StringComparison.OrdinalIgnoreCase))
														{
															destination.AutoLogOff = AutoLogOffModes.LogOffOnTimeOut;
														}
														else if (keyValue[1].Equals("LogOffOnNotLoggedIn", StringComparison.OrdinalIgnoreCase))
														{
															destination.AutoLogOff = AutoLogOffModes.LogOffOnNotLoggedIn;
														}
														else if (keyValue[1].Equals("LogOffOn1TimeOuts", StringComparison.OrdinalIgnoreCase))
														{
															destination.AutoLogOff = AutoLogOffModes.LogOffOn1TimeOuts;
														}
														else if (keyValue[1].Equals("LogOffOn2TimeOuts", StringComparison.OrdinalIgnoreCase))
														{
															destination.AutoLogOff = AutoLogOffModes.LogOffOn2TimeOuts;
														}
														else if (keyValue[1].Equals("LogOffOn3TimeOuts", StringComparison.OrdinalIgnoreCase))
														{
															destination.AutoLogOff = AutoLogOffModes.LogOffOn3TimeOuts;
														}
														else if (keyValue[1].Equals("LogOffOn4TimeOuts", StringComparison.OrdinalIgnoreCase))
														{
															destination.AutoLogOff = AutoLogOffModes.LogOffOn4TimeOuts;
														}
														else if (keyValue[1].Equals("LogOffOn5TimeOuts", StringComparison.OrdinalIgnoreCase))
														{
															destination.AutoLogOff = AutoLogOffModes.LogOffOn5TimeOuts;
														}
													}
													else
													{
														// An unparsable post-processing time becomes 0. Any
														// PostProcessingTime entry, even 0, switches
														// alerting from All to FreeOnly.
														if (!int.TryParse(keyValue[1], out destination.PostProcessingTime))
														{
															destination.PostProcessingTime = 0;
														}
														// Bracket order matters.
														// "Alert=FreeAndBusy;PostProcessingTime=30" keeps
														// FreeAndBusy. "PostProcessingTime=30;Alert=All"
														// ends with All, because the later Alert entry
														// overwrites FreeOnly.
														if (destination.Alerting == AlertingType.All)
														{
															destination.Alerting = AlertingType.FreeOnly;
														}
													}
												}
												else
												{
													// A Device entry replaces any device mask with the
													// types it names. Names are found by substring, so
													// "SIPGateway" also sets Gateway.
													destination.DestinationDevices = 0;
													// Each device name found adds its flag, so
													// "Mobile+SoftClient" allows both types. A value
													// naming none of them leaves the mask at 0.
													if (keyValue[1].IndexOf("H323Client", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.H323Client;
													}
													if (keyValue[1].IndexOf("Mobile", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.Mobile;
													}
													if (keyValue[1].IndexOf("PhoneLxxx", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.PhoneLxxx;
													}
													if (keyValue[1].IndexOf("PhoneSxxx", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.PhoneSxxx;
													}
													if (keyValue[1].IndexOf("SIPClient", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.SIPClient;
													}
													if (keyValue[1].IndexOf("SoftClient", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.SoftClient;
													}
													if (keyValue[1].IndexOf("Conference", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.Conference;
													}
													if (keyValue[1].IndexOf("Gateway", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.Gateway;
													}
													if (keyValue[1].IndexOf("SIPGateway", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.SIPGateway;
													}
													if (keyValue[1].IndexOf("Link", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.Link;
													}
													if (keyValue[1].IndexOf("Fax", StringComparison.OrdinalIgnoreCase) >= 0)
													{
														destination.DestinationDevices |= DeviceTypes.Fax;
													}
												}
											}
											else if (keyValue[1].Equals("All", StringComparison.OrdinalIgnoreCase))
											{
												destination.Alerting = AlertingType.All;
											}
											else if (keyValue[1].Equals("FreeOnly", StringComparison.OrdinalIgnoreCase))
											{
												destination.Alerting = AlertingType.FreeOnly;
											}
											else if (keyValue[1].Equals("FreeAndBusy", StringComparison.OrdinalIgnoreCase))
											{
												destination.Alerting = AlertingType.FreeAndBusy;
											}
										}
									}
								}
							}
							// Trailing letter suffixes choose the state checking mode and are
							// stripped from the number. They are tested in this fixed order, and
							// each overrides any bracket StateChecking value.
							if (destinationFields[0].EndsWith("s", StringComparison.OrdinalIgnoreCase))
							{
								// Example: "300ds" first loses "s" and becomes Strict, then loses
								// "d" and becomes Device, ending as number 300 with Device
								// checking. The last suffix tested wins.
								destination.StateChecking = StateCheckingModes.Strict;
								destinationFields[0] = Regex.Replace(destinationFields[0], "s$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("d", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Device;
								destinationFields[0] = Regex.Replace(destinationFields[0], "d$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("a", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Always;
								destinationFields[0] = Regex.Replace(destinationFields[0], "a$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("r1", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Remote1;
								destinationFields[0] = Regex.Replace(destinationFields[0], "r1$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("r2", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Remote2;
								destinationFields[0] = Regex.Replace(destinationFields[0], "r2$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("r3", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Remote3;
								destinationFields[0] = Regex.Replace(destinationFields[0], "r3$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("r4", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Remote4;
								destinationFields[0] = Regex.Replace(destinationFields[0], "r4$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("r5", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Remote5;
								destinationFields[0] = Regex.Replace(destinationFields[0], "r5$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("r6", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Remote6;
								destinationFields[0] = Regex.Replace(destinationFields[0], "r6$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("r7", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Remote7;
								destinationFields[0] = Regex.Replace(destinationFields[0], "r7$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("r8", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Remote8;
								destinationFields[0] = Regex.Replace(destinationFields[0], "r8$", "", RegexOptions.IgnoreCase);
							}
							if (destinationFields[0].EndsWith("r9", StringComparison.OrdinalIgnoreCase))
							{
								destination.StateChecking = StateCheckingModes.Remote9;
								destinationFields[0] = Regex.Replace(destinationFields[0], "r9$", "", RegexOptions.IgnoreCase);
							}
							// Number can later be replaced by a group member's number.
							// UnresolvedNumber keeps the number as configured, after bracket and
							// suffix stripping.
							destination.Number = destinationFields[0];
							destination.UnresolvedNumber = destinationFields[0];
							// Set indices are 1-based, because the mode entry takes counter value
							// 1. Lookups into DestinationSets therefore use DestinationSet - 1.
							destination.DestinationSet = destinationCounter - 1;
							// Exactly one set is added per destination entry, in order and before
							// any group expansion. List position DestinationSet - 1 therefore
							// always holds the entry's own set, and all members of a resolved
							// group share it.
							DestinationSet destinationSet = new DestinationSet()
							{
								DestinationSetIndex = destination.DestinationSet,
								UnresolvedSet = forwardingEntries[i]
							};
							DestinationSets.Add(destinationSet);
							// Example: "200,20,30" sets a 20 second ring time and a threshold of
							// 30.
							if (destinationFields.Length >= 2)
							{
								// An unparsable timeout becomes 0 and then falls back to
								// connectTime below.
								if (!int.TryParse(destinationFields[1], out destination.DeliveryTimeout))
								{
									destination.DeliveryTimeout = 0;
								}
							}
							if (destinationFields.Length >= 3)
							{
								if (!int.TryParse(destinationFields[2], out destination.DeliveryValue))
								{
									destination.DeliveryValue = 0;
								}
							}
							// A zero timeout, given or produced by a failed parse, is replaced by
							// connectTime here.
							if (destination.DeliveryTimeout == 0)
							{
								destination.DeliveryTimeout = connectTime;
							}
							// A zero threshold means "no limit". Time modes use callTimeout and
							// Size modes use queueSize. Other modes keep 0.
							if (destination.DeliveryValue == 0)
							{
								// Example: in Time mode, "200,20" has no threshold and gets
								// callTimeout, so 200 stays eligible until the call timeout
								// itself.
								switch (deliveryMode)
								{
									case DeliveryModes.Time:
									case DeliveryModes.TimeAdv1:
									case DeliveryModes.TimeAdv2:
										{
											destination.DeliveryValue = callTimeout;
											break;
										}
									case DeliveryModes.Size:
									case DeliveryModes.SizeAdv1:
									case DeliveryModes.SizeAdv2:
										{
											destination.DeliveryValue = queueSize;
											break;
										}
								}
							}
							// A destination's delivery timeout can extend the dead-call trigger,
							// so the call is not flagged dead while a delivery is ringing.
							if (destination.DeliveryTimeout > deadCallTriggerTimeout)
							{
								// Only grows, starting from 0. Announcement, welcome and selection
								// lengths are added to the same maximum in the media rebuild.
								deadCallTriggerTimeout = destination.DeliveryTimeout;
							}
							// NumberType is read right after this call, so the call has to come
							// first.
							GetDeliveryName(ref destination);
							// Stays Group for every member produced from a group entry, so later
							// code can still tell that the destination came from a group.
							destination.UnresolvedNumberType = destination.NumberType;
							// Only Group numbers are expanded. A user or external number is added
							// as a single destination.
							if (destination.NumberType == NumberTypes.Group)
							{
								// An explicit ResolveGroupNumber value wins. Otherwise the
								// delivery mode's default applies.
								if ((resolveGroups && resolveGroupNumber == TriState.NotSet) || resolveGroupNumber == TriState.True)
								{
									// Filled by CachedUsers.UpdateUsers. A group with no members
									// adds no destination at all, although its DestinationSet
									// entry was already created.
									List<string> groupMembers = new List<string>();
									CachedUsers.UpdateUsers(destination.Number, ref groupMembers);
									foreach (string groupMember in groupMembers)
									{
										// Each member inherits every delivery setting of the group
										// entry and keeps the group as its unresolved number.
										Destination memberDestination = new Destination()
										{
											Alerting = destination.Alerting,
											AutoLogOff = destination.AutoLogOff,
											DeliveryMapping = destination.DeliveryMapping,
											DeliveryTimeout = destination.DeliveryTimeout,
											DeliveryValue = destination.DeliveryValue,
											DestinationSet = destination.DestinationSet,
											Number = groupMember,
											PostProcessingTime = destination.PostProcessingTime,
											StateChecking = destination.StateChecking,
											SupplementaryParameters = destination.SupplementaryParameters,
											UnresolvedNumber = destination.UnresolvedNumber,
											UnresolvedNumberType = destination.UnresolvedNumberType
										};
										// Each member's own name is looked up, so logs and CDR
										// properties show the member rather than the group.
										memberDestination.Name = GetDeliveryName(ref memberDestination);
										Destinations.Add(memberDestination);
									}
									// A resolved group adds only its members, never the group
									// number itself.
									continue;
								}
							}
							// Also reached by groups that are not resolved, which are then dialled
							// as one number.
							Destinations.Add(destination);
						}
					}
					int destinationIndex = 1;
					foreach (Destination listedDestination in Destinations)
					{
						// Destination indices are 1-based and are renumbered on every rebuild.
						listedDestination.DestinationIndex = destinationIndex;
						LogObject(true, string.Format("Destination: {0} Name: {1} Set: {2} Index: {3} Timeout: {4} Threshold: {5} State checking: {6} DeadCallTriggerTimeout: {7} Supplemental parameters: [{8}]", listedDestination.Number, listedDestination.Name, listedDestination.DestinationSet, listedDestination.DestinationIndex, listedDestination.DeliveryTimeout, listedDestination.DeliveryValue, listedDestination.StateChecking.ToString(), deadCallTriggerTimeout, listedDestination.SupplementaryParameters), listedDestination);
						destinationIndex++;
					}
					// An empty list does not stop the call here. Delivery is skipped later and the
					// initial check may send the call to the logged-off path.
					if (Destinations.Count == 0)
					{
						LogString(true, "No destination(s) found");
					}
					foreach (DestinationSet listedDestinationSet in DestinationSets)
					{
						LogObject(true, string.Format("Destinationset: {0} Unresolved destination: {1}", listedDestinationSet.DestinationSetIndex, listedDestinationSet.UnresolvedSet), listedDestinationSet);
					}
					// Cleared so later passes rebuild only on the 10-second timer or a new forced
					// change.
					updateDestinations = false;
				}
				if (updateRemoteServers)
				{
					LogString(string.Format("List possible remote servers for queue {0}", QueueIdentifier));
					RemoteServers.Clear();
					// "0" means no remote servers. Entries are '|'-separated "name,prefix" pairs.
					if (Parameters["RemoteServers"] != "0")
					{
						string[] remoteServerEntries = Parameters["RemoteServers"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						for (int i = 0; i < remoteServerEntries.Length; i++)
						{
							string[] remoteServerFields = remoteServerEntries[i].Split(new char[] { ',' });
							// Only entries of the form "name,prefix" are kept. Their list
							// position, starting at 1, is the N of a RemoteN state checking mode.
							if (remoteServerFields.Length == 2)
							{
								RemoteServer remoteServer = new RemoteServer();
								remoteServer.Name = remoteServerFields[0];
								remoteServer.DialPrefix = remoteServerFields[1];
								RemoteServers.Add(remoteServer);
							}
						}
					}
					int remoteServerIndex = 1;
					foreach (RemoteServer listedRemoteServer in RemoteServers)
					{
						LogString(true, string.Format("Remote server {0}: {1} Dial prefix: {2}", remoteServerIndex, listedRemoteServer.Name, listedRemoteServer.DialPrefix));
						remoteServerIndex++;
					}
					if (RemoteServers.Count == 0)
					{
						LogString(true, "No remote server(s) found");
					}
					updateRemoteServers = false;
				}
				if (updateHoldMusic)
				{
					LogString(string.Format("List possible hold music for queue {0}", QueueIdentifier));
					// The "*hold*" case only logs the configured default. HoldMusic keeps the
					// literal value "*hold*", which is what is passed to PbxCall.Hold later.
					if (Parameters["HoldMusic"] == "*hold*" && CDSCache.GlobalConfigEntry != null)
					{
						LogString(true, string.Format("Default hold music: {0}", CDSCache.GlobalConfigEntry.HoldMusicFile));
					}
					else if (Parameters["HoldMusic"] == "*random*" && CDSCache.FilesFacade != null)
					{
						// The file list is filtered by the "%" pattern across internal and
						// external scope in the music-on-hold category. One file is chosen at
						// random.
						FileListPrimaryCollection holdMusicFiles = CDSCache.FilesFacade.GetFileList("%", FileScope.Intern | FileScope.Extern, PreDefinedFileCategory.MusicOnHold, 0, false);
						// The randomly chosen file overwrites HoldMusic. Later passes therefore
						// treat it as a single fixed file.
						int holdMusicIndex = new Random().Next(holdMusicFiles.Count);
						Parameters["HoldMusic"] = holdMusicFiles[holdMusicIndex].Name;
						LogString(true, string.Format("Random hold music: {0}", Parameters["HoldMusic"]));
					}
					else if (Parameters["HoldMusic"].Contains("|"))
					{
						// Example: "a.wav|b.wav" becomes one of the two names. Later passes see a
						// name without '|' and log it as simple hold music.
						List<string> holdMusicList = new List<string>(Parameters["HoldMusic"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries));
						int holdMusicListIndex = new Random().Next(holdMusicList.Count);
						Parameters["HoldMusic"] = holdMusicList[holdMusicListIndex];
						LogString(true, string.Format("Random hold music: {0}", Parameters["HoldMusic"]));
					}
					else if (Parameters["HoldMusic"] == "0")
					{
						LogString(true, "No hold music");
					}
					else
					{
						LogString(true, string.Format("Simple hold music: {0}", Parameters["HoldMusic"]));
					}
				}
				if (updateAnnouncements)
				{
					LogString(string.Format("List possible welcome announcements for queue {0}", QueueIdentifier));
					WelcomeAnnouncementFiles.Clear();
					// "0" means no welcome. Each '|' entry is "file[,position]". The optional
					// position field is passed to AnnounceNumber after the file plays.
					if (Parameters["AnnouncementWelcome"] != "0")
					{
						string[] welcomeEntries = Parameters["AnnouncementWelcome"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						for (int i = 0; i < welcomeEntries.Length; i++)
						{
							string[] welcomeFields = welcomeEntries[i].Split(new char[] { ',' });
							AnnouncementFile welcomeFile = new AnnouncementFile();
							if (welcomeFields.Length >= 1)
							{
								welcomeFile.Name = welcomeFields[0];
							}
							if (welcomeFields.Length >= 2)
							{
								welcomeFile.Position = welcomeFields[1];
							}
							WelcomeAnnouncementFiles.Add(welcomeFile);
						}
					}
					int welcomeIndex = 1;
					foreach (AnnouncementFile welcomeAnnouncementFile in WelcomeAnnouncementFiles)
					{
						// Welcome lengths feed the dead-call trigger, so a long welcome does not
						// mark the call as dead.
						int welcomeLength = PbxScript.GetAudioFileLength(welcomeAnnouncementFile.Name);
						if (welcomeLength > deadCallTriggerTimeout)
						{
							deadCallTriggerTimeout = welcomeLength;
						}
						LogString(true, string.Format("Welcome announcement {0} ({1}): {2} Length: {3} Position announcement: {4} Dead call trigger timeout: {5}", welcomeIndex, (Parameters["PlayWelcomeBeforeConnect"] == "1" ? "before connect" : "after connect"), welcomeAnnouncementFile.Name, welcomeLength, welcomeAnnouncementFile.Position, deadCallTriggerTimeout));
						welcomeIndex++;
					}
					if (WelcomeAnnouncementFiles.Count == 0)
					{
						LogString(true, "No welcome announcement(s) found");
					}
					LogString(string.Format("List possible announcements for queue {0}", QueueIdentifier));
					AnnouncementFiles.Clear();
					// Same format as the welcome list. The files play in list order, one per
					// announcement interval.
					if (Parameters["AnnouncementFile"] != "0")
					{
						string[] announcementEntries = Parameters["AnnouncementFile"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						for (int i = 0; i < announcementEntries.Length; i++)
						{
							string[] announcementFields = announcementEntries[i].Split(new char[] { ',' });
							AnnouncementFile announcementFile = new AnnouncementFile();
							if (announcementFields.Length >= 1)
							{
								announcementFile.Name = announcementFields[0];
							}
							if (announcementFields.Length >= 2)
							{
								announcementFile.Position = announcementFields[1];
							}
							AnnouncementFiles.Add(announcementFile);
						}
					}
					int announcementListIndex = 1;
					foreach (AnnouncementFile listedAnnouncementFile in AnnouncementFiles)
					{
						int announcementLength = PbxScript.GetAudioFileLength(listedAnnouncementFile.Name);
						if (announcementLength > deadCallTriggerTimeout)
						{
							deadCallTriggerTimeout = announcementLength;
						}
						LogString(true, string.Format("Announcement {0}: {1} Length: {2} Position announcement: {3} Dead call trigger timeout: {4}", announcementListIndex, listedAnnouncementFile.Name, announcementLength, listedAnnouncementFile.Position, deadCallTriggerTimeout));
						announcementListIndex++;
					}
					if (AnnouncementFiles.Count == 0)
					{
						LogString(true, "No announcement(s) found");
					}
					LogString(string.Format("List possible selections for queue {0}", QueueIdentifier));
					SelectionFiles.Clear();
					if (Parameters["SelectionFile"] != "0")
					{
						// Unlike the other lists, empty entries are kept here. Only the first
						// selection file is ever played, and a second field in an entry is
						// ignored.
						string[] selectionEntries = Parameters["SelectionFile"].Split(new char[] { '|' });
						for (int i = 0; i < selectionEntries.Length; i++)
						{
							string[] selectionFields = selectionEntries[i].Split(new char[] { ',' });
							AnnouncementFile selectionFileEntry = new AnnouncementFile();
							if (selectionFields.Length >= 1)
							{
								selectionFileEntry.Name = selectionFields[0];
							}
							SelectionFiles.Add(selectionFileEntry);
						}
					}
					int selectionIndex = 1;
					foreach (AnnouncementFile selectionFile in SelectionFiles)
					{
						int selectionLength = PbxScript.GetAudioFileLength(selectionFile.Name);
						// A selection counts as its audio length plus the DTMF wait. Example: an 8
						// s menu with a 3 s DTMF timeout gives 11.
						selectionLength = selectionDtmfTimeout + selectionLength;
						if (selectionLength > deadCallTriggerTimeout)
						{
							deadCallTriggerTimeout = selectionLength;
						}
						LogString(true, string.Format("Selection {0} ({1}): {2} Length: {3} Dead call trigger timeout: {4}", selectionIndex, (Parameters["SelectionBeforeFirstConnect"] == "1" ? "before connect" : "after connect"), selectionFile.Name, selectionLength, deadCallTriggerTimeout));
						selectionIndex++;
					}
					if (SelectionFiles.Count == 0)
					{
						LogString(true, "No selection(s) found");
					}
					// Logs the action and destination parameter for every key, so the menu
					// configuration can be seen next to the files.
					for (int digit = 0; digit <= 9; digit++)
					{
						LogString(true, string.Format("Selection {0}: {1} Destination: {2}", digit, Parameters["SelectionKey" + digit], Parameters["SelectionKey" + digit + "Destination"]));
					}
					LogString(true, string.Format("Selection {0}: {1} Destination: {2}", "*", Parameters["SelectionKeyAsterisk"], Parameters["SelectionKeyAsteriskDestination"]));
					LogString(true, string.Format("Selection {0}: {1} Destination: {2}", "#", Parameters["SelectionKeyHash"], Parameters["SelectionKeyHashDestination"]));
					LogString(true, string.Format("Selection {0}: {1} Destination: {2}", "(timeout)", Parameters["SelectionKeyTimeout"], Parameters["SelectionKeyTimeoutDestination"]));
					LogString(string.Format("List possible colorsets for queue {0}", QueueIdentifier));
					ColorSets.Clear();
					// Each entry is "stylesheet[,threshold]", ordered by rising threshold for the
					// lookup at the head of each pass to work as intended.
					if (Parameters["ColorSchema"] != "0")
					{
						string[] colorEntries = Parameters["ColorSchema"].Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
						for (int i = 0; i < colorEntries.Length; i++)
						{
							string[] colorFields = colorEntries[i].Split(new char[] { ',' });
							ColorSet colorSet = new ColorSet();
							if (colorFields.Length >= 1)
							{
								colorSet.StyleSheet = colorFields[0];
							}
							// A missing, unparsable or zero threshold defaults to callTimeout.
							if (colorFields.Length < 2)
							{
								colorSet.Threshold = callTimeout;
							}
							else if (!int.TryParse(colorFields[1], out colorSet.Threshold))
							{
								colorSet.Threshold = callTimeout;
							}
							// A threshold of 0 would never match, because the queue time is always
							// at least 0, so it becomes callTimeout instead.
							if (colorSet.Threshold == 0)
							{
								colorSet.Threshold = callTimeout;
							}
							ColorSets.Add(colorSet);
						}
					}
					int colorIndex = 1;
					foreach (ColorSet listedColorSet in ColorSets)
					{
						LogString(true, string.Format("Color {0}: {1} Timeout: {2}", colorIndex, listedColorSet.StyleSheet, listedColorSet.Threshold));
						colorIndex++;
					}
					if (ColorSets.Count == 0)
					{
						LogString(true, "No colorsets(s) found");
					}
					// A 10 s margin is added on top of the longest action, plus 30 s when custom
					// delivery is used. Example: a 20 s welcome gives 30, or 60 with custom
					// delivery.
					deadCallTriggerTimeout += 10;
					if (Parameters["CustomDelivery"] == "1")
					{
						deadCallTriggerTimeout += 30;
					}
					LogString(string.Format("Setting timeout for call {0} in queue {1} to {2}", CallIdentifier, QueueIdentifier, deadCallTriggerTimeout));
					// Written to the queue, where it takes effect as the call's
					// DeadCallTriggerTimeout property.
					Queues.SetCallProperty(QueueID, CallID, "DeadCallTriggerTimeout", deadCallTriggerTimeout);
					// The file length lookups can take time, so a hang-up during the rebuild is
					// caught here.
					if (CheckSituationAndSendMail(true, MailNotifications.Disconnect, null))
					{
						return;
					}
					// Cleared so the lists are rebuilt only when the handler changes one of their
					// parameters.
					updateAnnouncements = false;
				}
				// Connected persists across passes, so the immediate answer happens at most once.
				// Calls from other device types are answered after the first delivery check
				// instead.
				if (!Connected)
				{
					// Calls arriving from these device types are answered at once with a short
					// silence, before any delivery decision is made.
					if (PbxCall.CallingDeviceType == "Phone" || PbxCall.CallingDeviceType == "COMClient" || PbxCall.CallingDeviceType == "SIPClient")
					{
						LogString(string.Format("Accept call {0} from queue {1} immediately because call is coming via device type: {2}", CallIdentifier, QueueIdentifier, PbxCall.CallingDeviceType));
						Queues.SetCallProperty(QueueID, CallID, "CDRScriptConnectDate", DateTime.Now);
						// SkipAlerting answers the call and the short silence gives the media path
						// a start before later playback.
						PbxCall.SkipAlerting();
						PbxCall.PlayMessage("Announcements/Silence_200ms.wav", 0, 0, null);
						Connected = true;
					}
				}
				queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
				// Each pass triggers the call, so Queue.CheckCalls keeps it while it waits.
				Queues.SetCallProperty(QueueID, CallID, "TriggerTime", DateTime.Now);
				// Read with a default of 0, which the next check treats as loss of the call.
				position = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Position", 0));
				// Position 0 means the queue no longer knows this call. The call ends with error
				// value 42.
				if (position == 0)
				{
					LogString(string.Format("Unable to get call {0} position in queue {1}", CallIdentifier, QueueIdentifier));
					// Return value 42 with Error. The same value appears with Clear for a call the
					// server cancels.
					ReturnValue = 42;
					NextAction = Action.Error;
					LogString(true, "Call queue return value: " + ReturnValue);
					return;
				}
				LogString(string.Format("List event timing and status information (head of loop) for call {0}", QueueIdentifier));
				queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
				// Fills QueueName, the queue size and the number of calls waiting. The waiting
				// count feeds the CDR and the Size-mode thresholds.
				Queues.GetQueueAttributes(QueueID, ref QueueName, ref queueSizeProperty, ref callsInQueue);
				Queues.SetCallProperty(QueueID, CallID, "CDRCallsInQueue", callsInQueue);
				Parameters["CallerName"] = PbxCall.CallingPartyName;
				Parameters["CallerNumber"] = PbxScript.ConvertToCanonical(PbxCall.CallingPartyNumber);
				Parameters["CallingDeviceType"] = PbxCall.CallingDeviceType;
				Queues.SetCallProperty(QueueID, CallID, "CallerName", Parameters["CallerName"]);
				Queues.SetCallProperty(QueueID, CallID, "CallerNumber", Parameters["CallerNumber"]);
				LogString(true, string.Format("Queue time: {0} Position: {1} Next action: {2} Next action timeout: {3} Welcome before connect: {4} Selection before connect: {5} Selection after connect: {6}", queueTime, position, nextActionType, nextActionTime, Parameters["PlayWelcomeBeforeConnect"], Parameters["SelectionBeforeFirstConnect"], Parameters["SelectionAfterFirstConnect"]));
				LogString(true, string.Format("Caller name: {0} Caller number: {1} Calling device: {2}", Parameters["CallerName"], Parameters["CallerNumber"], Parameters["CallingDeviceType"]));
				// The first color set whose threshold is still above the queue time wins, so list
				// order matters. Example: with thresholds 30,60 and a queue time of 45, the second
				// set applies. Past every threshold, ColorSetDefault applies.
				string styleSheet = "ColorSetDefault";
				// Example: thresholds 30 and 60 with a queue time of 75 match neither, so
				// ColorSetDefault is written.
				foreach (ColorSet currentColorSet in ColorSets)
				{
					if (queueTime >= currentColorSet.Threshold)
					{
						continue;
					}
					styleSheet = currentColorSet.StyleSheet;
					break;
				}
				Queues.SetCallProperty(QueueID, CallID, "StyleSheet", styleSheet);
				// Cancellation by an agent is checked before the timeouts. An aborted call is
				// therefore cleared rather than sent to voicemail.
				if (Convert.ToBoolean(Queues.GetCallProperty(QueueID, CallID, "IsAborting", false)))
				{
					LogString(string.Format("Call {0} from queue {1} has been canceled by agent", CallIdentifier, QueueIdentifier));
					Queues.SetCallProperty(QueueID, CallID, "Status", "Aborted");
					Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusAborted);
					Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
					Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");
					// Return value 48 with Clear ends the queue script without voicemail or
					// escalation.
					ReturnValue = 48;
					NextAction = Action.Clear;
					LogString(true, "Call queue return value: " + ReturnValue);
					return;
				}
				// A zero timeout disables this check, and so does a zero escalation timeout below.
				// The call timeout is tested first, so voicemail wins over escalation when both
				// are reached.
				if ((queueTime >= callTimeout && callTimeout != 0) || (queueTime == 0 && position == 0 && callTimeout != 0))
				{
					LogString(string.Format("Call {0} from queue {1} has reached call timeout", CallIdentifier, QueueIdentifier));
					ReturnValue = 46;
					NextAction = Action.QueueVoicemail;
					LogString(true, "Call queue return value: " + ReturnValue);
					return;
				}
				// Example: with CallTimeout 3600 and EscalationTimeout 600, a call reaches
				// escalation at queue time 600. Only when escalation is 0 or above 3600 does the
				// call timeout decide.
				if ((queueTime >= escalationTimeout && escalationTimeout != 0) || (queueTime == 0 && position == 0 && escalationTimeout != 0))
				{
					LogString(string.Format("Call {0} from queue {1} has reached escalation timeout", CallIdentifier, QueueIdentifier));
					ReturnValue = 47;
					NextAction = Action.Escalation;
					LogString(true, "Call queue return value: " + ReturnValue);
					return;
				}
				// A pickup request replaces the destination with a Pickup-mode destination. Such
				// destinations bypass normal selection later.
				string pickupDestination = (string)Queues.GetCallProperty(QueueID, CallID, "PickupDestination", string.Empty);
				// Read every pass. While the property is set, each pass rebuilds the pickup
				// destination with connectTime as its ring time.
				if (pickupDestination != string.Empty)
				{
					LogString(string.Format("Call {0} from queue {1} has been picked up to destination {2}", CallIdentifier, QueueIdentifier, pickupDestination));
					CurrentDestination = new Destination()
					{
						Number = pickupDestination,
						DeliveryTimeout = connectTime,
						StateChecking = StateCheckingModes.Pickup,
						Alerting = AlertingType.All,
						AutoLogOff = AutoLogOffModes.DoNotLogOff,
						DestinationDevices = DeviceTypes.All
					};
					// Fills in the pickup destination's name for the status and CDR properties set
					// when it is dialled.
					GetDeliveryName(ref this.CurrentDestination);
				}
				else if (pickupDestination == string.Empty && CurrentDestination != null && CurrentDestination.StateChecking == StateCheckingModes.Pickup)
				{
					LogString(string.Format("Call {0} from queue {1} pickup has been canceled", CallIdentifier, QueueIdentifier));
					// Marking it Unknown lets normal destination selection replace it on this or a
					// later pass.
					CurrentDestination.StateChecking = StateCheckingModes.Unknown;
				}
				// Because && binds tighter than ||, mode "1" runs even with an empty caller
				// number. Mode "2" requires a caller number.
				if (Parameters["LastAgentDelivery"] == "1" || Parameters["LastAgentDelivery"] == "2" && Parameters["CallerNumber"] != string.Empty)
				{
					string mappingKind = "Agent";
					if (Parameters["LastAgentDelivery"] == "1")
					{
						mappingKind = "Agent";
					}
					else if (Parameters["LastAgentDelivery"] == "2")
					{
						mappingKind = "Employee";
					}
					// The lookup runs on every pass, so a remembered agent who becomes free later
					// is still found while the call waits.
					LogString(string.Format("Last {0} delivery mode, checking caller id {1}", mappingKind.ToLower(), Parameters["CallerNumber"]));
					// Last agent/employee mappings are global per caller number and expire after
					// LastAgentDeliveryExpirationTimeout. They are written after a successful
					// connect.
					string lastConnectedNumber = (string)Global.GetGlobalProperty(string.Format("GroupDelivery:DeliveryMapping{0}:{1}", mappingKind, Parameters["CallerNumber"]), string.Empty);
					// The expiry is stored as a DateTime. A missing entry yields MinValue, which
					// is never later than now.
					DateTime expirationTime = (DateTime)Global.GetGlobalProperty(string.Format("GroupDelivery:DeliveryMapping{0}ExpirationTime:{1}", mappingKind, Parameters["CallerNumber"]), DateTime.MinValue);
					if (lastConnectedNumber != string.Empty && DateTime.Now < expirationTime)
					{
						LogString(true, string.Format("Caller {0} was connected to {1}:{2}", Parameters["CallerNumber"], mappingKind, lastConnectedNumber));
						// DestinationSet 1 points the instant-delivery free-member check at the
						// first configured set.
						CurrentDestination = new Destination()
						{
							Number = lastConnectedNumber,
							DestinationSet = 1,
							DestinationIndex = 1,
							DeliveryTimeout = connectTime,
							StateChecking = (Parameters["StrictLogonStateChecking"] == "1" ? StateCheckingModes.Strict : StateCheckingModes.Device),
							DeliveryMapping = (mappingKind == "Agent" ? DeliveryMappingModes.PickupToLastAgent : DeliveryMappingModes.PickupToLastEmployee),
							Alerting = AlertingType.All,
							AutoLogOff = AutoLogOffModes.DoNotLogOff,
							DestinationDevices = DeviceTypes.All
						};
						GetDeliveryName(ref this.CurrentDestination);
						// The remembered destination is used only if it is currently deliverable
						// (state 2). Otherwise normal selection runs.
						if (CheckLogonState(CurrentDestination, ref alternativeNumbers) == 2)
						{
							LogString(true, string.Format("Caller {0} will be connected to {1}:{2} ({3})", Parameters["CallerNumber"], mappingKind.ToLower(), CurrentDestination.Name, CurrentDestination.Number));
						}
						else
						{
							LogString(true, string.Format("{0} {1} ({2}) is logged off or busy", mappingKind, CurrentDestination.Name, CurrentDestination.Number));
							// Clearing CurrentDestination lets the mode-based selection run on
							// this pass.
							CurrentDestination = null;
						}
					}
					else
					{
						LogString(true, string.Format("No {0} found for caller {1}", mappingKind, Parameters["CallerNumber"]));
					}
				}
				LogString(string.Format("Check call delivery for call {0} from queue {1}", CallIdentifier, QueueIdentifier));
				// Duration and position are read again, because the custom handler, list rebuilds
				// and mapping lookups may have taken time.
				queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
				position = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Position", 0));
				// The first pass only checks whether any destination is logged on. Delivery starts
				// on a later pass.
				if (initialDelivery)
				{
					LogString(true, "Initial delivery, check for logged on destinations");
					logonState = 9;
					foreach (Destination initialDestination in Destinations)
					{
						// Set before each check of the scan, so CheckLogonState can tell this is
						// the initial pass.
						Parameters["InitialDelivery"] = "1";
						logonState = CheckLogonState(initialDestination, ref alternativeNumbers);
						// The scan stops at the first destination that is not logged off, so
						// logonState holds 0 only when all were logged off. It stays 9 when the
						// list is empty.
						if (logonState != 0)
						{
							break;
						}
					}
					// With StayIfUserLoggedOff off, an all-logged-off or empty list leaves via the
					// logged-off path. LoggedOffOverride forces that path regardless.
					if ((logonState == 0 && Parameters["StayIfUserLoggedOff"] == "0") || ((logonState == 9 && Parameters["StayIfUserLoggedOff"] == "0") || Parameters["LoggedOffOverride"] == "1"))
					{
						if (Parameters["LoggedOffOverride"] == "1")
						{
							LogString(true, "Logged off condition overwritten by parameter, proceed with logged off condition");
						}
						else
						{
							LogString(true, "All destinations are logged off, proceed with logged off condition");
						}
						Queues.SetCallProperty(QueueID, CallID, "Status", "Destination offline");
						Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDestinationOffline);
						Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
						Queues.SetCallProperty(QueueID, CallID, "CDRState", "Offline");
						ReturnValue = 45;
						NextAction = Action.LoggedOff;
						LogString(true, "Call queue return value: " + ReturnValue);
						return;
					}
					else if (logonState == 0 || logonState == 9)
					{
						// Reached when StayIfUserLoggedOff is not "0" and no destination is logged
						// on. The call stays, marked offline, and later passes check again.
						LogString(true, "All destinations are logged off, waiting for destination logging on");
						Queues.SetCallProperty(QueueID, CallID, "Status", "Destination offline");
						Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDestinationOffline);
						Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
						Queues.SetCallProperty(QueueID, CallID, "CDRState", "Offline");
					}
					else
					{
						LogString(true, "At least one destination is logged on");
					}
					// Setting deliver false here means the first pass never dials. It goes
					// straight to welcome, hold and announcement handling.
					initialDelivery = false;
					deliver = false;
				}
				else
				{
					// The delivery reasons are tested in this order: pickup, last agent, last
					// employee, instant, standard. The first that matches wins.
					if (CurrentDestination != null && CurrentDestination.StateChecking == StateCheckingModes.Pickup)
					{
						LogString(true, "Pickup delivery, call has been picked up");
						deliver = true;
					}
					else if (CurrentDestination != null && CurrentDestination.DeliveryMapping == DeliveryMappingModes.PickupToLastAgent)
					{
						LogString(true, "Last agent delivery, call will be delivered to last agent");
						deliver = true;
					}
					else if (CurrentDestination != null && CurrentDestination.DeliveryMapping == DeliveryMappingModes.PickupToLastEmployee)
					{
						LogString(true, "Last employee delivery, call will be delivered to last employee");
						deliver = true;
					}
					else if (Parameters["InstantDelivery"] == "1" && Parameters["PlayWelcomeBeforeConnect"] == "0" && Parameters["SelectionBeforeFirstConnect"] == "0" && queueTime >= nextDeliveryTime)
					{
						// Instant delivery ignores queue position. Free-member counts decide
						// below.
						LogString(true, "Instant delivery, call should be delivered independend of queue position, checking free members");
						// Instant delivery waits too while a welcome or a selection before first
						// connect is pending. Both flags are cleared after the first pass.
						deliver = true;
					}
					else if (position == 1 && Parameters["PlayWelcomeBeforeConnect"] == "0" && Parameters["SelectionBeforeFirstConnect"] == "0" && queueTime >= nextDeliveryTime)
					{
						// Example: after a timeout at queue time 40 with HoldTime 5,
						// nextDeliveryTime is 45. Position 1 is retried at queue time 45 or later.
						LogString(true, "Standard delivery, call is on position 1 and queue time has reached hold time");
						deliver = true;
					}
					else if (position != 0)
					{
						// Any position above 1 without instant delivery just waits for the head of
						// the queue.
						LogString(true, "No delivery reason calculated");
						deliver = false;
					}
					else
					{
						// Position 0 is normally caught earlier. If it appears here, delivery is
						// forced.
						LogString(true, "Emergency delivery, call is on position 0, unexpected state!");
						deliver = true;
					}
					if (Destinations.Count == 0)
					{
						LogString(true, "Call cannot be delivered, no destination found, aborting delivery");
						// Overrides every delivery reason above, including pickup and last agent.
						deliver = false;
					}
					if (deliver)
					{
						// Normal selection runs unless a pickup or last-agent/employee destination
						// is already chosen.
						if (CurrentDestination == null || (CurrentDestination != null && CurrentDestination.StateChecking != StateCheckingModes.Pickup && CurrentDestination.DeliveryMapping != DeliveryMappingModes.PickupToLastAgent && CurrentDestination.DeliveryMapping != DeliveryMappingModes.PickupToLastEmployee))
						{
							foreach (DestinationSet clearedDestinationSet in DestinationSets)
							{
								clearedDestinationSet.Clear();
							}
							// Both flags start as 1 and keep that value unless the checks below
							// change them. They decide the logged-off and busy exits after the
							// switch.
							Parameters["AllDestinationsLoggedOff"] = "1";
							// AllDestinationsLoggedOff and AllDestinationsBusy are not changed by
							// the selection code in this method. CheckLogonState is the only step
							// in between that could change them.
							Parameters["AllDestinationsBusy"] = "1";
							// If no mode picks a destination, the last one is used as the default
							// target.
							CurrentDestination = Destinations[Destinations.Count - 1];
							// 9 again marks that no destination has been checked yet in this
							// selection.
							logonState = 9;
							deliver = false;
							int candidateIndex = 0;
							switch (deliveryMode)
							{
								case DeliveryModes.Simple:
									{
										// Simple mode checks only the first destination. The rest
										// of the list is never tried.
										CurrentDestination = Destinations[0];
										logonState = CheckLogonState(Destinations[0], ref alternativeNumbers);
										if (logonState == 2)
										{
											deliver = true;
										}
										break;
									}
								case DeliveryModes.Time:
								case DeliveryModes.TimeAdv1:
								case DeliveryModes.TimeAdv2:
									{
										// Example: "time|100,20,30|200,20,60" at queue time 45
										// skips 100 because 45 is at least 30, and checks 200. If
										// every threshold has passed, the last destination stays
										// current with deliver false.
										foreach (Destination timeDestination in Destinations)
										{
											CurrentDestination = timeDestination;
											// A destination whose threshold has passed is skipped.
											// Example: with a value of 30 and a queue time of 45,
											// the next destination is tried.
											if (queueTime >= timeDestination.DeliveryValue)
											{
												continue;
											}
											logonState = CheckLogonState(timeDestination, ref alternativeNumbers);
											// Time stops at the first destination with state 0 or
											// 1. TimeAdv1 stops only at state 1. TimeAdv2 skips
											// every non-deliverable destination.
											if ((logonState == 0 && deliveryMode == DeliveryModes.Time) || (logonState == 1 && deliveryMode == DeliveryModes.Time) || (logonState == 1 && deliveryMode == DeliveryModes.TimeAdv1))
											{
												break;
											}
											if (logonState != 2)
											{
												continue;
											}
											deliver = true;
											break;
										}
										break;
									}
								case DeliveryModes.Size:
								case DeliveryModes.SizeAdv1:
								case DeliveryModes.SizeAdv2:
									{
										// Example: with 3 calls waiting and thresholds 2 and 5,
										// the first destination is skipped and the second is
										// checked.
										foreach (Destination sizeDestination in Destinations)
										{
											CurrentDestination = sizeDestination;
											// Same rules as Time, but the threshold is the number
											// of calls in the queue.
											if (callsInQueue >= sizeDestination.DeliveryValue)
											{
												continue;
											}
											logonState = CheckLogonState(sizeDestination, ref alternativeNumbers);
											if ((logonState == 0 && deliveryMode == DeliveryModes.Size) || (logonState == 1 && deliveryMode == DeliveryModes.Size) || (logonState == 1 && deliveryMode == DeliveryModes.SizeAdv1))
											{
												break;
											}
											if (logonState != 2)
											{
												continue;
											}
											deliver = true;
											break;
										}
										break;
									}
								case DeliveryModes.Preferred:
									{
										// Tries destinations in list order with no threshold and
										// stops at the first with logon state 2.
										foreach (Destination preferredDestination in Destinations)
										{
											CurrentDestination = preferredDestination;
											logonState = CheckLogonState(preferredDestination, ref alternativeNumbers);
											if (logonState != 2)
											{
												continue;
											}
											deliver = true;
											break;
										}
										break;
									}
								case DeliveryModes.LongestWaiting:
									{
										// Every distinct number is read once. "none" marks a
										// destination never recorded and is tried first. After
										// that, the oldest timestamp goes first. Numbers that fail
										// are removed until a delivery is possible or none remain.
										Dictionary<string, object> lastActivities = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
										foreach (Destination waitingDestination in Destinations)
										{
											if (lastActivities.ContainsKey(waitingDestination.Number))
											{
												continue;
											}
											lastActivities[waitingDestination.Number] = Global.GetGlobalProperty("GroupDelivery:LongestWaiting:" + waitingDestination.Number, "none");
											LogString(true, string.Format("Longest waiting delivery mode, destination: {0} Last activity: {1}", waitingDestination.Number, lastActivities[waitingDestination.Number]));
										}
										// Each round picks one remaining number and checks it.
										// Example: A never recorded, B and C with stamps where C
										// is older. The order is A, then C, then B, stopping at
										// the first that can take the call.
										while (lastActivities.Count != 0)
										{
											// Starting from now means only stamps earlier than the
											// current time can be chosen by age.
											DateTime oldestActivity = DateTime.Now;
											CurrentDestination = null;
											foreach (Destination candidateDestination in Destinations)
											{
												object lastActivity;
												if (!lastActivities.TryGetValue(candidateDestination.Number, out lastActivity))
												{
													continue;
												}
												if (lastActivity.ToString() == "none")
												{
													CurrentDestination = candidateDestination;
													break;
												}
												else if ((DateTime)lastActivity >= oldestActivity)
												{
													continue;
												}
												else
												{
													CurrentDestination = candidateDestination;
													oldestActivity = (DateTime)lastActivity;
												}
											}
											if (CurrentDestination != null)
											{
												logonState = CheckLogonState(CurrentDestination, ref alternativeNumbers);
												if (logonState == 2)
												{
													deliver = true;
													break;
												}
												// Removing the number by key drops every destination
												// with that number, so duplicates are not checked
												// twice.
												lastActivities.Remove(CurrentDestination.Number);
											}
										}
										break;
									}
								case DeliveryModes.Sequential:
								case DeliveryModes.SequentialAdv1:
								case DeliveryModes.SequentialAdv2:
								case DeliveryModes.SequentialAdv3:
								case DeliveryModes.SequentialAdv4:
								case DeliveryModes.SequentialAdv5:
								case DeliveryModes.SequentialAdv6:
								case DeliveryModes.SequentialAdv7:
									{
										// sequentialIndex persists across loop passes. Once it
										// runs past the end, Adv4/Adv5 leave the queue, Adv2/Adv3
										// stay on the last destination, and the other modes wrap
										// to 0.
										if (sequentialIndex > Destinations.Count - 1 && (deliveryMode == DeliveryModes.SequentialAdv4 || deliveryMode == DeliveryModes.SequentialAdv5))
										{
											LogString(true, "Sequential delivery mode, sequence completed, exit queue...");
											ReturnValue = 46;
											NextAction = Action.QueueVoicemail;
											LogString(true, "Call queue return value: " + ReturnValue);
											return;
										}
										else if (sequentialIndex > Destinations.Count - 1 && (deliveryMode == DeliveryModes.SequentialAdv2 || deliveryMode == DeliveryModes.SequentialAdv3))
										{
											LogString(true, "Sequential delivery mode, sequence completed, keep destination...");
											// Adv2 and Adv3 pin the index to the last destination.
											// Each pass starts the scan there, with the earlier
											// ones following in wrap order.
											sequentialIndex = Destinations.Count - 1;
										}
										else
										{
											if (sequentialIndex > Destinations.Count - 1)
											{
												sequentialIndex = 0;
											}
											// Candidates are added in wrap order starting at
											// sequentialIndex. Example: with 4 destinations and
											// index 2, the order is 2,3,0,1.
											Dictionary<int, string> sequentialAgents = new Dictionary<int, string>();
											// Keys are inserted in wrap order, and the foreach
											// below visits them in that order.
											candidateIndex = sequentialIndex;
											while (candidateIndex < Destinations.Count)
											{
												sequentialAgents[candidateIndex] = Destinations[candidateIndex].Number;
												candidateIndex++;
											}
											candidateIndex = 0;
											while (candidateIndex < sequentialIndex)
											{
												sequentialAgents[candidateIndex] = Destinations[candidateIndex].Number;
												candidateIndex++;
											}
											LogDictionary(true, "List of agents for sequential delivery", sequentialAgents);
											foreach (KeyValuePair<int, string> sequentialAgent in sequentialAgents)
											{
												// The first key checked while the start index is -1
												// becomes the start of the sequence. It is kept
												// across passes until the handler resets it.
												if (sequentialStartIndex == -1)
												{
													sequentialStartIndex = sequentialAgent.Key;
												}
												else if (sequentialAgent.Key == sequentialStartIndex && Parameters["SequenceCompleted"] == "0" && (deliveryMode == DeliveryModes.SequentialAdv6 || deliveryMode == DeliveryModes.SequentialAdv7))
												{
													// Adv6 and Adv7 stop when the scan comes back to the
													// start key. From then on SequenceCompleted "1"
													// blocks every connect attempt until the handler
													// resets it through ForwardingDestinationChanged.
													LogString(true, "Sequential delivery mode, sequence completed, set sequence completed flag...");
													Parameters["SequenceCompleted"] = "1";
													break;
												}
												LogString(true, string.Format("Sequential delivery mode, checking destination: {0} ({1}/{2})", sequentialAgent.Value, sequentialAgent.Key + 1, sequentialAgents.Count));
												CurrentDestination = Destinations[sequentialAgent.Key];
												// The index advances past each checked destination,
												// so the next pass starts after it.
												sequentialIndex = sequentialAgent.Key + 1;
												// Example: 3 destinations starting at 0, where 0 and
												// 1 fail and 2 succeeds, leave sequentialIndex at 3.
												// Plain Sequential then wraps back to 0 on the next
												// selection.
												logonState = CheckLogonState(CurrentDestination, ref alternativeNumbers);
												if (logonState == 2)
												{
													deliver = true;
													break;
												}
											}
										}
										break;
									}
								case DeliveryModes.Rotary:
								case DeliveryModes.RotaryAdv1:
								case DeliveryModes.RotaryAdv6:
								case DeliveryModes.RotaryAdv7:
									{
										// The rotary position is stored globally, keyed by the
										// whole ForwardingDestination string. All calls using the
										// same configuration share one rotation.
										rotaryIndex = (int)Global.GetGlobalProperty("GroupDelivery:Rotary:" + Parameters["ForwardingDestination"], 0);
										// Example: 3 destinations and a stored counter of 3 wrap
										// to 0. A list that has become shorter since the counter
										// was written is handled the same way.
										if (rotaryIndex > Destinations.Count - 1)
										{
											rotaryIndex = 0;
										}
										Dictionary<int, string> rotaryAgents = new Dictionary<int, string>();
										candidateIndex = rotaryIndex;
										while (candidateIndex < Destinations.Count)
										{
											rotaryAgents[candidateIndex] = Destinations[candidateIndex].Number;
											candidateIndex++;
										}
										candidateIndex = 0;
										while (candidateIndex < rotaryIndex)
										{
											rotaryAgents[candidateIndex] = Destinations[candidateIndex].Number;
											candidateIndex++;
										}
										LogDictionary(true, "List of agents for rotary delivery", rotaryAgents);
										foreach (KeyValuePair<int, string> rotaryAgent in rotaryAgents)
										{
											if (rotaryStartIndex == -1)
											{
												// Like the sequential start index, this survives
												// across passes and is reset only through
												// ForwardingDestinationChanged.
												rotaryStartIndex = rotaryAgent.Key;
											}
											else if (rotaryAgent.Key == rotaryStartIndex && Parameters["SequenceCompleted"] == "0" && (deliveryMode == DeliveryModes.RotaryAdv6 || deliveryMode == DeliveryModes.RotaryAdv7))
											{
												LogString(true, "Rotary delivery mode, sequence completed, set sequence completed flag...");
												Parameters["SequenceCompleted"] = "1";
												break;
											}
											// The position is stored before the check. The next
											// call starts after this destination even if this one
											// cannot take the call.
											Global.SetGlobalProperty("GroupDelivery:Rotary:" + Parameters["ForwardingDestination"], rotaryAgent.Key + 1);
											LogString(true, string.Format("Rotary delivery mode, checking destination: {0} ({1}/{2})", rotaryAgent.Value, rotaryAgent.Key + 1, rotaryAgents.Count));
											CurrentDestination = Destinations[rotaryAgent.Key];
											logonState = CheckLogonState(CurrentDestination, ref alternativeNumbers);
											if (logonState == 2)
											{
												deliver = true;
												break;
											}
										}
										break;
									}
								case DeliveryModes.Random:
								case DeliveryModes.RandomAdv1:
									{
										Dictionary<string, object> checkedNumbers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
										// Random picks repeat until a destination is deliverable
										// or every number has failed. Failed numbers are
										// remembered so they are not checked again.
										do
										{
											// A fresh Random per pick. Numbers already found
											// unusable can be drawn again, but are then skipped
											// without another check.
											candidateIndex = new Random().Next(Destinations.Count);
											CurrentDestination = Destinations[candidateIndex];
											LogString(true, string.Format("Random delivery mode, checking destination: {0} ({1}/{2})", Destinations[candidateIndex].Number, candidateIndex + 1, Destinations.Count));
											if (!checkedNumbers.ContainsKey(CurrentDestination.Number))
											{
												logonState = CheckLogonState(CurrentDestination, ref alternativeNumbers);
												if (logonState != 2)
												{
													// Recorded by number, case-insensitively, so
													// duplicate entries with the same number count as
													// one checked number in the loop test.
													checkedNumbers[CurrentDestination.Number] = string.Empty;
												}
												if (logonState == 2)
												{
													deliver = true;
													break;
												}
											}
										}
										while (Destinations.Select(checkedDestination => checkedDestination.Number).Distinct(StringComparer.OrdinalIgnoreCase).Count() != checkedNumbers.Count);
										break;
									}
							}
							// Because && binds tighter than ||, LoggedOffOverride alone forces the
							// logged-off exit.
							if (Parameters["AllDestinationsLoggedOff"] == "1" && Parameters["SequenceCompleted"] == "0" && Parameters["StayIfUserLoggedOff"] == "0" || Parameters["LoggedOffOverride"] == "1")
							{
								// Trace: AllDestinationsLoggedOff "1", SequenceCompleted "0" and
								// StayIfUserLoggedOff "0" lead here with return value 45 and
								// LoggedOff. With StayIfUserLoggedOff "1", the third branch below
								// marks the call offline and it keeps waiting.
								LogString(true, "All destinations are logged off, proceed with logged off condition");
								Queues.SetCallProperty(QueueID, CallID, "Status", "Destination offline");
								Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDestinationOffline);
								Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
								Queues.SetCallProperty(QueueID, CallID, "CDRState", "Offline");
								ReturnValue = 45;
								NextAction = Action.LoggedOff;
								LogString(true, "Call queue return value: " + ReturnValue);
								return;
							}
							else if (Parameters["AllDestinationsBusy"] == "1" && Parameters["SequenceCompleted"] == "0" && Parameters["StayIfUserBusy"] == "0")
							{
								// Busy also returns 45, but with QueueVoicemail instead of
								// LoggedOff.
								LogString(true, "All destinations are busy, proceed with queue voicemail");
								Queues.SetCallProperty(QueueID, CallID, "Status", "Destination busy");
								Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDestinationBusy);
								Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
								Queues.SetCallProperty(QueueID, CallID, "CDRState", "Busy");
								ReturnValue = 45;
								NextAction = Action.QueueVoicemail;
								LogString(true, "Call queue return value: " + ReturnValue);
								return;
							}
							else if (Parameters["AllDestinationsLoggedOff"] == "1" && Parameters["SequenceCompleted"] == "0")
							{
								LogString(true, "All destinations are logged off, waiting for destination logging on");
								Queues.SetCallProperty(QueueID, CallID, "Status", "Destination offline");
								Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDestinationOffline);
								Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
								Queues.SetCallProperty(QueueID, CallID, "CDRState", "Offline");
							}
						}
						if (CurrentDestination != null)
						{
							// Instant delivery proceeds only while the call's position does not
							// exceed the free members of its destination set. Example: with 2 free
							// members, positions 1 and 2 are delivered and position 3 waits.
							if (Parameters["SequenceCompleted"] == "0" && CurrentDestination.StateChecking != StateCheckingModes.Pickup && Parameters["InstantDelivery"] == "1" && Parameters["PlayWelcomeBeforeConnect"] == "0" && Parameters["SelectionBeforeFirstConnect"] == "0" && DestinationSets[CurrentDestination.DestinationSet - 1].FreeMembers != null && position <= DestinationSets[CurrentDestination.DestinationSet - 1].FreeMembers)
							{
								// FreeMembers is nullable. When it is null, this branch is skipped
								// and the next one holds the call back.
								LogString(true, string.Format("Instant delivery, call will be delivered independend of queue position, number of free members: {0}", DestinationSets[CurrentDestination.DestinationSet - 1].FreeMembers));
								deliver = true;
							}
							else if (Parameters["SequenceCompleted"] == "0" && CurrentDestination.StateChecking != StateCheckingModes.Pickup && Parameters["InstantDelivery"] == "1" && Parameters["PlayWelcomeBeforeConnect"] == "0" && Parameters["SelectionBeforeFirstConnect"] == "0")
							{
								LogString(true, string.Format("Instant delivery, only {0}/{1} free members for instant delivery, waiting for members to become free...", DestinationSets[CurrentDestination.DestinationSet - 1].FreeMembers, position));
								deliver = false;
							}
							else if (Parameters["SequenceCompleted"] == "0" && CurrentDestination.StateChecking == StateCheckingModes.Pickup)
							{
								// A pickup destination is dialled even after the instant-delivery
								// checks, as long as no sequence has completed.
								deliver = true;
							}
						}
					}
					// After a transfer the call id may change. This waits up to 10 s for it.
					if (Parameters["WaitForTransferComplete"] == "1" && CallID == TryGetCallId().ToString())
					{
						// The call id is compared as a string with TryGetCallId. The loop polls
						// once a second and gives up after 10 tries.
						LogString("Waiting for transfer complete...");
						int transferWaitCount = 0;
						do
						{
							if (CallID != TryGetCallId().ToString())
							{
								LogString(true, "Transfer has been completed");
								break;
							}
							else
							{
								transferWaitCount++;
								Thread.Sleep(1000);
							}
						}
						while (transferWaitCount < 10);
					}
					if (CurrentDestination != null)
					{
						// SequenceCompleted "1" blocks every connect attempt, including pickup and
						// last agent, until the handler resets it.
						if (deliver && Parameters["SequenceCompleted"] == "0")
						{
							// Passed by ref to ConnectToEx, which may write to it. The value is
							// not read afterwards.
							object reserved = null;
							string dialNumbers = string.Empty;
							PBXResult connectResult;
							// Takes the call off hold before ringing when hold music should not
							// play during the connect attempt.
							if (Parameters["PlayHoldMusicOnConnect"] == "0" && PbxCall.IsOnHold != 0)
							{
								PbxCall.Activate();
							}
							if (CurrentDestination.StateChecking == StateCheckingModes.Pickup)
							{
								// A pickup is dialled to the plain number without remote prefix or
								// alternative numbers.
								Queues.SetCallProperty(QueueID, CallID, "Status", "Pickup");
								Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusPickup + CurrentDestination.Number);
								Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
								Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", CurrentDestination.Name);
								Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxScript.ConvertToCanonical(CurrentDestination.Number));
								Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
								Queues.SetCallProperty(QueueID, CallID, "CDRState", "Pickup");
								LogString(true, string.Format("Picking up call {0} from queue {1} to {2}({3})...", CallIdentifier, QueueIdentifier, CurrentDestination.Name, CurrentDestination.Number), Color.DarkSeaGreen);
								// A zero device mask is passed as uint.MaxValue, so every device
								// type is allowed.
								connectResult = PbxCall.ConnectToEx(CurrentDestination.Number, CurrentDestination.DeliveryTimeout, 0, "", "", ref reserved, CurrentDestination.DestinationDevices == DeviceTypes.All ? uint.MaxValue : (uint)CurrentDestination.DestinationDevices);
								// DeliveredDestinations collects every destination dialled for
								// this call. It is used after a successful connect to update or
								// remove phone call entries.
								if (!DeliveredDestinations.Contains(CurrentDestination))
								{
									DeliveredDestinations.Add(CurrentDestination);
								}
							}
							else
							{
								// RemoteN modes prefix the dial prefix of remote server N, counted
								// from 1. Example: Remote3 uses RemoteServers[2].
								if (CurrentDestination.StateChecking.ToString().Substring(0, 6) == "Remote")
								{
									// Example: StateChecking Remote3 and number 200 give
									// RemoteServers[2].DialPrefix followed by 200.
									dialNumbers = RemoteServers[int.Parse(CurrentDestination.StateChecking.ToString().Substring(CurrentDestination.StateChecking.ToString().Length - 1)) - 1].DialPrefix + CurrentDestination.Number;
								}
								// "Empty" and "Not set" are sentinel values in alternativeNumbers.
								// Any other content replaces the number with the ';'-joined
								// alternatives.
								if (!alternativeNumbers[0].Equals("Empty") && !alternativeNumbers[0].Equals("Not set"))
								{
									// Alternatives replace the number outright, including any
									// remote prefix built just before.
									dialNumbers = string.Join(";", alternativeNumbers.ToArray());
								}
								// "Empty" skips the attempt and treats the destination as busy.
								if (alternativeNumbers[0] == "Empty")
								{
									LogString(string.Format("Aborting connection attempt for call {0} from queue {1} no available members found", CallIdentifier, QueueIdentifier));
									// No dial attempt is made. The busy result leads into the busy
									// handling below, including the hold-time delay.
									connectResult = PBXResult.PBXCallTermDestinationBusy;
								}
								else
								{
									if (dialNumbers == string.Empty)
									{
										dialNumbers = CurrentDestination.Number;
									}
									Queues.SetCallProperty(QueueID, CallID, "Status", "Alerting");
									// The trailing "i" in the display marks an instant-delivery
									// attempt.
									if (Parameters["InstantDelivery"] != "1")
									{
										Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusAlerting + " (" + CurrentDestination.Number + ")");
									}
									if (Parameters["InstantDelivery"] == "1")
									{
										Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusAlerting + " (" + CurrentDestination.Number + "i)");
									}
									Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
									Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", CurrentDestination.Name);
									Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxScript.ConvertToCanonical(CurrentDestination.Number));
									Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
									Queues.SetCallProperty(QueueID, CallID, "CDRState", "Alerting");
									LogString(string.Format("Connecting call {0} from queue {1} to {2}({3}) for {4} seconds", CallIdentifier, QueueIdentifier, CurrentDestination.Name, dialNumbers, CurrentDestination.DeliveryTimeout), Color.DarkSeaGreen);
									// ConnectToEx blocks until the attempt ends or DeliveryTimeout
									// runs out. Its result picks the branch below.
									connectResult = PbxCall.ConnectToEx(dialNumbers, CurrentDestination.DeliveryTimeout, 0, "", "", ref reserved, CurrentDestination.DestinationDevices == DeviceTypes.All ? uint.MaxValue : (uint)CurrentDestination.DestinationDevices);
									if (!DeliveredDestinations.Contains(CurrentDestination))
									{
										DeliveredDestinations.Add(CurrentDestination);
									}
								}
							}
							if (connectResult == PBXResult.PBXSuccess)
							{
								// The connected name is resolved first because GetConnectedNumber
								// takes it as an argument together with the PBX's connected
								// number.
								Parameters["ConnectedName"] = GetConnectedName();
								Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
								ConnectedNameSuffix = Language.StatusSuffixAfterDisconnectConnect;
								LogString(true, string.Format("Call {0} from queue {1} is connected to {2} ({3}) wait while call has ended...", CallIdentifier, QueueIdentifier, Parameters["ConnectedName"], Parameters["ConnectedNumber"]));
								// A successful connect stores the caller-to-agent mapping, with an
								// expiry time. The lookup above reads it back.
								if (Parameters["LastAgentDelivery"] == "1" && Parameters["CallerNumber"] != string.Empty)
								{
									LogString(true, string.Format("Setting agent for calling party number {0} to: {1}", Parameters["CallerNumber"], Parameters["ConnectedNumber"]));
									Global.SetGlobalProperty("GroupDelivery:DeliveryMappingAgent:" + Parameters["CallerNumber"], Parameters["ConnectedNumber"]);
									Global.SetGlobalProperty("GroupDelivery:DeliveryMappingAgentExpirationTime:" + Parameters["CallerNumber"], DateTime.Now.AddSeconds(lastAgentExpirationTimeout));
								}
								if (Parameters["LastAgentDelivery"] == "2" && Parameters["CallerNumber"] != string.Empty)
								{
									LogString(true, string.Format("Setting employee for calling party number {0} to: {1}", Parameters["CallerNumber"], Parameters["ConnectedNumber"]));
									Global.SetGlobalProperty("GroupDelivery:DeliveryMappingEmployee:" + Parameters["CallerNumber"], Parameters["ConnectedNumber"]);
									Global.SetGlobalProperty("GroupDelivery:DeliveryMappingEmployeeExpirationTime:" + Parameters["CallerNumber"], DateTime.Now.AddSeconds(lastAgentExpirationTimeout));
								}
								// Delete takes precedence. When both flags are "1", entries are
								// removed and not changed.
								if (Parameters["DeletePhoneCallEntryOnConnect"] == "1")
								{
									LogString(true, "Delete phone call entries");
									foreach (Destination deliveredDestination in DeliveredDestinations)
									{
										// Only entries for user and group destinations are removed
										// or changed.
										if (deliveredDestination.NumberType != NumberTypes.User && deliveredDestination.NumberType != NumberTypes.Group)
										{
											continue;
										}
										LogString(true, string.Format("Phone call user entry: {0}", deliveredDestination.Name));
										CDSCache.ChangeUserPhoneCallEntry(deliveredDestination.Name, Parameters["ConnectedName"], CallIDHistory, Globals.PhoneCallEntryActions.Remove);
									}
								}
								else if (Parameters["ChangePhoneCallEntryOnConnect"] == "1")
								{
									LogString(true, "Change phone call entries");
									foreach (Destination changedDestination in DeliveredDestinations)
									{
										if (changedDestination.NumberType != NumberTypes.User && changedDestination.NumberType != NumberTypes.Group)
										{
											continue;
										}
										LogString(true, string.Format("Phone call user entry: {0}", changedDestination.Name));
										CDSCache.ChangeUserPhoneCallEntry(changedDestination.Name, Parameters["ConnectedName"], CallIDHistory, Globals.PhoneCallEntryActions.Change);
									}
								}
								Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
								Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
								Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixConnected);
								Queues.SetCallProperty(QueueID, CallID, "Status", "Connected");
								Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusConnected);
								Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
								Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetActiveConnection");
								Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", Parameters["ConnectedName"]);
								Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
								Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
								Queues.SetCallProperty(QueueID, CallID, "CDRState", "Connected");
								// Return value 41 with WaitForDisconnect hands the connected call
								// on to the next block.
								ReturnValue = 41;
								NextAction = Action.WaitForDisconnect;
								LogString(true, "Call queue return value: " + ReturnValue);
								return;
							}
							else
							{
								if (connectResult == PBXResult.PBXCallTermOriginatorDisconnected)
								{
									LogString(true, string.Format("Call {0} from queue {1} originator has been disconnected while connecting to destination", CallIdentifier, QueueIdentifier));
									// If the caller has really gone, the method returns here.
									// Otherwise the pass goes on to waiting and media handling.
									if (CheckSituationAndSendMail(true, MailNotifications.Disconnect, null))
									{
										return;
									}
								}
								else if (connectResult == PBXResult.PBXCallTermReject)
								{
									LogString(true, string.Format("Call {0} from queue {1} has been rejected", CallIdentifier, QueueIdentifier));
									Queues.SetCallProperty(QueueID, CallID, "CDRState", "Rejected");
									queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
									// The next attempt waits holdTime seconds. Example: a queue
									// time of 40 with a hold time of 5 gives 45.
									nextDeliveryTime = queueTime + holdTime;
									// A rejection or timeout sends an error mail with the reason,
									// dialled number and queue time. A busy result does not.
									CheckSituationAndSendMail(false, MailNotifications.Error, new Dictionary<string, string>() { { "%reason%", "Rejected" }, { "%deliverednumber%", PbxScript.ConvertToCanonical(CurrentDestination.Number) }, { "%deliveredtime%", queueTime.ToString() } });
								}
								else if (connectResult == PBXResult.PBXTimeout)
								{
									LogString(true, string.Format("Call {0} from queue {1} has timed out", CallIdentifier, QueueIdentifier));
									Queues.SetCallProperty(QueueID, CallID, "CDRState", "Timeout");
									queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
									nextDeliveryTime = queueTime + holdTime;
									CheckSituationAndSendMail(false, MailNotifications.Error, new Dictionary<string, string>() { { "%reason%", "Timeout" }, { "%deliverednumber%", PbxScript.ConvertToCanonical(CurrentDestination.Number) }, { "%deliveredtime%", queueTime.ToString() } });
								}
								else if (connectResult == PBXResult.PBXCallTermDestinationBusy)
								{
									LogString(true, string.Format("Call {0} from queue {1} destination is busy", CallIdentifier, QueueIdentifier));
									Queues.SetCallProperty(QueueID, CallID, "CDRState", "Busy");
									queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
									nextDeliveryTime = queueTime + holdTime;
								}
								else if (connectResult == PBXResult.PBXCallTermDestinationUnreachable)
								{
									// Unreachable and Failure take the queue time just read as
									// nextDeliveryTime without adding holdTime, so the next
									// eligible pass may retry.
									LogString(true, string.Format("Call {0} from queue {1} destination is unreachable", CallIdentifier, QueueIdentifier));
									Queues.SetCallProperty(QueueID, CallID, "CDRState", "Unreachable");
									queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
									nextDeliveryTime = queueTime++;
								}
								else if (connectResult == PBXResult.PBXFailure)
								{
									LogString(true, string.Format("Call {0} from queue {1} has failed while connecting to destination", CallIdentifier, QueueIdentifier));
									Queues.SetCallProperty(QueueID, CallID, "CDRState", "Failure");
									queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
									nextDeliveryTime = queueTime++;
								}
								else
								{
									if (connectResult == PBXResult.PBXCallTermCancelled)
									{
										// A cancelled attempt ends the queue script with return
										// value 42 and Clear, after an error mail.
										LogString(true, string.Format("Call {0} from queue {1} has been cancelled by server", CallIdentifier, QueueIdentifier));
										Queues.SetCallProperty(QueueID, CallID, "CDRState", "Cancelled");
										ReturnValue = 42;
										NextAction = Action.Clear;
										LogString(true, "Call queue return value: " + ReturnValue);
										CheckSituationAndSendMail(false, MailNotifications.Error, null);
										return;
									}
									else
									{
										LogString(true, string.Format("Call {0} from queue {1} returned value: {2}", CallIdentifier, QueueIdentifier, connectResult));
										Queues.SetCallProperty(QueueID, CallID, "CDRState", connectResult.ToString());
										queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
										// Any other result is recorded under its enum name and
										// waits holdTime like a timeout.
										nextDeliveryTime = queueTime + holdTime;
									}
								}
								// In LongestWaiting mode a failed attempt stamps the destination
								// with the current time. It then moves behind destinations that
								// have waited longer.
								if (connectResult != PBXResult.PBXSuccess && connectResult != PBXResult.PBXCallTermOriginatorDisconnected)
								{
									if (deliveryMode == DeliveryModes.LongestWaiting)
									{
										LogString(true, string.Format("Save destination number in queue controller global store (GroupDelivery:LongestWaiting:{0}={1})", CurrentDestination.Number, DateTime.Now));
										// Stamped only for failed attempts, so a destination that
										// often fails moves behind destinations that have waited
										// longer.
										Global.SetGlobalProperty("GroupDelivery:LongestWaiting:" + CurrentDestination.Number, DateTime.Now);
									}
								}
							}
						}
					}
					// After any attempt, the CDR destination fields are set back to the queue's
					// own user and called number while the call waits.
					Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", PbxUser.Name);
					Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxCall.CalledPartyNumber);
					if (!Connected)
					{
						// Calls not answered by the device check above are answered here, on the
						// first pass that gets this far.
						LogString(string.Format("Accept call {0} from queue {1}", CallIdentifier, QueueIdentifier));
						Queues.SetCallProperty(QueueID, CallID, "CDRScriptConnectDate", DateTime.Now);
						PbxCall.PlayMessage("Announcements/Silence_200ms.wav", 0, 0, null);
						Connected = true;
					}
					if (CheckSituationAndSendMail(true, MailNotifications.Disconnect, null))
					{
						return;
					}
					// Taking the call off hold here lets the Hold call further down start again
					// with the new music.
					if (PbxCall.IsOnHold != 0 && ParametersChanged.Contains("HoldMusic"))
					{
						LogString(string.Format("Hold music {0} from queue {1} changed to {2}", CallIdentifier, QueueIdentifier, Parameters["HoldMusic"]));
						PbxCall.Activate();
					}
					// The flag is cleared only after the reactivate check, which is why it was not
					// removed with the other changed parameters.
					ParametersChanged.Remove("HoldMusic");
					// Holds the caller before the welcome when PlayHoldMusicOnWelcome is set. Hold
					// is skipped if the call is already on hold or no music is set.
					if ((Parameters["PlayHoldMusicOnWelcome"] == "1" && Parameters["AnnouncementWelcome"] != "0") || ParametersChanged.Contains("HoldMusic"))
					{
						Queues.SetCallProperty(QueueID, CallID, "Status", "Waiting...");
						Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusWaiting);
						Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
						Queues.SetCallProperty(QueueID, CallID, "CDRState", "OnHold");
						if (PbxCall.IsOnHold == 0 && Parameters["HoldMusic"] != string.Empty && Parameters["HoldMusic"] != "0")
						{
							LogString(string.Format("Putting call {0} from queue {1} on hold ({2}) for welcome announcement", CallIdentifier, QueueIdentifier, Parameters["HoldMusic"]));
							if (PbxCall.Hold(Parameters["HoldMusic"]) == 0)
							{
								LogString(true, string.Format("Call {0} from queue {1} put on hold", CallIdentifier, QueueIdentifier));
							}
							else
							{
								LogString(true, string.Format("Error while putting call {0} from queue {1} on hold, trying to proceed...", CallIdentifier, QueueIdentifier));
							}
						}
					}
					if (CheckSituationAndSendMail(true, MailNotifications.Disconnect, null))
					{
						return;
					}
					if (Parameters["AnnouncementWelcome"] != "0")
					{
						// Every welcome file plays in order. With
						// AnnouncementWelcomeDTMFControlDigits set, the file plays through
						// GetDtmfInput, and a key pressed during playback yields a confirmation
						// beep or silence.
						foreach (AnnouncementFile welcomeAnnouncementFile in WelcomeAnnouncementFiles)
						{
							LogString(string.Format("Playing welcome announcement: {0} from queue {1} {2}", welcomeAnnouncementFile.Name, QueueIdentifier, (Parameters["PlayWelcomeBeforeConnect"] == "1" ? "before first connection attempt" : "")));
							Queues.SetCallProperty(QueueID, CallID, "Status", "Playing welcome...");
							Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusPlayingWelcome);
							Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "(" + Path.GetFileName(welcomeAnnouncementFile.Name) + ")");
							Queues.SetCallProperty(QueueID, CallID, "CDRState", "WelcomeAnnouncement");
							if (Parameters["AnnouncementWelcomeDTMFControlDigits"] == string.Empty)
							{
								PbxCall.PlayMessage(welcomeAnnouncementFile.Name, 0, 0, null);
							}
							else if (PbxCall.GetDtmfInput(welcomeAnnouncementFile.Name, 0, 0, Parameters["AnnouncementWelcomeDTMFControlDigits"], 0, ref Dummy, 0, null) == PBXResult.PBXSuccess)
							{
								PbxCall.PlayMessage((Parameters["AnnouncementWelcomeDTMFControlConfirmation"] == "1" ? "Beep.wav" : "Announcements/Silence_200ms.wav"), 0, 0, null);
							}
							if (welcomeAnnouncementFile.Position != string.Empty)
							{
								// The position is read fresh, so it reflects any movement during
								// the welcome.
								AnnounceNumber(Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Position", 0)), welcomeAnnouncementFile.Position);
							}
							Queues.SetCallProperty(QueueID, CallID, "Status", "Waiting...");
							Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusWaiting);
							Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
							Queues.SetCallProperty(QueueID, CallID, "CDRState", "OnHold");
						}
						// Scheduling restarts from the end of the welcome. Example: a welcome
						// ending at queue time 12 with AnnouncementTimeout 30 puts the first
						// announcement at 42.
						queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
						if (Parameters["AnnouncementFile"] != "0" && announcementTimeout != 0)
						{
							nextActionType = ActionType.Announcement;
							nextActionTime = queueTime + announcementTimeout;
						}
						else if (Parameters["AnnouncementFile"] == "0" || announcementTimeout == 0)
						{
							if (Parameters["SelectionFile"] != "0" && selectionTimeout != 0)
							{
								nextActionType = ActionType.Selection;
								nextActionTime = queueTime + selectionTimeout;
							}
							else if (Parameters["SelectionFile"] == "0" && selectionTimeout == 0 && Parameters["AnnouncementFile"] == "0" && announcementTimeout == 0)
							{
								nextActionType = ActionType.None;
							}
						}
					}
					// The welcome plays once. Clearing and locking the parameter keeps later
					// passes and custom changes from replaying it.
					Parameters["AnnouncementWelcome"] = "0";
					ParametersLocked.Add("AnnouncementWelcome");
					Parameters["PlayWelcomeBeforeConnect"] = "0";
					ParametersLocked.Add("PlayWelcomeBeforeConnect");
					if (CheckSituationAndSendMail(true, MailNotifications.Disconnect, null))
					{
						return;
					}
					Queues.SetCallProperty(QueueID, CallID, "Status", "Waiting...");
					Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusWaiting);
					Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
					Queues.SetCallProperty(QueueID, CallID, "CDRState", "OnHold");
					// Puts the call on hold after the welcome, and again on any pass where the
					// call has been taken off hold. A failed Hold is only logged.
					if (PbxCall.IsOnHold == 0 && Parameters["HoldMusic"] != string.Empty && Parameters["HoldMusic"] != "0")
					{
						LogString(string.Format("Putting call {0} from queue {1} on hold ({2})", CallIdentifier, QueueIdentifier, Parameters["HoldMusic"]));
						if (PbxCall.Hold(Parameters["HoldMusic"]) == 0)
						{
							LogString(true, string.Format("Call {0} from queue {1} put on hold", CallIdentifier, QueueIdentifier));
						}
						else
						{
							LogString(true, string.Format("Error while putting call {0} from queue {1} on hold, trying to proceed...", CallIdentifier, QueueIdentifier));
						}
					}
					if (CheckSituationAndSendMail(true, MailNotifications.Disconnect, null))
					{
						return;
					}
					queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
					// An announcement plays only when no welcome or selection phase is pending.
					// The schedule still advances when it does not play.
					if (nextActionType == ActionType.Announcement && queueTime >= nextActionTime)
					{
						// With SelectionAfterFirstConnect still "1", announcements are held back
						// until the after-first-connect menu has run on the second pass.
						if (Parameters["PlayWelcomeBeforeConnect"] == "0" && Parameters["SelectionAfterFirstConnect"] == "0" && Parameters["SelectionBeforeFirstConnect"] == "0" && Parameters["AnnouncementFile"] != "0" && announcementTimeout != 0)
						{
							LogString(string.Format("Call {0} from queue {1} has reached announcement timeout at {2} seconds", CallIdentifier, QueueIdentifier, queueTime));
							// The file at announcementIndex plays, so consecutive announcement
							// turns step through the list.
							LogString(true, string.Format("Playing announcement: {0} from queue {1}", AnnouncementFiles[announcementIndex].Name, CallIdentifier));
							Queues.SetCallProperty(QueueID, CallID, "Status", "Playing announcement");
							Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusPlayingAnnouncement);
							Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "(" + Path.GetFileName(AnnouncementFiles[announcementIndex].Name) + ")");
							Queues.SetCallProperty(QueueID, CallID, "CDRState", "Announcement");
							if (Parameters["AnnouncementDTMFControlDigits"] == string.Empty)
							{
								PbxCall.PlayMessage(AnnouncementFiles[announcementIndex].Name, 0, 0, null);
							}
							else if (PbxCall.GetDtmfInput(AnnouncementFiles[announcementIndex].Name, 0, 0, Parameters["AnnouncementDTMFControlDigits"], 0, ref Dummy, 0, null) == PBXResult.PBXSuccess)
							{
								PbxCall.PlayMessage((Parameters["AnnouncementDTMFControlConfirmation"] == "1" ? "Beep.wav" : "Announcements/Silence_200ms.wav"), 0, 0, null);
							}
							if (AnnouncementFiles[announcementIndex].Position != string.Empty)
							{
								AnnounceNumber(Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Position", 0)), AnnouncementFiles[announcementIndex].Position);
							}
							Queues.SetCallProperty(QueueID, CallID, "Status", "Waiting...");
							Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusWaiting);
							Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
							Queues.SetCallProperty(QueueID, CallID, "CDRState", "OnHold");
						}
						queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
						// After an announcement, a configured menu comes next. Example: with
						// intervals of 30 and 60, an announcement ending at 31 schedules a menu at
						// 91, and that menu schedules the next announcement.
						if (Parameters["SelectionFile"] != "0" && selectionTimeout != 0)
						{
							nextActionType = ActionType.Selection;
							nextActionTime = queueTime + selectionTimeout;
						}
						else if (Parameters["AnnouncementFile"] != "0" && announcementTimeout != 0)
						{
							nextActionType = ActionType.Announcement;
							nextActionTime = queueTime + announcementTimeout;
						}
						else if (Parameters["SelectionFile"] == "0" && selectionTimeout == 0 && Parameters["AnnouncementFile"] == "0" && announcementTimeout == 0)
						{
							nextActionType = ActionType.None;
						}
						// Example: three files with AnnouncementRepeat "2" play in the order 0, 1,
						// 2, 2, 2 and so on.
						announcementIndex++;
						// AnnouncementRepeat 0 stops after the last file, 2 repeats the last file,
						// and any other value cycles back to the first.
						if (announcementIndex > AnnouncementFiles.Count - 1 && Parameters["AnnouncementRepeat"] == "0")
						{
							announcementIndex = 0;
							Parameters["AnnouncementFile"] = "0";
							// Clearing and locking AnnouncementFile ends all further announcements
							// for this call.
							ParametersLocked.Add("AnnouncementFile");
						}
						else if (announcementIndex > AnnouncementFiles.Count - 1 && Parameters["AnnouncementRepeat"] == "2")
						{
							announcementIndex = AnnouncementFiles.Count - 1;
						}
						else if (announcementIndex > AnnouncementFiles.Count - 1)
						{
							announcementIndex = 0;
						}
					}
					queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
					// The menu runs when it is due, on the first pass when
					// SelectionBeforeFirstConnect is "1", or from the second pass on when
					// SelectionAfterFirstConnect is "1".
					if ((nextActionType == ActionType.Selection && queueTime >= nextActionTime) || Parameters["SelectionBeforeFirstConnect"] == "1" || (Parameters["SelectionAfterFirstConnect"] == "1" && afterFirstLoop))
					{
						// Even the before- and after-first-connect menus need a selection file and
						// a nonzero selection timeout. Otherwise only the rescheduling below runs.
						if (Parameters["SelectionFile"] != "0" && selectionTimeout != 0)
						{
							if (Parameters["SelectionAfterFirstConnect"] == "1")
							{
								LogString(string.Format("Call {0} from queue {1} has reached selection state after first connect", CallIdentifier, QueueIdentifier));
							}
							else if (Parameters["SelectionBeforeFirstConnect"] == "1")
							{
								LogString(string.Format("Call {0} from queue {1} has reached selection state before first connect", CallIdentifier, QueueIdentifier));
							}
							else
							{
								LogString(string.Format("Call {0} from queue {1} has reached selection timeout at {2} seconds", CallIdentifier, QueueIdentifier, queueTime));
							}
							// Example: keys 1 and 2 configured, every other digit set to
							// "Nothing", and an asterisk action present give the allowed digits
							// "12*".
							string allowedDigits = string.Empty;
							string selectionKey = string.Empty;
							object dtmfInput = null;
							// Keys set to "Nothing" are left out of the accepted DTMF digits.
							for (int digit = 0; digit <= 9; digit++)
							{
								if (!Parameters["SelectionKey" + digit].Equals("Nothing", StringComparison.OrdinalIgnoreCase))
								{
									allowedDigits = allowedDigits + digit;
								}
							}
							if (!Parameters["SelectionKeyAsterisk"].Equals("Nothing", StringComparison.OrdinalIgnoreCase))
							{
								allowedDigits = allowedDigits + "*";
							}
							if (!Parameters["SelectionKeyHash"].Equals("Nothing", StringComparison.OrdinalIgnoreCase))
							{
								allowedDigits = allowedDigits + "#";
							}
							LogString(true, string.Format("Playing selection announcement (wait {0} seconds for dtmf digits {1}): {2}", selectionDtmfTimeout, allowedDigits, SelectionFiles[0].Name));
							Queues.SetCallProperty(QueueID, CallID, "Status", "Selection menu");
							Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusSelection);
							Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "(" + Path.GetFileName(SelectionFiles[0].Name) + ")");
							Queues.SetCallProperty(QueueID, CallID, "CDRState", "SelectionAnnouncement");
							// With PlayHoldMusicOnSelection "0", the call is taken off hold so the
							// menu plays without music.
							if (Parameters["PlayHoldMusicOnSelection"] == "0")
							{
								PbxCall.Activate();
							}
							// dtmfInput receives the key pressed. If no key arrives, it stays
							// null.
							if (PbxCall.GetDtmfInput(SelectionFiles[0].Name, 0, 0, allowedDigits, selectionDtmfTimeout, ref dtmfInput, 0, null) == PBXResult.PBXSuccess)
							{
								PbxCall.PlayMessage((Parameters["SelectionDTMFConfirmation"] == "1" ? "Beep.wav" : "Announcements/Silence_200ms.wav"), 0, 0, null);
							}
							Queues.SetCallProperty(QueueID, CallID, "Status", "Waiting...");
							Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusWaiting);
							Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
							Queues.SetCallProperty(QueueID, CallID, "CDRState", "OnHold");
							// Convert.ToString of a null object gives an empty string, which the
							// default case maps to "Timeout".
							string pressedDigit = Convert.ToString(dtmfInput);
							switch (pressedDigit)
							{
								case "0":
								case "1":
								case "2":
								case "3":
								case "4":
								case "5":
								case "6":
								case "7":
								case "8":
								case "9":
									{
										selectionKey = pressedDigit;
										break;
									}
								case "*":
									{
										selectionKey = "Asterisk";
										break;
									}
								case "#":
									{
										selectionKey = "Hash";
										break;
									}
								default:
									{
										selectionKey = "Timeout";
										break;
									}
							}
							// Keys map to parameter names such as SelectionKeyAsterisk or
							// SelectionKeyTimeoutDestination. No input selects the Timeout entry.
							Parameters["SelectionAction"] = Parameters["SelectionKey" + selectionKey];
							Parameters["SelectionDestination"] = Parameters["SelectionKey" + selectionKey + "Destination"];
							LogString(true, string.Format("Selection menu: (DTMF: {0} Action: {1} Destination: {2})", dtmfInput, Parameters["SelectionAction"], Parameters["SelectionDestination"]));
							if (!string.IsNullOrEmpty(pressedDigit))
							{
								Queues.SetCallProperty(QueueID, CallID, "CDRState", "DTMF" + dtmfInput + "pressed");
							}
							// Exit ends the queue script. Voicemail, connect and both callbacks
							// return 49 with the Selection action and leave their choice in the
							// Selection parameters. Nothing and unknown actions keep the call
							// waiting.
							switch (Parameters["SelectionAction"].ToLower())
							{
								case "nothing":
									{
										break;
									}
								case "exit":
									{
										Parameters["SelectionDestination"] = "0";
										Parameters["SelectionVoicemail"] = "0";
										Parameters["SelectionSimpleCallback"] = "0";
										Parameters["SelectionAdvancedCallback"] = "0";
										// The exit code is 65 followed by the pressed digit, for
										// example 653 for key 3. Plain 65 is used when the result
										// is not a number.
										if (!int.TryParse("65" + dtmfInput, out ReturnValue))
										{
											// A timed-out menu whose timeout action is Exit has no
											// digit, so "65" parses to 65.
											ReturnValue = 65;
										}
										NextAction = Action.End;
										LogString(true, "Call queue return value: " + ReturnValue);
										return;
									}
								case "voicemail":
									{
										Parameters["SelectionDestination"] = "0";
										Parameters["SelectionVoicemail"] = "1";
										Parameters["SelectionSimpleCallback"] = "0";
										Parameters["SelectionAdvancedCallback"] = "0";
										ReturnValue = 49;
										NextAction = Action.Selection;
										LogString(true, "Call queue return value: " + ReturnValue);
										return;
									}
								case "connect":
									{
										// Connect keeps the SelectionDestination copied from the
										// key's destination parameter, while the other choices
										// reset it to "0".
										Parameters["SelectionVoicemail"] = "0";
										Parameters["SelectionSimpleCallback"] = "0";
										Parameters["SelectionAdvancedCallback"] = "0";
										ReturnValue = 49;
										NextAction = Action.Selection;
										LogString(true, "Call queue return value: " + ReturnValue);
										return;
									}
								case "simplecallback":
									{
										Parameters["SelectionDestination"] = "0";
										Parameters["SelectionVoicemail"] = "0";
										Parameters["SelectionSimpleCallback"] = "1";
										Parameters["SelectionAdvancedCallback"] = "0";
										ReturnValue = 49;
										NextAction = Action.Selection;
										LogString(true, "Call queue return value: " + ReturnValue);
										return;
									}
								case "advancedcallback":
									{
										Parameters["SelectionDestination"] = "0";
										Parameters["SelectionVoicemail"] = "0";
										Parameters["SelectionSimpleCallback"] = "0";
										Parameters["SelectionAdvancedCallback"] = "1";
										ReturnValue = 49;
										NextAction = Action.Selection;
										LogString(true, "Call queue return value: " + ReturnValue);
										return;
									}
								default:
									{
										break;
									}
							}
						}
						queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
						// After a menu, an announcement comes next if one is configured, so the
						// two actions alternate.
						if (Parameters["AnnouncementFile"] != "0" && announcementTimeout != 0)
						{
							nextActionType = ActionType.Announcement;
							nextActionTime = queueTime + announcementTimeout;
						}
						else if (Parameters["SelectionFile"] != "0" && selectionTimeout != 0)
						{
							nextActionType = ActionType.Selection;
							nextActionTime = queueTime + selectionTimeout;
						}
						else if (Parameters["SelectionFile"] == "0" && selectionTimeout == 0 && Parameters["AnnouncementFile"] == "0" && announcementTimeout == 0)
						{
							nextActionType = ActionType.None;
						}
						// SelectionRepeat 0 offers the menu only once.
						if (Parameters["SelectionRepeat"] == "0")
						{
							// Clearing and locking SelectionFile also stops the before- and
							// after-first-connect menus from running again.
							Parameters["SelectionFile"] = "0";
							ParametersLocked.Add("SelectionFile");
						}
					}
					// The before- and after-first-connect selections each run once, then their
					// flags are cleared and locked.
					if (Parameters["SelectionBeforeFirstConnect"] == "1")
					{
						// Only one of the two flags is cleared per pass. The before-first-connect
						// flag goes first, and the after flag waits for a pass with afterFirstLoop
						// set.
						Parameters["SelectionBeforeFirstConnect"] = "0";
						ParametersLocked.Add("SelectionBeforeFirstConnect");
					}
					else if (Parameters["SelectionAfterFirstConnect"] == "1" && afterFirstLoop)
					{
						Parameters["SelectionAfterFirstConnect"] = "0";
						ParametersLocked.Add("SelectionAfterFirstConnect");
					}
					Queues.SetCallProperty(QueueID, CallID, "Status", "Waiting...");
					Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusWaiting);
					Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
					Queues.SetCallProperty(QueueID, CallID, "CDRState", "OnHold");
					// One second by default, and two seconds with custom delivery or instant
					// delivery, where each pass does more work.
					int sleepTime = 1000;
					if (Parameters["CustomDelivery"] == "1")
					{
						sleepTime = 2000;
					}
					if (Parameters["InstantDelivery"] == "1")
					{
						sleepTime = 2000;
					}
					// A HoldTime of -1 disables the pause between passes.
					if (Parameters["HoldTime"] == "-1")
					{
						sleepTime = 0;
					}
					LogString(string.Format("Sleep for {0} milliseconds...", sleepTime));
					if (sleepTime != 0)
					{
						Thread.Sleep(sleepTime);
					}
					// Re-arms the custom handler for the next pass and marks that the first pass
					// is over.
					callCustomDelivery = true;
					afterFirstLoop = true;
					LogString(string.Format("List event timing and status information (end of loop) for call {0}", QueueIdentifier));
					queueTime = Convert.ToInt32(Queues.GetCallProperty(QueueID, CallID, "Duration", queueTime));
					Parameters["CallerName"] = PbxCall.CallingPartyName;
					Parameters["CallerNumber"] = PbxScript.ConvertToCanonical(PbxCall.CallingPartyNumber);
					Parameters["CallingDeviceType"] = PbxCall.CallingDeviceType;
					Queues.SetCallProperty(QueueID, CallID, "CallerName", Parameters["CallerName"]);
					Queues.SetCallProperty(QueueID, CallID, "CallerNumber", Parameters["CallerNumber"]);
					LogString(true, string.Format("Queue time: {0} Position: {1} Next action: {2} Next action timeout: {3} Welcome before connect: {4} Selection before connect: {5} Selection after connect: {6}", queueTime, position, nextActionType, nextActionTime, Parameters["PlayWelcomeBeforeConnect"], Parameters["SelectionBeforeFirstConnect"], Parameters["SelectionAfterFirstConnect"]));
					LogString(true, string.Format("Caller name: {0} Caller number: {1} Calling device: {2}", Parameters["CallerName"], Parameters["CallerNumber"], Parameters["CallingDeviceType"]));
					// The call id can change during the pass, for example after a transfer.
					// CallIDUpdated tracks the latest nonzero id, and CallIdentifier is rebuilt
					// from it for log lines.
					int currentCallId = TryGetCallId();
					if (currentCallId != CallIDUpdated)
					{
						Tracing.ScriptingEngine.LogInt(Level.Message, CallID + ": QueueScriptingEngine::BlockProcessCall:CallId has changed from " + CallIDUpdated.ToString() + " to", currentCallId);
						LogString(string.Format("CallId has changed from {0} to {1}", CallIDUpdated, currentCallId));
						// A call id of 0 is logged but not taken over. The previous id is kept.
						if (currentCallId != 0)
						{
							CallIDUpdated = currentCallId;
						}
						CallIdentifier = "(" + CallIDUpdated + ")";
					}
					// A last hang-up check before the loop test, so a caller who left during the
					// sleep is not processed again.
					if (CheckSituationAndSendMail(true, MailNotifications.Disconnect, null))
					{
						return;
					}
				}
			}
			while (NextAction != Action.End && NextAction != Action.Clear && NextAction != Action.Finished);
		}
	}
}
