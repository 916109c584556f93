/*
 * Handles a queued call when the queue is closed and when it escalates, using the same fallback
 * chain for both. The chain tries, in order: connect the call to a configured destination, play a
 * special voicemail file and possibly record a message, fall back to the default system voicemail,
 * and finally disconnect. Each step writes display and CDR properties onto the queue's call entry
 * through Queues.SetCallProperty and sets ReturnValue. Each step then leaves its routing decision
 * in NextAction rather than ending the call itself. In the compared Parameters strings, "0" means
 * a feature or destination is unset and "1" means an option is on.
 */
using System;
using System.Drawing;
using System.Linq;
using IpPbxSrv;

namespace PriviTro
{
    #region Scripting Engine

    public partial class ScriptingEngine
    {
        /// <summary>
        /// Routes a call that arrived while the queue is closed. The method returns as soon as one
        /// stage succeeds; a failed connect attempt does not return, so control falls through to
        /// the voicemail stage.
        /// </summary>
        void BlockClosed()
        {
            LogString("Call queue is closed");
            // The closed notification mail is sent before any routing choice. Its boolean result
            // is ignored here, unlike the later calls that pass true and act on the result.
            CheckSituationAndSendMail(false, MailNotifications.Closed);

            // Any value other than "0" is treated as a number to dial.
            if (Parameters["ClosedDestination"] != "0")
            {
                LogString(true, "Connect to call queue closed destination");
                // These properties are written before the connect attempt, so the queue display
                // shows "connecting to" the destination while it is tried. They are overwritten if
                // the connection succeeds and left as they are if it fails.
                Queues.SetCallProperty(QueueID, CallID, "Status", "Connected");
                Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusConnected);
                Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusConnectingTo + Parameters["ClosedDestination"]);
                Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixLoggedOff);
                Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["LoggedOffStyleSheet"]);
                Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Closed queue destination");
                // The CDR stores the destination in canonical form, while ConnectToEx below is
                // given the raw parameter value.
                Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxScript.ConvertToCanonical(Parameters["ClosedDestination"]));
                Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
                Queues.SetCallProperty(QueueID, CallID, "CDRState", "Alerting");

                // 71 is set as soon as a closed destination is configured and survives a failed
                // connect. Only the special voicemail branch replaces it, with 72. The default
                // voicemail and disconnect paths leave 71 in place.
                ReturnValue = 71;
                LogString(true, "Call queue return value: " + ReturnValue);
                // Placeholder for the ref argument that ConnectToEx requires; its value afterwards
                // is not read.
                object dummy = null;

                // "1" hands the call to the destination's own script: ConnectToEx gets 1, success
                // is PBXDestinationScriptStarted, and the next action is End. Any other value
                // bridges the call: ConnectToEx gets 0, success is PBXSuccess, and the next action
                // is WaitForDisconnect.
                if (Parameters["ClosedProceedWithDestinationScript"] == "1")
                {
                    // A held call is resumed before transfer only when ActivateCallOnExit is "1";
                    // a nonzero IsOnHold counts as held.
                    if (Parameters["ActivateCallOnExit"] == "1" && PbxCall.IsOnHold != 0)
                    {
                        PbxCall.Activate();
                    }
                    LogString(true, string.Format("Connecting call {0} from queue {1} to {2} for {3} seconds", CallIdentifier, QueueIdentifier, Parameters["ClosedDestination"], Parameters["ClosedDestinationTimeout"]), Color.DarkSeaGreen);
                    // int.Parse throws if ClosedDestinationTimeout is not an integer string, so
                    // the parameter must hold a whole number of seconds, for example "30".
                    PBXResult connectResult = PbxCall.ConnectToEx(Parameters["ClosedDestination"], int.Parse(Parameters["ClosedDestinationTimeout"]), 1, "", "", ref dummy, uint.MaxValue);
                    if (connectResult == PBXResult.PBXDestinationScriptStarted)
                    {
                        // The connected name and number are kept in Parameters as well as on the
                        // queue entry. ConnectedNameSuffixAfterDisconnect is set now, so the
                        // closed suffix is ready once the call ends.
                        Parameters["ConnectedName"] = GetConnectedName();
                        Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
                        ConnectedNameSuffixAfterDisconnect = Language.StatusSuffixAfterDisconnectClosed;

                        Queues.SetCallProperty(QueueID, CallID, "Status", "Destination script");
                        Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDestinationScript);
                        Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
                        Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetActiveConnection");
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixClosed);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Closed queue destination");
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
                        Queues.SetCallProperty(QueueID, CallID, "CDRState", "Destination script");
                        // The destination script now has the call, so this engine ends instead of
                        // waiting for the disconnect as the bridged branch does.
                        NextAction = Action.End;
                        return;
                    }
                }
                else
                {
                    if (Parameters["ActivateCallOnExit"] == "1" && PbxCall.IsOnHold != 0)
                    {
                        PbxCall.Activate();
                    }
                    LogString(true, string.Format("Connecting call {0} from queue {1} to {2} for {3} seconds", CallIdentifier, QueueIdentifier, Parameters["ClosedDestination"], Parameters["ClosedDestinationTimeout"]), Color.DarkSeaGreen);
                    PBXResult connectResult = PbxCall.ConnectToEx(Parameters["ClosedDestination"], int.Parse(Parameters["ClosedDestinationTimeout"]), 0, "", "", ref dummy, uint.MaxValue);
                    // Any result other than PBXSuccess, such as no answer within the timeout,
                    // skips this block and falls through to the voicemail checks.
                    if (connectResult == PBXResult.PBXSuccess)
                    {
                        Parameters["ConnectedName"] = GetConnectedName();
                        Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
                        ConnectedNameSuffixAfterDisconnect = Language.StatusSuffixAfterDisconnectClosed;

                        Queues.SetCallProperty(QueueID, CallID, "Status", "Connected");
                        Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusConnected);
                        Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
                        Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetActiveConnection");
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixClosed);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Closed queue destination");
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
                        Queues.SetCallProperty(QueueID, CallID, "CDRState", "Connected");
                        // The call is bridged but still owned by this engine, which waits for it
                        // to end.
                        NextAction = Action.WaitForDisconnect;
                        return;
                    }
                }
            }

            // Reached when no closed destination is set or the connect attempt did not succeed.
            if (Parameters["ClosedVoicemail"] != "0")
            {
                // A file value of "0" means no special closed voicemail, which leads to the
                // default voicemail below.
                if (Parameters["ClosedVoicemailFile"] != "0")
                {
                    LogString(true, "Connect to special Closed voicemail");
                    // Parameters keeps the "finished" text for later, while the queue display
                    // shows the "started" text during playback.
                    Parameters["ConnectedName"] = Language.StatusVoicemailFinished;
                    Queues.SetCallProperty(QueueID, CallID, "Status", "Voicemail");
                    Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusVoicemail);
                    Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusVoicemailStarted);
                    Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixClosedSpecialVoicemail);
                    Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["LoggedOffStyleSheet"]);
                    Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Special closed queue voicemail");
                    // Voicemail has no separate destination number, so both CDR numbers record the
                    // number originally called.
                    Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxCall.CalledPartyNumber);
                    Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Special closed queue voicemail");
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", PbxCall.CalledPartyNumber);
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
                    Queues.SetCallProperty(QueueID, CallID, "CDRState", "Voicemail");
                    LogString(true, string.Format("Playing closed voicemail file: {0}", Parameters["ClosedVoicemailFile"]));
                    // The announcement plays fully before any recording starts.
                    PbxCall.PlayMessage(Parameters["ClosedVoicemailFile"], 0, 0, null);

                    // When the check returns true, recording is skipped, but the method still
                    // reports 72 and clears the call.
                    if (!CheckSituationAndSendMail(true, MailNotifications.None))
                    {
                        RecordVoicemailAndSendMail(Parameters["ClosedVoicemailAddress"]);
                    }

                    // 72 marks an exit through the special closed voicemail, distinguishing it
                    // from the destination attempt's 71.
                    ReturnValue = 72;
                    LogString(true, "Call queue return value: " + ReturnValue);
                    NextAction = Action.Clear;
                    return;
                }
                // "Special closed queue voicemail" is disabled, so play the "Default system voicemail"
                NextAction = Action.DefaultVoicemail;

                // A true result overrides DefaultVoicemail with Clear, so the default voicemail is
                // not played.
                if (CheckSituationAndSendMail(true, MailNotifications.None))
                {
                    NextAction = Action.Clear;
                }
                return;
            }

            // Both "Connect to closed queue destination" and "Special closed queue voicemail" are disabled, so disconnect the call directly
            Queues.SetCallProperty(QueueID, CallID, "Status", "Disconnected");
            // Only display properties change here; no CDR fields are written. ReturnValue keeps 71
            // if a destination was configured and is not set by this method otherwise.
            Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDisconnected);
            Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
            Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");

            // Clear leaves it to the caller to end the call.
            NextAction = Action.Clear;
            return;
        }


        /// <summary>
        /// Mirrors BlockClosed using the Escalation parameters, return values 21 and 22, and
        /// escalation suffixes. It differs in two ways: no notification mail is sent on entry, and
        /// EscalationStyleSheet is kept after a successful connect instead of
        /// ColorSetActiveConnection.
        /// </summary>
        void BlockEscalation()
        {
            LogString("Call queue escalation");
            // "0" means no escalation destination; a failed connect falls through to the
            // escalation voicemail checks.
            if (Parameters["EscalationDestination"] != "0")
            {
                LogString(true, "Connect to call queue escalation destination");
                Queues.SetCallProperty(QueueID, CallID, "Status", "Connected");
                Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusConnected);
                Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusConnectingTo + Parameters["EscalationDestination"]);
                Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixEscalation);
                Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["EscalationStyleSheet"]);
                Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Escalation destination");
                Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxScript.ConvertToCanonical(Parameters["EscalationDestination"]));
                Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
                Queues.SetCallProperty(QueueID, CallID, "CDRState", "Alerting");

                // 21 stays in place if the connect fails and the default voicemail or disconnect
                // follows; only the special escalation voicemail replaces it, with 22.
                ReturnValue = 21;
                LogString(true, "Call queue return value: " + ReturnValue);
                object dummy = null;

                // As in the closed block, "1" hands over to the destination script (flag 1, ends
                // on PBXDestinationScriptStarted), and anything else bridges (flag 0, waits on
                // PBXSuccess).
                if (Parameters["EscalationProceedWithDestinationScript"] == "1")
                {
                    if (Parameters["ActivateCallOnExit"] == "1" && PbxCall.IsOnHold != 0)
                    {
                        PbxCall.Activate();
                    }
                    LogString(true, string.Format("Connecting call {0} from queue {1} to {2} for {3} seconds", CallIdentifier, QueueIdentifier, Parameters["EscalationDestination"], Parameters["EscalationDestinationTimeout"]), Color.DarkSeaGreen);
                    // EscalationDestinationTimeout must parse as an integer number of seconds, or
                    // int.Parse throws before any connect is tried.
                    PBXResult connectResult = PbxCall.ConnectToEx(Parameters["EscalationDestination"], int.Parse(Parameters["EscalationDestinationTimeout"]), 1, "", "", ref dummy, uint.MaxValue);
                    if (connectResult == PBXResult.PBXDestinationScriptStarted)
                    {
                        Parameters["ConnectedName"] = GetConnectedName();
                        Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
                        ConnectedNameSuffixAfterDisconnect = Language.StatusSuffixAfterDisconnectEscalation;

                        Queues.SetCallProperty(QueueID, CallID, "Status", "Destination script");
                        Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDestinationScript);
                        Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
                        // The escalation style sheet stays on the entry even after connecting, so
                        // the connected call still looks like an escalated one.
                        Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["EscalationStyleSheet"]);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixEscalation);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Escalation destination");
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
                        Queues.SetCallProperty(QueueID, CallID, "CDRState", "Destination script");
                        // The destination script owns the call from here, so this engine stops.
                        NextAction = Action.End;
                        return;
                    }
                }
                else
                {
                    if (Parameters["ActivateCallOnExit"] == "1" && PbxCall.IsOnHold != 0)
                    {
                        PbxCall.Activate();
                    }
                    LogString(true, string.Format("Connecting call {0} from queue {1} to {2} for {3} seconds", CallIdentifier, QueueIdentifier, Parameters["EscalationDestination"], Parameters["EscalationDestinationTimeout"]), Color.DarkSeaGreen);
                    PBXResult connectResult = PbxCall.ConnectToEx(Parameters["EscalationDestination"], int.Parse(Parameters["EscalationDestinationTimeout"]), 0, "", "", ref dummy, uint.MaxValue);
                    // Any other result falls through to the escalation voicemail stage, with the
                    // "connecting to" display still set.
                    if (connectResult == PBXResult.PBXSuccess)
                    {
                        Parameters["ConnectedName"] = GetConnectedName();
                        Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
                        ConnectedNameSuffixAfterDisconnect = Language.StatusSuffixAfterDisconnectEscalation;

                        Queues.SetCallProperty(QueueID, CallID, "Status", "Connected");
                        Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusConnected);
                        Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
                        Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["EscalationStyleSheet"]);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixEscalation);
                        Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Escalation destination");
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
                        Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
                        Queues.SetCallProperty(QueueID, CallID, "CDRState", "Connected");
                        // The bridged call remains with this engine until it disconnects.
                        NextAction = Action.WaitForDisconnect;
                        return;
                    }
                }
            }

            // Reached when no escalation destination is set or connecting to it failed.
            if (Parameters["EscalationVoicemail"] != "0")
            {
                if (Parameters["EscalationVoicemailFile"] != "0")
                {
                    LogString(true, "Connect to special escalation voicemail");
                    // Parameters keeps the finished text for later, while the queue display shows
                    // the started text during playback.
                    Parameters["ConnectedName"] = Language.StatusVoicemailFinished;
                    Queues.SetCallProperty(QueueID, CallID, "Status", "Voicemail");
                    Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusVoicemail);
                    Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusVoicemailStarted);
                    Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixEscalationSpecialVoicemail);
                    Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["EscalationStyleSheet"]);
                    Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Special escalation voicemail");
                    Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxCall.CalledPartyNumber);
                    Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Special escalation voicemail");
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", PbxCall.CalledPartyNumber);
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
                    Queues.SetCallProperty(QueueID, CallID, "CDRState", "Voicemail");
                    LogString(true, string.Format("Playing escalation voicemail file: {0}", Parameters["EscalationVoicemailFile"]));
                    PbxCall.PlayMessage(Parameters["EscalationVoicemailFile"], 0, 0, null);

                    // A true result skips recording to EscalationVoicemailAddress; the call is
                    // still cleared with 22.
                    if (!CheckSituationAndSendMail(true, MailNotifications.None))
                    {
                        RecordVoicemailAndSendMail(Parameters["EscalationVoicemailAddress"]);
                    }

                    // 22 marks an exit through the special escalation voicemail.
                    ReturnValue = 22;
                    LogString(true, "Call queue return value: " + ReturnValue);
                    NextAction = Action.Clear;
                    return;
                }
                // "Special escalation voicemail" is disabled, so play the "Default system voicemail"
                NextAction = Action.DefaultVoicemail;

                // A true result replaces DefaultVoicemail with Clear, so the default voicemail is
                // skipped.
                if (CheckSituationAndSendMail(true, MailNotifications.None))
                {
                    NextAction = Action.Clear;
                }
                return;
            }

            // Both "Connect to escalation destination" and "Special escalation voicemail" are disabled, so disconnect the call directly
            Queues.SetCallProperty(QueueID, CallID, "Status", "Disconnected");
            // Only display properties are updated; the CDR is left as it was, and ReturnValue is
            // 21 if a destination was configured.
            Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDisconnected);
            Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
            Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");

            // The call is handed back for clearing without any further routing.
            NextAction = Action.Clear;
            return;
        }

    }

    #endregion
}
