/*
 * Handles the later stages of a queued call: a selection destination, queue voicemail, default
 * voicemail, the error path, and waiting for a connected call to end. Each Block method writes the
 * call's status, display text, style sheet and CDR fields into the Queues store, sets ReturnValue
 * where that path has one, and picks the next stage by setting NextAction instead of calling
 * another block. Parameters is state shared between blocks: a value of "0" turns an option off,
 * and the ConnectedName and ConnectedNumber written here are what BlockWaitForDisconnect later
 * compares against. The selection and error blocks try a destination first, then voicemail (then
 * callback for selection), and otherwise mark the call disconnected.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using Gurock.SmartInspect;
using IpPbxSrv;
using System.Data.Odbc;
using System.Drawing;
using System.Collections;
using System.Net.Mail;
using IpPbxCDSClientLib;

namespace PriviTro
{
  public partial class ScriptingEngine
  {
    /// <summary>
    /// Tries, in order, a connection to the selection destination, selection voicemail, a callback
    /// request, and finally disconnect. A connection attempt that does not return the expected
    /// PBXResult does not return from the method, so control falls through to the voicemail and
    /// callback checks.
    /// </summary>
    private void BlockSelection()
    {
      LogString("Call queue selection");
      // Any value other than "0" is treated as a number to dial.
      if (Parameters["SelectionDestination"] != "0")
      {
        LogString(true, "Connect to call queue selection destination");

        // These properties are written before dialing, so the queue display shows the attempt
        // while ConnectToEx is still running.
        Queues.SetCallProperty(QueueID, CallID, "Status", "Connected");
        Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusConnected);
        Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusConnectingTo + Parameters["SelectionDestination"]);
        Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixSelection);
        Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["SelectionStyleSheet"]);
        Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Selection destination");
        Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxScript.ConvertToCanonical(Parameters["SelectionDestination"]));
        Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
        Queues.SetCallProperty(QueueID, CallID, "CDRState", "Alerting");
        // Set before the dial so it stays 61 when a connection is made. If the dial fails, a later
        // branch may overwrite it, such as 62 for special voicemail or 64 for callback.
        ReturnValue = 61; // Selection destination
        LogString(true, "Call queue return value: " + ReturnValue);

        object connectedCallScript = null;
        // The two branches differ in three ways: the flag passed to ConnectToEx (1 or 0), the
        // result counted as success (PBXDestinationScriptStarted or PBXSuccess), and the next step
        // (End or WaitForDisconnect).
        if (Parameters["SelectionProceedWithDestinationScript"] == "1")
        {
          // The call is activated only when the option is "1" and the PBX reports it as held
          // (IsOnHold not 0).
          if (Parameters["ActivateCallOnExit"] == "1" && PbxCall.IsOnHold != 0)
            PbxCall.Activate();
          LogString(true, string.Format("Connecting call {0} from queue {1} to {2} for {3} seconds", CallIdentifier, QueueIdentifier, Parameters["SelectionDestination"], Parameters["ConnectTime"]), Color.DarkSeaGreen);
          // int.Parse throws a FormatException if ConnectTime is not an integer string. Any result
          // other than PBXDestinationScriptStarted drops through to the voicemail checks below.
          if (PbxCall.ConnectToEx(Parameters["SelectionDestination"], int.Parse(Parameters["ConnectTime"]), 1, string.Empty, string.Empty, ref connectedCallScript, uint.MaxValue) == PBXResult.PBXDestinationScriptStarted)
          {
            // Read after the connection so the stored name belongs to whoever answered.
            // GetConnectedNumber receives that name along with the PBX's connected number.
            Parameters["ConnectedName"] = GetConnectedName();
            Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
            ConnectedNameSuffixAfterDisconnect = Language.StatusSuffixAfterDisconnectSelection;

            Queues.SetCallProperty(QueueID, CallID, "Status", "Destination script");
            Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDestinationScript);
            Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
            Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["SelectionStyleSheet"]);
            Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
            Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixSelection);
            Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
            Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Selection destination");
            Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
            Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
            Queues.SetCallProperty(QueueID, CallID, "CDRState", "Destination script");

            // End hands the call over, with no disconnect monitoring by this script.
            NextAction = Action.End;
            return;
          }
        }
        else
        {
          if (Parameters["ActivateCallOnExit"] == "1" && PbxCall.IsOnHold != 0)
            PbxCall.Activate();
          LogString(true, string.Format("Connecting call {0} from queue {1} to {2} for {3} seconds", CallIdentifier, QueueIdentifier, Parameters["SelectionDestination"], Parameters["ConnectTime"]), Color.DarkSeaGreen);
          // Here only PBXSuccess counts. Any other result falls through to voicemail or callback.
          if (PbxCall.ConnectToEx(Parameters["SelectionDestination"], int.Parse(Parameters["ConnectTime"]), 0, string.Empty, string.Empty, ref connectedCallScript, uint.MaxValue) == PBXResult.PBXSuccess)
          {
            // BlockWaitForDisconnect compares this stored name with the live connected name to
            // detect a transfer, so it must be set before NextAction moves there.
            Parameters["ConnectedName"] = GetConnectedName();
            Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
            ConnectedNameSuffixAfterDisconnect = Language.StatusSuffixAfterDisconnectSelection;

            Queues.SetCallProperty(QueueID, CallID, "Status", "Connected");
            Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusConnected);
            Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
            Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["SelectionStyleSheet"]);
            Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
            Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixSelection);
            Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
            Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Selection destination");
            Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
            Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
            Queues.SetCallProperty(QueueID, CallID, "CDRState", "Connected");

            // The connected call is now monitored until it ends, and transfers are recorded along
            // the way.
            NextAction = Action.WaitForDisconnect;
            return;
          }
        }
      }

      // The outer flag enables selection voicemail. The inner file parameter chooses between a
      // special announcement ("0" means none) and the default voicemail block.
      if (Parameters["SelectionVoicemail"] != "0")
      {
        if (Parameters["SelectionVoicemailFile"] != "0")
        {
          LogString(true, "Connect to special selection voicemail");

          // The queue display shows the "started" text now, while Parameters keeps the "finished"
          // text for anything that reads ConnectedName afterwards.
          Parameters["ConnectedName"] = Language.StatusVoicemailFinished;
          Queues.SetCallProperty(QueueID, CallID, "Status", "Voicemail");
          Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusVoicemail);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusVoicemailStarted);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixSelectionSpecialVoicemail);
          Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["SelectionStyleSheet"]);
          Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Special selection voicemail");
          // With no separate destination number, the number the caller dialed is recorded as both
          // the destination and the connected number.
          Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxCall.CalledPartyNumber);
          Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Special selection voicemail");
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", PbxCall.CalledPartyNumber);
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
          Queues.SetCallProperty(QueueID, CallID, "CDRState", "Voicemail");

          LogString(true, string.Format("Playing selection voicemail file: {0}", Parameters["SelectionVoicemailFile"]));
          // The announcement plays before the situation check, so the caller hears it even if no
          // recording follows.
          PbxCall.PlayMessage(Parameters["SelectionVoicemailFile"], 0, 0);
          // A recording is made only when CheckSituationAndSendMail returns false. A true result
          // skips recording but still sets return value 62 and clears the call.
          if (CheckSituationAndSendMail(true, MailNotifications.None, null) == false)
            RecordVoicemailAndSendMail(Parameters["SelectionVoicemailAddress"]);

          ReturnValue = 62;
          LogString(true, "Call queue return value: " + ReturnValue);
          NextAction = Action.Clear;
        }
        else
        {
          // Default voicemail is the normal next stage, unless the situation check returns true,
          // in which case the call is cleared instead.
          NextAction = Action.DefaultVoicemail;
          if (CheckSituationAndSendMail(true, MailNotifications.None, null))
            NextAction = Action.Clear;
        }
        // Every voicemail path returns here, so callback is never reached while selection
        // voicemail is enabled.
        return;
      }

      // When both flags are "1", only the simple callback status is written, but the number
      // handling below is the same for both.
      if (Parameters["SelectionSimpleCallback"] == "1" || Parameters["SelectionAdvancedCallback"] == "1")
      {
        #region callback

        if (Parameters["SelectionSimpleCallback"] == "1")
        {
          LogString(true, "Simple callback has been requested");

          Queues.SetCallProperty(QueueID, CallID, "Status", "Callback");
          Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusCallback);
          Queues.SetCallProperty(QueueID, CallID, "CDRState", "SimpleCallbackRequested");
        }

        else if (Parameters["SelectionAdvancedCallback"] == "1")
        {
          LogString(true, "Advanced callback has been requested");

          Queues.SetCallProperty(QueueID, CallID, "Status", "Callback requested");
          Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusCallbackRequested);
          Queues.SetCallProperty(QueueID, CallID, "CDRState", "AdvancedCallbackRequested");
        }

        Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
        Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetActiveConnection");

        // Number entry runs only when the PBX reports no calling number, for simple and advanced
        // callback alike.
        string CallbackNumber = PbxScript.ConvertToCanonical(PbxCall.CallingPartyNumber);

        if (string.IsNullOrEmpty(CallbackNumber))
        {
          LogString(true, "Callback number is not present, asking for callback number");

          object DTMFInput = null;
          // The first digit is collected with the prompt file. Entry counts as started only if the
          // PBX returns PBXSuccess and the digit is not "#".
          if (PbxCall.GetDtmfInput("Call Queue - Callback number.wav", 0,
            0, "0123456789#", 30, ref DTMFInput, 0, null) ==
              PBXResult.PBXSuccess && DTMFInput.ToString() != "#")
          {
            LogString(true, "Digit collected: " + DTMFInput);
            PbxCall.PlayMessage("Beep.wav", 0,
              0);
            // CallbackNumber is empty at this point, so this starts the number with the first
            // digit.
            CallbackNumber += DTMFInput;

            // Later digits use a short silence file instead of the prompt. The loop ends on any
            // result other than PBXSuccess, on "#", or once the number is longer than 30
            // characters. For example, a 31st digit is appended and then the loop stops at length
            // 31.
            while (PbxCall.GetDtmfInput("Announcements/Silence_200ms.wav", 0,
              0, "0123456789#", 30, ref DTMFInput, 0, null) ==
                PBXResult.PBXSuccess)
            {
              LogString(true, "Digit collected: " + DTMFInput);
              PbxCall.PlayMessage("Beep.wav", 0,
                0);
              // "#" ends entry and is never added to the number. A first "#" ends entry before
              // this loop, with no number.
              if (DTMFInput.ToString() == "#")
                break;
              CallbackNumber = CallbackNumber + DTMFInput;
              if (CallbackNumber.Length > 30)
                break;
            }
          }

          // Registration goes ahead only when digits were entered.
          if (CallbackNumber !=  string.Empty)
          {
            // The registration announcement plays before the number is normalised and stored.
            PbxCall.PlayMessage("Call Queue - Callback registered.wav",
              0,
              0);

            Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetCallbackRequested");
            LogString(true, string.Format("Callback number has been entered: {0}", CallbackNumber));
            // A leading "0" is added before conversion: entered digits "301234567" are passed on
            // as "0301234567".
            CallbackNumber = PbxScript.ConvertToCanonical("0" + CallbackNumber);
            // The entered number replaces the PBX calling party number and the queue's
            // CallerNumber, so later readers of either see the callback number.
            PbxCall.CallingPartyNumber = CallbackNumber;
            Queues.SetCallProperty(QueueID, CallID, "CallerNumber", CallbackNumber);
            // The mail is given the number under the key "%callbacknumber%".
            CheckSituationAndSendMail(false, MailNotifications.Disconnect,
              new Dictionary<string, string> { { "%callbacknumber%", CallbackNumber } });

            // Return value 64 marks a registered callback, whether the number was typed in or
            // taken from the caller ID.
            ReturnValue = 64;
            LogString(true, "Call queue return value: " + ReturnValue);
            NextAction = Action.Clear;
          }
          else
          {
            LogString(true, "No callback number has been entered");
            // With no number there is no announcement and ReturnValue is left unchanged. Only the
            // mail is sent and the call cleared.
            CheckSituationAndSendMail(true, MailNotifications.Disconnect, null);
            NextAction = Action.Clear;
          }
          return;
        }
        // This path is used when a calling number already exists, so the caller is not prompted.
        PbxCall.PlayMessage("Call Queue - Callback registered.wav",
          0,
          0);
        Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetCallbackRequested");

        CheckSituationAndSendMail(false, MailNotifications.Disconnect,
          new Dictionary<string, string> { { "%callbacknumber%", CallbackNumber } });

        ReturnValue = 64;
        LogString(true, "Call queue return value: " + ReturnValue);
        NextAction = Action.Clear;
        return;
        #endregion
      }

      // Reached when no selection destination connected, voicemail is off, and no callback is
      // enabled.
      Queues.SetCallProperty(QueueID, CallID, "Status", "Disconnected");
      Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDisconnected);
      Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
      Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");
      NextAction = Action.Clear;
    }

    /// <summary>
    /// Applies the queue's own voicemail settings, using the same pattern as selection voicemail
    /// but with the Voicemail* parameters and return value 51.
    /// </summary>
    private void BlockQueueVoicemail()
    {
      LogString("Call queue voicemail");

      // Return values 44 and 70, set before this block runs, are turned into a CDR state. Any
      // other value leaves CDRState untouched until a branch below writes one.
      if (ReturnValue == 44)
        Queues.SetCallProperty(QueueID, CallID, "CDRState", "SizeExceeded");
      if (ReturnValue == 70)
        Queues.SetCallProperty(QueueID, CallID, "CDRState", "QueueClosed");

      if (Parameters["Voicemail"] != "0")
      {
        if (Parameters["VoicemailFile"] != "0")
        {
          LogString(true, "Connect to queue voicemail");

          Parameters["ConnectedName"] = Language.StatusVoicemailFinished;
          Queues.SetCallProperty(QueueID, CallID, "Status", "Voicemail");
          Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusVoicemail);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusVoicemailStarted);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixQueueSpecialVoicemail);
          Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["VoicemailStyleSheet"]);
          Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Special queue voicemail");
          Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxCall.CalledPartyNumber);
          Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Special queue voicemail");
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", PbxCall.CalledPartyNumber);
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
          Queues.SetCallProperty(QueueID, CallID, "CDRState", "Voicemail");

          LogString(true, string.Format("Playing queue voicemail file: {0}", Parameters["VoicemailFile"]));
          PbxCall.PlayMessage(Parameters["VoicemailFile"], 0, 0);

          // Recording happens only when the situation check returns false. The address comes from
          // the queue parameter VoicemailAddress.
          if (CheckSituationAndSendMail(true, MailNotifications.None, null) == false)
            RecordVoicemailAndSendMail(Parameters["VoicemailAddress"]);

          ReturnValue = 51;
          LogString(true, "Call queue return value: " + ReturnValue);
          NextAction = Action.Clear;
        }
        else
        {
          // With voicemail on but VoicemailFile set to "0", the call goes to the default voicemail
          // block unless the situation check returns true.
          NextAction = Action.DefaultVoicemail;
          if (CheckSituationAndSendMail(true, MailNotifications.None, null))
            NextAction = Action.Clear;
        }
        return;
      }

      // Reached only when queue voicemail is "0".
      Queues.SetCallProperty(QueueID, CallID, "Status", "Disconnected");
      Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDisconnected);
      Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
      Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");
      NextAction = Action.Clear;
    }

    /// <summary>
    /// Plays the PBX user's own voicemail welcome message and records to that user's mail address,
    /// instead of using queue parameters. The style sheet still comes from VoicemailStyleSheet.
    /// </summary>
    private void BlockDefaultVoicemail()
    {
      LogString("Default voicemail");
      LogString(true, "Connect to default voicemail");

      Parameters["ConnectedName"] = Language.StatusVoicemailFinished;
      Queues.SetCallProperty(QueueID, CallID, "Status", "Voicemail");
      Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusVoicemail);
      Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusVoicemailStarted);
      Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixDefaultVoicemail);
      Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["VoicemailStyleSheet"]);
      Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Default voicemail");
      Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxCall.CalledPartyNumber);
      Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
      Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Default voicemail");
      Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", PbxCall.CalledPartyNumber);
      Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
      Queues.SetCallProperty(QueueID, CallID, "CDRState", "Voicemail");

      // LastAction says which block sent the call here. Each value maps to a code ending in 3, and
      // if none matches, ReturnValue keeps whatever it already held.
      if (LastAction == Action.LoggedOff)
        ReturnValue = 13; // Agents logged off
      if (LastAction == Action.Closed)
        ReturnValue = 73; // Queue closed
      if (LastAction == Action.Escalation)
        ReturnValue = 23; // Escalation not connected
      if (LastAction == Action.Error)
        ReturnValue = 33; // Error handler not connected
      if (LastAction == Action.Selection)
        ReturnValue = 63; // Selection not connected
      if (LastAction == Action.QueueVoicemail)
        ReturnValue = 53; // Queue voicemail not connected
      LogString(true, "Call queue return value: " + ReturnValue);

      LogString(true, string.Format("Playing queue voicemail file: {0}", PbxUser.VoicemailWelcomeMessage));
      PbxCall.PlayMessage(PbxUser.VoicemailWelcomeMessage, 0, 0);

      // When CheckSituationAndSendMail returns true, no recording is made, but the call is still
      // cleared.
      if (CheckSituationAndSendMail(true, MailNotifications.None, null) == false)
        RecordVoicemailAndSendMail(PbxUser.VoicemailEMailAddress);

      NextAction = Action.Clear;
    }

    /// <summary>
    /// Sends the error mail first and then, depending on parameters, announces the code, sends a
    /// trace, and tries the error destination, error voicemail or disconnect in that order.
    /// </summary>
    private void BlockError()
    {
      LogString("Call queue Error");
      CheckSituationAndSendMail(false, MailNotifications.Error, null);

      if (Parameters["DebuggingMode"] != "0")
      {
        LogString(true, string.Format("Debugging mode active, output error code: {0}", ReturnValue));
        // ReturnValue is read aloud as it stands on entry, before this block sets it to 31 or 32
        // below.
        AnnounceNumber(ReturnValue, "1");
      }

      if (Parameters["SendTraceOnError"] != "0")
      {
        // SendTrace runs whenever the parameter is not "0". The value is replaced with "Done"
        // before the call.
        Parameters["SendTraceOnError"] = "Done";
        SendTrace();
      }

      // Only the destination-script form of ConnectToEx is used here. Any other result falls
      // through to the error voicemail checks.
      if (Parameters["ErrorDestination"] != "0")
      {
        LogString(true, "Connect to call queue error destination");

        Queues.SetCallProperty(QueueID, CallID, "Status", "Error");
        Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusError);
        Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusConnectingTo + Parameters["ErrorDestination"]);
        Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixError);
        Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");
        Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Error destination");
        Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxScript.ConvertToCanonical(Parameters["ErrorDestination"]));
        Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
        Queues.SetCallProperty(QueueID, CallID, "CDRState", "Alerting");
        // Set before dialing, so it remains 31 after a failed dial unless the special error
        // voicemail path changes it to 32.
        ReturnValue = 31;
        LogString(true, "Call queue return value: " + ReturnValue);

        object connectedCallScript = null;
        if (Parameters["ActivateCallOnExit"] == "1" && PbxCall.IsOnHold != 0)
          PbxCall.Activate();
        LogString(true, string.Format("Connecting call {0} from queue {1} to {2} for {3} seconds", CallIdentifier, QueueIdentifier, Parameters["ErrorDestination"], Parameters["ErrorDestinationTimeout"]), Color.DarkSeaGreen);
        // ErrorDestinationTimeout is parsed with int.Parse, so a non-integer value throws before
        // any connection is attempted.
        if (PbxCall.ConnectToEx(Parameters["ErrorDestination"], int.Parse(Parameters["ErrorDestinationTimeout"]), 1, string.Empty, string.Empty, ref connectedCallScript, uint.MaxValue) == PBXResult.PBXDestinationScriptStarted)
        {
          Parameters["ConnectedName"] = GetConnectedName();
          Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
          ConnectedNameSuffixAfterDisconnect = Language.StatusSuffixAfterDisconnectError;

          Queues.SetCallProperty(QueueID, CallID, "Status", "Destination script");
          Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDestinationScript);
          Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
          Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["ErrorStyleSheet"]);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixError);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Error destination");
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
          Queues.SetCallProperty(QueueID, CallID, "CDRState", "Destination script");

          NextAction = Action.End;
          return;
        }
      }

      // Works like selection voicemail, but uses the error parameters, a fixed inactive style
      // sheet and return value 32.
      if (Parameters["ErrorVoicemail"] != "0")
      {
        if (Parameters["ErrorVoicemailFile"] != "0")
        {
          LogString(true, "Connect to special voicemail");

          Parameters["ConnectedName"] = Language.StatusVoicemailFinished;
          Queues.SetCallProperty(QueueID, CallID, "Status", "Voicemail");
          Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusVoicemail);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusVoicemailStarted);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixErrorSpecialVoicemail);
          Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");
          Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Special error voicemail");
          Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxCall.CalledPartyNumber);
          Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Special error voicemail");
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", PbxCall.CalledPartyNumber);
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
          Queues.SetCallProperty(QueueID, CallID, "CDRState", "Voicemail");

          LogString(true, string.Format("Playing error voicemail file: {0}", Parameters["ErrorVoicemailFile"]));
          PbxCall.PlayMessage(Parameters["ErrorVoicemailFile"], 0, 0);

          if (CheckSituationAndSendMail(true, MailNotifications.None, null) == false)
            RecordVoicemailAndSendMail(Parameters["ErrorVoicemailAddress"]);

          ReturnValue = 32;
          LogString(true, "Call queue return value: " + ReturnValue);
          NextAction = Action.Clear;
        }
        else
        {
          NextAction = Action.DefaultVoicemail;
          if (CheckSituationAndSendMail(true, MailNotifications.None, null))
            NextAction = Action.Clear;
        }
        return;
      }

      // Reached when the error destination did not start a script and error voicemail is "0".
      Queues.SetCallProperty(QueueID, CallID, "Status", "Disconnected");
      Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDisconnected);
      Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
      Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");
      NextAction = Action.Clear;
    }

    /// <summary>
    /// WaitForDisconnect(1) returns PBXTimeout while the call is still up, so the loop runs about
    /// once per wait until any other result ends it, and then NextAction becomes End.
    /// </summary>
    private void BlockWaitForDisconnect()
    {
      while (PbxCall.WaitForDisconnect(1) == PBXResult.PBXTimeout)
      {
        // A transfer counts only when the live name and the stored name are both known (not "no
        // name found"), the stored name is not empty, and the two differ.
        if (GetConnectedName() != "no name found" && GetConnectedName() != Parameters["ConnectedName"] && Parameters["ConnectedName"] != "no name found" && Parameters["ConnectedName"] != string.Empty)
        {
          Queues.SetCallProperty(QueueID, CallID, "CDRTransferDate", DateTime.Now);
          Queues.SetCallProperty(QueueID, CallID, "CDRState", "Transfering");
          LogString(true, string.Format("Setting last call time for {0} ({1}) to: {2}", Parameters["ConnectedName"], Parameters["ConnectedNumber"], DateTime.Now));
          LogString(true, string.Format("Setting postprocessing time for {0} ({1}) to: {2} seconds", Parameters["ConnectedName"], Parameters["ConnectedNumber"], CurrentDestination.PostProcessingTime));
          // Post-processing time, its end time and the last call time are stored globally under
          // the previous agent's name, while LongestWaiting is keyed by that agent's number.
          Global.SetGlobalProperty("GroupDelivery:PostProcessingTime:" + Parameters["ConnectedName"], CurrentDestination.PostProcessingTime);
          Global.SetGlobalProperty("GroupDelivery:PostProcessingEnd:" + Parameters["ConnectedName"], DateTime.Now.AddSeconds(CurrentDestination.PostProcessingTime));
          Global.SetGlobalProperty("GroupDelivery:LastCallTime:" + Parameters["ConnectedName"], DateTime.Now);
          Global.SetGlobalProperty("GroupDelivery:LongestWaiting:" + Parameters["ConnectedNumber"], DateTime.Now);
          LoggingGroups.WriteLoggingEntry(string.Empty, Parameters["ConnectedName"], "postprocessing started", CurrentDestination.PostProcessingTime, CallID);

          // When the current suffix equals the plain connected suffix, it is replaced by the
          // transfer text. Otherwise the text is appended after "<br>", so "X" becomes "X<br>" +
          // TransferedFrom + "A (201)" for a transfer from A at 201.
          string ConnectedNameSuffix = (string)Queues.GetCallProperty(QueueID, CallID, "ConnectedNameSuffix", string.Empty);
          if (ConnectedNameSuffix == Language.StatusSuffixConnected)
            ConnectedNameSuffix = string.Format(Language.StatusTransferedFrom + "{0} ({1})", Parameters["ConnectedName"], Parameters["ConnectedNumber"]);
          else
            ConnectedNameSuffix = ConnectedNameSuffix + string.Format("<br>" + Language.StatusTransferedFrom + "{0} ({1})", Parameters["ConnectedName"], Parameters["ConnectedNumber"]);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", ConnectedNameSuffix);
          // The local variable hides the field, so this. is needed to keep the instance copy
          // matching the queue property.
          this.ConnectedNameSuffix = ConnectedNameSuffix;

          // The stored name and number now belong to the new agent, so a second transfer is
          // compared against this agent rather than the first one.
          Parameters["ConnectedName"] = GetConnectedName();
          Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
          LogString(true, string.Format("Call {0} from queue {1} has been tranfered to {2} ({3}) wait while call is ended...", CallIdentifier, QueueIdentifier, Parameters["ConnectedName"], Parameters["ConnectedNumber"]));

          // Applies only in mode "2" with a known caller number. It maps that caller's number to
          // the new agent's number.
          if (Parameters["LastAgentDelivery"] == "2" && Parameters["CallerNumber"] != string.Empty)
          {
            LogString(true, string.Format("Setting employee for calling party number {0} to: {1}", Parameters["CallerNumber"], Parameters["ConnectedNumber"]));
            Global.SetGlobalProperty("GroupDelivery:DeliveryMappingEmployee:" + Parameters["CallerNumber"], Parameters["ConnectedNumber"]);
            int ExpirationTimeout;
            // A missing or non-numeric timeout falls back to 3600 seconds: "600" gives now plus
            // 600 s, and "abc" gives now plus 3600 s.
            if (!int.TryParse(Parameters["LastAgentDeliveryExpirationTimeout"], out ExpirationTimeout))
            {
              ExpirationTimeout = 3600;
            }
            Global.SetGlobalProperty("GroupDelivery:DeliveryMappingEmployeeExpirationTime:" + Parameters["CallerNumber"], DateTime.Now.AddSeconds(ExpirationTimeout));
          }

          // The queue entry switches to the new agent with an active connection style and the CDR
          // state "Transfered".
          Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
          Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
          Queues.SetCallProperty(QueueID, CallID, "Status", "Connected");
          Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusConnected);
          Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
          Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetActiveConnection");
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", Parameters["ConnectedName"]);
          Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
          Queues.SetCallProperty(QueueID, CallID, "CDRTransferDate", DateTime.Now);
          Queues.SetCallProperty(QueueID, CallID, "CDRState", "Transfered");
        }
      }

      NextAction = Action.End;
    }
  }

}
