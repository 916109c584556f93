/*
 * Runs one queued call through a chain of blocks on a background thread while the script's thread
 * waits in StartCallProcessing. StartCallProcessing copies the script's name/value rows into
 * Parameters, registers the call with Queues and starts ProcessCall, which runs the block that
 * NextAction names until it reaches Finished. Each block sets ReturnValue and the next NextAction.
 * The two threads hand over through the volatile EventType and two auto-reset events: the engine
 * thread sets EventType and signals EventInterruptOrFinished, the script thread returns, and a
 * later StartCallProcessing signals EventProceed to resume. Every log line is also kept in
 * CallTrace so it can be mailed, and a finished engine moves from Globals.ScriptingEngines to
 * Globals.ScriptingEnginesGC, which SweepEngines empties.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Configuration;
using System.Net.Mail;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Gurock.SmartInspect;
using IpPbxSrv;

namespace PriviTro
{
    #region Scripting Engine

    /// <summary>
    /// Runs the queue logic of one call for the script that called SetPBXObjects. The blocks run
    /// on a thread of their own, so the script can be handed back a custom delivery request
    /// (ReturnValue 2) while the call waits: the script then reads and changes parameters and
    /// calls SetPBXObjects again, which lets the engine go on. Any other ReturnValue is the final
    /// result of the call.
    /// </summary>
    public partial class ScriptingEngine
    {
        #region Types

        /// <summary>
        /// Names the block that ProcessCall runs next; every member except Finished has a case in
        /// its switch.
        /// </summary>
        internal enum Action
        {
            ProcessCall,
            WaitForDisconnect,
            Selection,
            QueueVoicemail,
            DefaultVoicemail,
            Escalation,
            LoggedOff,
            Closed,
            /// <summary>
            /// After a failure in any ordinary block the loop comes here; a failure in this block,
            /// or in the block that runs right after it, goes to Clear instead.
            /// </summary>
            Error,
            End,
            /// <summary>
            /// A failure thrown while this block runs ends processing, because ProcessCall maps a
            /// failure in Clear straight to Finished.
            /// </summary>
            Clear,
            /// <summary>
            /// Not a block: the loop in ProcessCall stops when NextAction holds this value.
            /// </summary>
            Finished
        }

        /// <summary>
        /// A data holder with no behaviour; CurrentDestination, Destinations and
        /// DeliveredDestinations hold instances of it.
        /// </summary>
        internal class Destination
        {
            public AlertingType Alerting;
            public AutoLogOffModes AutoLogOff;
            public DeliveryMappingModes DeliveryMapping;
            public int DeliveryTimeout;
            public int DeliveryValue;
            public int DestinationIndex;
            public int DestinationSet;
            public DeviceTypes DestinationDevices;
            public string Name;
            public string Number;
            public NumberTypes NumberType;
            public int PostProcessingTime;
            public StateCheckingModes StateChecking;
            public string SupplementaryParameters;
            public string UnresolvedNumber;
            public NumberTypes UnresolvedNumberType;
        }

        /// <summary>
        /// Clear resets only the cached count; DestinationSetIndex and UnresolvedSet keep their
        /// values.
        /// </summary>
        internal class DestinationSet
        {
            public int DestinationSetIndex;
            public string UnresolvedSet;
            // null until the first logon check of a delivery counts the free members.
            public int? FreeMembers;

            public void Clear()
            {
                // The next logon check then counts the members again instead of reusing an earlier
                // count.
                FreeMembers = null;
            }
        }

        internal class RemoteServer
        {
            public string Name;
            public string DialPrefix;
        }

        /// <summary>
        /// Both fields start empty rather than null, so string operations on an entry that was
        /// never filled do not throw.
        /// </summary>
        internal class AnnouncementFile
        {
            public string Name = string.Empty;
            public string Position = string.Empty;
        }

        /// <summary>
        /// Pairs a style sheet name with an integer threshold.
        /// </summary>
        internal class ColorSet
        {
            public string StyleSheet;
            public int Threshold;
        }

        #endregion

        #region Fields

        /// <summary>
        /// Every parameter the blocks read, with the value that leaves its feature off: "0" for
        /// destinations, files, addresses and flags; timeouts in seconds.
        /// </summary>
        static readonly Dictionary<string, string> DefaultParameters = new Dictionary<string, string>
        {
            { "QueueID", string.Empty }, { "Priority", "2" },
            { "ForwardingDestination", "0" }, { "ForwardingDestinationChanged", "0" }, { "CustomDelivery", "0" }, { "InstantDelivery", "0" },
            { "LastAgentDelivery", "0" }, { "LastAgentDeliveryExpirationTimeout", "3600" }, { "StrictLogonStateChecking", "0" }, { "EvaluateLockedLineAsLoggedOff", "0" },
            { "RemoteServers", "0" }, { "ConnectTime", "15" }, { "HoldTime", "5" }, { "CallTimeout", "3600" }, { "Size", "100" },
            { "StayIfUserLoggedOff", "0" }, { "StayIfUserBusy", "1" }, { "LoggedOffOverride", "0" }, { "WaitForTransferComplete", "0" },
            { "InitialDelivery", "1" }, { "AllDestinationsLoggedOff", "1" }, { "AllDestinationsBusy", "1" }, { "SequenceCompleted", "0" },
            { "DeletePhoneCallEntryOnConnect", "0" }, { "ChangePhoneCallEntryOnConnect", "0" }, { "ActivateCallOnExit", "0" },
            { "HoldMusic", "0" }, { "PlayHoldMusicOnConnect", "0" }, { "PlayHoldMusicOnSelection", "0" }, { "PlayHoldMusicOnWelcome", "0" },
            { "AnnouncementWelcome", "0" }, { "PlayWelcomeBeforeConnect", "0" }, { "AnnouncementWelcomeDTMFControlDigits", string.Empty }, { "AnnouncementWelcomeDTMFControlConfirmation", "0" },
            { "AnnouncementFile", "0" }, { "AnnouncementTimeout", "0" }, { "AnnouncementRepeat", "1" }, { "AnnouncementDTMFControlDigits", string.Empty }, { "AnnouncementDTMFControlConfirmation", "0" },
            { "SelectionFile", "0" }, { "SelectionTimeout", "0" }, { "SelectionDTMFTimeout", "3" }, { "SelectionDTMFConfirmation", "0" }, { "SelectionRepeat", "0" },
            { "SelectionBeforeFirstConnect", "0" }, { "SelectionAfterFirstConnect", "0" }, { "SelectionAction", "Nothing" },
            { "SelectionKey0", "Nothing" }, { "SelectionKey1", "Nothing" }, { "SelectionKey2", "Nothing" }, { "SelectionKey3", "Nothing" }, { "SelectionKey4", "Nothing" },
            { "SelectionKey5", "Nothing" }, { "SelectionKey6", "Nothing" }, { "SelectionKey7", "Nothing" }, { "SelectionKey8", "Nothing" }, { "SelectionKey9", "Nothing" },
            { "SelectionKeyAsterisk", "Nothing" }, { "SelectionKeyHash", "Nothing" }, { "SelectionKeyTimeout", "Nothing" },
            { "SelectionKey0Destination", "0" }, { "SelectionKey1Destination", "0" }, { "SelectionKey2Destination", "0" }, { "SelectionKey3Destination", "0" }, { "SelectionKey4Destination", "0" },
            { "SelectionKey5Destination", "0" }, { "SelectionKey6Destination", "0" }, { "SelectionKey7Destination", "0" }, { "SelectionKey8Destination", "0" }, { "SelectionKey9Destination", "0" },
            { "SelectionKeyAsteriskDestination", "0" }, { "SelectionKeyHashDestination", "0" }, { "SelectionKeyTimeoutDestination", "0" },
            { "SelectionDestination", "0" }, { "SelectionProceedWithDestinationScript", "0" }, { "SelectionVoicemail", "0" }, { "SelectionVoicemailFile", "0" }, { "SelectionVoicemailAddress", "0" },
            { "SelectionSimpleCallback", "0" }, { "SelectionAdvancedCallback", "0" }, { "SelectionStyleSheet", "ColorSetDefault" },
            { "EscalationTimeout", "0" }, { "EscalationDestination", "0" }, { "EscalationDestinationTimeout", "15" }, { "EscalationProceedWithDestinationScript", "0" },
            { "EscalationVoicemail", "0" }, { "EscalationVoicemailFile", "0" }, { "EscalationVoicemailAddress", "0" }, { "EscalationStyleSheet", "ColorSetDefault" },
            { "ClosedDestination", "0" }, { "ClosedDestinationTimeout", "15" }, { "ClosedProceedWithDestinationScript", "0" },
            { "ClosedVoicemail", "0" }, { "ClosedVoicemailFile", "0" }, { "ClosedVoicemailAddress", "0" },
            { "LoggedOffDestination", "0" }, { "LoggedOffDestinationTimeout", "15" }, { "LoggedOffProceedWithDestinationScript", "0" },
            { "LoggedOffVoicemail", "0" }, { "LoggedOffVoicemailFile", "0" }, { "LoggedOffVoicemailAddress", "0" }, { "LoggedOffStyleSheet", "ColorSetDefault" },
            { "ErrorDestination", "0" }, { "ErrorDestinationTimeout", "15" }, { "ErrorVoicemail", "0" }, { "ErrorVoicemailFile", "0" }, { "ErrorVoicemailAddress", "0" },
            { "ErrorStyleSheet", "ColorSetDefault" }, { "DebuggingMode", "0" },
            { "Voicemail", "0" }, { "VoicemailFile", "0" }, { "VoicemailAddress", "0" }, { "VoicemailStyleSheet", "ColorSetDefault" }, { "ColorSchema", "0" },
            { "DisconnectTimeout", "20" }, { "AbortTimeout", "10" }, { "LostTimeout", "600" }, { "VoicemailTimeout", "60" },
            { "DisconnectMailNotification", "0" }, { "NotConnectedMailNotification", "0" }, { "LoggedOffMailNotification", "0" }, { "ClosedMailNotification", "0" },
            { "CallbackMailNotification", "0" }, { "AutoLogOffMailNotification", "0" }, { "ErrorMailNotification", "0" },
            { "SendTraceOnError", "0" }, { "SendTraceOnEnd", "0" }, { "SendTraceAddress", "0" },
            { "CallerName", string.Empty }, { "CallerNumber", string.Empty }, { "CallingDeviceType", string.Empty }, { "ConnectedName", string.Empty }, { "ConnectedNumber", string.Empty }
        };

        /// <summary>
        /// Public so that an engine in Globals.ScriptingEngines can be matched to the script object
        /// it was created for.
        /// </summary>
        public PBXScript PbxScript;
        PBXScriptCall PbxCall;
        PBXScriptUser PbxUser;
        /// <summary>
        /// Result code of the call. While a custom delivery is pending, StartCallProcessing parks
        /// the real value in HeldReturnValue and shows the script the CustomAction code here
        /// instead.
        /// </summary>
        public int ReturnValue;

        /// <summary>
        /// Starts as a copy of DefaultParameters with case-insensitive keys, so every name a block
        /// reads exists and the script may pass names in any case; the static table itself is only
        /// read.
        /// </summary>
        Dictionary<string, string> Parameters = new Dictionary<string, string>(DefaultParameters, StringComparer.OrdinalIgnoreCase);
        // Names the script changed since the last custom delivery request, and names it may no longer change.
        List<string> ParametersChanged = new List<string>();
        /// <summary>
        /// List.Contains compares with case, which is why SetParameter first maps an incoming name
        /// to the spelling of the stored key.
        /// </summary>
        List<string> ParametersLocked = new List<string>();

        /// <summary>
        /// Taken from the QueueID parameter on the first StartCallProcessing; it stays empty if the
        /// script did not pass that parameter.
        /// </summary>
        string QueueID = string.Empty;
        string QueueName = string.Empty;
        string QueueIdentifier = string.Empty;
        string CallID = string.Empty;
        string CallIdentifier = string.Empty;
        /// <summary>
        /// Holds the call id read from the call object; CallID is its string form, used as the
        /// prefix of every trace line.
        /// </summary>
        int CallIDUpdated;
        /// <summary>
        /// Starts with the id read on the first StartCallProcessing.
        /// </summary>
        List<int> CallIDHistory = new List<int>();

        /// <summary>
        /// StartCallProcessing may replace this before the thread starts, so a closed or full queue
        /// begins at another block.
        /// </summary>
        Action NextAction = Action.ProcessCall;
        /// <summary>
        /// Holds the block that ran in the previous loop pass; ProcessCall uses it to send a
        /// failure right after the error block to Clear.
        /// </summary>
        Action LastAction = Action.ProcessCall;

        /// <summary>
        /// Written by the engine thread and read by the script thread in StartCallProcessing's wait
        /// loop, so it is volatile and every read sees the latest value.
        /// </summary>
        volatile HookSignaling EventType = HookSignaling.Unknown;
        /// <summary>
        /// Set by StartCallProcessing when the script comes back from custom delivery; auto-reset,
        /// so each Set releases exactly one wait.
        /// </summary>
        AutoResetEvent EventProceed = new AutoResetEvent(false);
        /// <summary>
        /// Signalled by the engine thread whenever the script thread should check EventType; being
        /// auto-reset, each signal wakes one wait.
        /// </summary>
        AutoResetEvent EventInterruptOrFinished = new AutoResetEvent(false);
        /// <summary>
        /// Null until the first StartCallProcessing, so a non-null value marks every later call as
        /// a resumption.
        /// </summary>
        Thread ProcessingThread;
        /// <summary>
        /// Keeps the real return value while the script sees the CustomAction code.
        /// </summary>
        int HeldReturnValue;

        bool Connected;
        object Dummy;
        Destination CurrentDestination;
        List<Destination> Destinations = new List<Destination>();
        List<Destination> DeliveredDestinations = new List<Destination>();
        List<DestinationSet> DestinationSets = new List<DestinationSet>();
        List<RemoteServer> RemoteServers = new List<RemoteServer>();
        List<AnnouncementFile> WelcomeAnnouncementFiles = new List<AnnouncementFile>();
        List<AnnouncementFile> AnnouncementFiles = new List<AnnouncementFile>();
        List<AnnouncementFile> SelectionFiles = new List<AnnouncementFile>();
        List<ColorSet> ColorSets = new List<ColorSet>();
        string ConnectedNameSuffix = string.Empty;
        /// <summary>
        /// BlockLoggedOff fills this when its destination connects.
        /// </summary>
        string ConnectedNameSuffixAfterDisconnect = string.Empty;

        // Everything logged for this call, mailed by SendTrace.
        readonly StringBuilder CallTrace = new StringBuilder();

        #endregion

        #region Constructor

        /// <summary>
        /// Registers the engine, so QueueControllerClass finds it again by its script object.
        /// </summary>
        public ScriptingEngine(PBXScript Script, PBXScriptCall Call, PBXScriptUser User)
        {
            PbxScript = Script;
            PbxCall = Call;
            PbxUser = User;
            // Other threads also use this shared list, so every access takes its lock; ProcessCall
            // removes the engine again in its finally block.
            lock (Globals.ScriptingEngines)
                Globals.ScriptingEngines.Add(this);
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The first call reads the script's parameters (rows of [name, value]), adds the call to
        /// the queue and starts the blocks; a later call resumes a custom delivery request. Returns
        /// when the engine asks for custom delivery (ReturnValue 2) or has finished, and then
        /// writes the current parameter values back into the rows.
        /// </summary>
        public void StartCallProcessing(ref object[,] Parameters)
        {
            // On the first call CallID is still empty, so this trace line has no call id in front.
            Tracing.ScriptingEngine.EnterMethod(Level.Verbose, CallID + ": QueueScriptingEngine::StartCallProcessing");
            // The first call from the script creates the thread; any later call resumes a pending
            // custom delivery.
            if (ProcessingThread == null)
            {
                // The array may have any lower bounds, so the name is read from the first column
                // and the value from the column after it, whatever their indices are.
                int First = Parameters.GetLowerBound(1);
                List<string> Passed = new List<string>();
                for (int i = Parameters.GetLowerBound(0); i <= Parameters.GetUpperBound(0); i++)
                {
                    string Name = Convert.ToString(Parameters[i, First]);
                    // Convert.ToString turns a null cell into an empty string, so rows with a null
                    // or empty name are skipped alike.
                    if (Name != string.Empty)
                    {
                        // An unknown name is added as a new entry. If a name appears twice, the
                        // later row wins, but the name is then also listed twice in Passed.
                        this.Parameters[Name] = Convert.ToString(Parameters[i, First + 1]);
                        Passed.Add(Name);
                    }
                }

                QueueID = this.Parameters["QueueID"];
                // The call id is read once here; for example, id 4711 gives CallID "4711" and
                // CallIdentifier "(4711)".
                CallIDUpdated = PbxCall.CallId;
                CallIDHistory.Add(CallIDUpdated);
                CallID = CallIDUpdated.ToString();
                CallIdentifier = "(" + CallID + ")";
                QueueIdentifier = "(" + QueueID + ")";

                // Priority is passed on as the script's string; the result decides below which
                // block the thread starts with.
                RESULT Result = Queues.AddCallToQueue(QueueID, CallID, this.Parameters["Priority"]);
                LogString(string.Format("Call {0} added to queue {1}: {2}", CallIdentifier, QueueIdentifier, Result));

                // The parameters are kept as call properties. A value the licence does not allow
                // there is not used either; the parameter keeps its default.
                foreach (string Name in Passed)
                {
                    // Only names that have a default are reset when refused; a refused name that
                    // has no default keeps the value the script passed.
                    if (Queues.SetCallProperty(QueueID, CallID, Name, this.Parameters[Name]) == RESULT.NotAllowed && DefaultParameters.ContainsKey(Name))
                    {
                        LogString(true, string.Format("Parameter {0}={1} is not allowed by the licence, using {2}", Name, this.Parameters[Name], DefaultParameters[Name]), Color.Red);
                        this.Parameters[Name] = DefaultParameters[Name];
                    }
                }
                LogDictionary(true, "Parameters", this.Parameters);

                // The mails name the queue and the caller, also on the closed and full paths,
                // which leave before BlockProcessCall.
                int Size = 0, Calls = 0;
                // Fills QueueName for the mail subjects.
                Queues.GetQueueAttributes(QueueID, ref QueueName, ref Size, ref Calls);
                // Whatever the script passed for CallerName and CallerNumber is overwritten here
                // with the call's own data, the number in canonical form.
                this.Parameters["CallerName"] = PbxCall.CallingPartyName;
                this.Parameters["CallerNumber"] = PbxScript.ConvertToCanonical(PbxCall.CallingPartyNumber);

                // A closed queue or a full queue makes the thread start directly in BlockClosed or
                // BlockQueueVoicemail, with ReturnValue already set; any other result keeps
                // ProcessCall as the first block.
                if (Result == RESULT.QueueClosed)
                {
                    ReturnValue = 70;
                    NextAction = Action.Closed;
                }
                else if (Result == RESULT.SizeExceeded)
                {
                    ReturnValue = 44;
                    NextAction = Action.QueueVoicemail;
                }

                // The thread is started only after every field above is set, because the blocks
                // read them at once. As a background thread it does not keep the process alive.
                ProcessingThread = new Thread(ProcessCall);
                ProcessingThread.IsBackground = true;
                ProcessingThread.Name = "ScriptingEngine " + CallID;
                ProcessingThread.Start();
            }
            else
            {
                // The script is back from its custom delivery function.
                if (ReturnValue == (int)HookSignaling.CustomAction)
                    ReturnValue = HeldReturnValue;
                // Before this line, a ReturnValue still equal to the CustomAction code is swapped
                // back for the held value, so a value the script set itself is kept. The engine
                // thread is woken only when it is waiting on a custom delivery.
                if (EventType == HookSignaling.CustomAction)
                    EventProceed.Set();
            }

            do
            {
                // Each wake-up is checked against EventType; a signal for any other event type
                // goes back to waiting.
                EventInterruptOrFinished.WaitOne();
            }
            while (EventType != HookSignaling.CustomAction && EventType != HookSignaling.Finished);

            // For example, if the blocks had set 11, HeldReturnValue becomes 11 and the script
            // reads the CustomAction code until it calls StartCallProcessing again.
            if (EventType == HookSignaling.CustomAction)
            {
                HeldReturnValue = ReturnValue;
                ReturnValue = (int)HookSignaling.CustomAction;
            }

            // Runs both on a custom delivery request and at the end, so the script sees values the
            // blocks changed. Rows with an empty or unknown name are left alone.
            int NameColumn = Parameters.GetLowerBound(1);
            for (int i = Parameters.GetLowerBound(0); i <= Parameters.GetUpperBound(0); i++)
            {
                string Name = Convert.ToString(Parameters[i, NameColumn]);
                if (this.Parameters.ContainsKey(Name))
                    Parameters[i, NameColumn + 1] = this.Parameters[Name];
            }
            Tracing.ScriptingEngine.LeaveMethod(Level.Verbose, CallID + ": QueueScriptingEngine::StartCallProcessing");
        }

        public string GetParameter(string Name, string DefaultValue)
        {
            string Value;
            // The lookup ignores case; DefaultValue is returned only for a name that is neither a
            // default nor was passed or set.
            return Parameters.TryGetValue(Name, out Value) ? Value : DefaultValue;
        }

        /// <summary>
        /// Changes a parameter for the engine; locked parameters and values the licence refuses
        /// as call property are ignored.
        /// </summary>
        public void SetParameter(string Name, string Value)
        {
            // Uses the spelling of the stored key so the case-sensitive lists match; for example,
            // "queueid" becomes "QueueID". An unknown name keeps its own spelling.
            Name = Parameters.Keys.FirstOrDefault(Key => string.Equals(Key, Name, StringComparison.OrdinalIgnoreCase)) ?? Name;
            if (ParametersLocked.Contains(Name))
            {
                LogString(true, string.Format("Parameter {0} is locked, {1} ignored", Name, Value));
                return;
            }
            // The value is offered to Queues first; a refused value leaves both Parameters and
            // ParametersChanged unchanged.
            if (Queues.SetCallProperty(QueueID, CallID, Name, Value) == RESULT.NotAllowed)
            {
                LogString(true, string.Format("Parameter {0}={1} is not allowed by the licence", Name, Value), Color.Red);
                return;
            }
            Parameters[Name] = Value;
            // Each name is recorded only once, however often the script changes it.
            if (!ParametersChanged.Contains(Name))
                ParametersChanged.Add(Name);
        }

        /// <summary>
        /// Drops finished engines ten minutes after they ended; the service's housekeeping timer
        /// calls it.
        /// </summary>
        public static void SweepEngines()
        {
            lock (Globals.ScriptingEnginesGC)
            {
                // The matching keys are copied with ToList before any removal, because removing
                // entries while enumerating the dictionary throws. An engine that finished nine
                // minutes ago stays; one that finished ten or more minutes ago is dropped.
                foreach (ScriptingEngine Engine in Globals.ScriptingEnginesGC.Where(Entry => DateTime.Now.Subtract(Entry.Value).TotalMinutes >= 10).Select(Entry => Entry.Key).ToList())
                    Globals.ScriptingEnginesGC.Remove(Engine);
            }
        }

        #endregion

        #region Processing

        /// <summary>
        /// Runs the block NextAction names until the call is finished. A block that throws leads
        /// to the error block; an error in the error handling clears the call, and an error in
        /// BlockClear finishes it.
        /// </summary>
        private void ProcessCall()
        {
            Tracing.ScriptingEngine.EnterThread(Level.Message, CallID + ": QueueScriptingEngine::ProcessCall");
            try
            {
                // Each block must set NextAction, or it runs again in the next pass.
                while (NextAction != Action.Finished)
                {
                    // Copied so that the catch block and LastAction refer to the block that
                    // actually ran, even after it changed NextAction.
                    Action Block = NextAction;
                    try
                    {
                        switch (Block)
                        {
                            case Action.ProcessCall: BlockProcessCall(); break;
                            case Action.WaitForDisconnect: BlockWaitForDisconnect(); break;
                            case Action.Selection: BlockSelection(); break;
                            case Action.QueueVoicemail: BlockQueueVoicemail(); break;
                            case Action.DefaultVoicemail: BlockDefaultVoicemail(); break;
                            case Action.Escalation: BlockEscalation(); break;
                            case Action.LoggedOff: BlockLoggedOff(); break;
                            case Action.Closed: BlockClosed(); break;
                            case Action.Error: BlockError(); break;
                            case Action.End: BlockEnd(); break;
                            case Action.Clear: BlockClear(); break;
                        }
                    }
                    catch (Exception Exception)
                    {
                        Tracing.ScriptingEngine.LogException(CallID + ": QueueScriptingEngine::ProcessCall:" + Block, Exception);
                        LogString(true, string.Format("Error in {0}: {1}", Block, Exception.Message), Color.Red);
                        // For example, a failure in ProcessCall leads to Error, and a failure in
                        // Error leads to Clear. A failure in Clear leads to Finished, so the loop
                        // ends even if Clear keeps failing.
                        if (Block == Action.Clear)
                            NextAction = Action.Finished;
                        else if (Block == Action.Error || Block == Action.End || LastAction == Action.Error)
                            NextAction = Action.Clear;
                        else
                            NextAction = Action.Error;
                    }
                    // Updated after the catch block, so during the failure handling LastAction
                    // still names the block that ran before this one.
                    LastAction = Block;
                }
                LogString(true, "Call queue return value: " + ReturnValue);
            }
            finally
            {
                // Runs however the loop ends, so an engine that fails also leaves the active list
                // and is timestamped for SweepEngines.
                lock (Globals.ScriptingEngines)
                    Globals.ScriptingEngines.Remove(this);
                lock (Globals.ScriptingEnginesGC)
                    Globals.ScriptingEnginesGC[this] = DateTime.Now;
                // EventType is written before the signal, so the woken script thread reads
                // Finished and leaves its wait loop.
                EventType = HookSignaling.Finished;
                EventInterruptOrFinished.Set();
                Tracing.ScriptingEngine.LeaveThread(Level.Message, CallID + ": QueueScriptingEngine::ProcessCall");
            }
        }

        /// <summary>
        /// Handles a call whose destinations are all logged off the same way BlockClosed handles a
        /// closed queue, using the LoggedOff* parameters: 11 destination, 12 special voicemail, 13
        /// (in BlockDefaultVoicemail) default voicemail.
        /// </summary>
        void BlockLoggedOff()
        {
            LogString("Call queue destinations logged off");
            // With Check false this only sends the LoggedOff mail and never changes NextAction.
            CheckSituationAndSendMail(false, MailNotifications.LoggedOff);

            // "0" means that no logged-off destination is configured.
            if (Parameters["LoggedOffDestination"] != "0")
            {
                LogString(true, "Connect to call queue logged off destination");
                // These properties show the call as connecting before ConnectToEx runs, which may
                // take up to the whole timeout.
                Queues.SetCallProperty(QueueID, CallID, "Status", "Connected");
                Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusConnected);
                Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusConnectingTo + Parameters["LoggedOffDestination"]);
                Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixLoggedOff);
                Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["LoggedOffStyleSheet"]);
                Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Logged off destination");
                Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxScript.ConvertToCanonical(Parameters["LoggedOffDestination"]));
                Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
                Queues.SetCallProperty(QueueID, CallID, "CDRState", "Alerting");

                // Set before connecting; if the connect fails, the voicemail branch below sets its
                // own value, or the call is cleared with 11 still set.
                ReturnValue = 11;
                LogString(true, "Call queue return value: " + ReturnValue);
                object dummy = null;

                // Only a call that is on hold is activated, and only when ActivateCallOnExit is
                // "1".
                if (Parameters["ActivateCallOnExit"] == "1" && PbxCall.IsOnHold != 0)
                {
                    PbxCall.Activate();
                }
                LogString(true, string.Format("Connecting call {0} from queue {1} to {2} for {3} seconds", CallIdentifier, QueueIdentifier, Parameters["LoggedOffDestination"], Parameters["LoggedOffDestinationTimeout"]), Color.DarkSeaGreen);
                // As in BlockClosed, a destination script counts as success only when one was
                // asked for, a plain connect only when none was.
                bool DestinationScript = Parameters["LoggedOffProceedWithDestinationScript"] == "1";
                // The timeout goes through int.Parse, so a value that is not a number throws, and
                // ProcessCall then moves on to the error block.
                PBXResult connectResult = PbxCall.ConnectToEx(Parameters["LoggedOffDestination"], int.Parse(Parameters["LoggedOffDestinationTimeout"]), DestinationScript ? 1 : 0, "", "", ref dummy, uint.MaxValue);
                // For example, with LoggedOffProceedWithDestinationScript "1", a plain PBXSuccess
                // does not count and the call falls through to the voicemail handling.
                if (connectResult == (DestinationScript ? PBXResult.PBXDestinationScriptStarted : PBXResult.PBXSuccess))
                {
                    Parameters["ConnectedName"] = GetConnectedName();
                    Parameters["ConnectedNumber"] = GetConnectedNumber(Parameters["ConnectedName"], PbxCall.ConnectedNumber);
                    ConnectedNameSuffixAfterDisconnect = Language.StatusSuffixAfterDisconnectLoggedOff;

                    Queues.SetCallProperty(QueueID, CallID, "Status", DestinationScript ? "Destination script" : "Connected");
                    Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", DestinationScript ? Language.StatusDestinationScript : Language.StatusConnected);
                    Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
                    Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetActiveConnection");
                    Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Parameters["ConnectedName"]);
                    Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixLoggedOff);
                    Queues.SetCallProperty(QueueID, CallID, "ConnectedNumber", Parameters["ConnectedNumber"]);
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Logged off destination");
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", Parameters["ConnectedNumber"]);
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
                    Queues.SetCallProperty(QueueID, CallID, "CDRState", DestinationScript ? "Destination script" : "Connected");
                    // A started destination script takes over the call, so the engine ends; after
                    // a plain connect it waits for the disconnect.
                    NextAction = DestinationScript ? Action.End : Action.WaitForDisconnect;
                    return;
                }
            }

            if (Parameters["LoggedOffVoicemail"] != "0")
            {
                if (Parameters["LoggedOffVoicemailFile"] != "0")
                {
                    LogString(true, "Connect to special logged off voicemail");
                    // The parameter gets the finished text now, while the displayed ConnectedName
                    // says that voicemail has started.
                    Parameters["ConnectedName"] = Language.StatusVoicemailFinished;
                    Queues.SetCallProperty(QueueID, CallID, "Status", "Voicemail");
                    Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusVoicemail);
                    Queues.SetCallProperty(QueueID, CallID, "ConnectedName", Language.StatusVoicemailStarted);
                    Queues.SetCallProperty(QueueID, CallID, "ConnectedNameSuffix", Language.StatusSuffixLoggedOffSpecialVoicemail);
                    Queues.SetCallProperty(QueueID, CallID, "StyleSheet", Parameters["LoggedOffStyleSheet"]);
                    Queues.SetCallProperty(QueueID, CallID, "CDRDestinationName", "Special logged off voicemail");
                    Queues.SetCallProperty(QueueID, CallID, "CDRDestinationNumber", PbxCall.CalledPartyNumber);
                    Queues.SetCallProperty(QueueID, CallID, "CDRDeliveredDate", DateTime.Now);
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectedName", "Special logged off voicemail");
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectedNumber", PbxCall.CalledPartyNumber);
                    Queues.SetCallProperty(QueueID, CallID, "CDRConnectDate", DateTime.Now);
                    Queues.SetCallProperty(QueueID, CallID, "CDRState", "Voicemail");
                    LogString(true, string.Format("Playing logged off voicemail file: {0}", Parameters["LoggedOffVoicemailFile"]));
                    // Plays the greeting before anything is recorded.
                    PbxCall.PlayMessage(Parameters["LoggedOffVoicemailFile"], 0, 0, null);

                    // Status is already "Voicemail" at this point, so a caller who hung up during
                    // the greeting is not marked lost; the call goes to Clear without a recording.
                    if (!CheckSituationAndSendMail(true, MailNotifications.None))
                    {
                        RecordVoicemailAndSendMail(Parameters["LoggedOffVoicemailAddress"]);
                    }

                    // Set whether or not a message was taken.
                    ReturnValue = 12;
                    LogString(true, "Call queue return value: " + ReturnValue);
                    NextAction = Action.Clear;
                    return;
                }
                // Without a special file, BlockDefaultVoicemail takes over, unless the caller has
                // already hung up; that caller's status is not "Voicemail", so the call is marked
                // lost.
                NextAction = Action.DefaultVoicemail;
                if (CheckSituationAndSendMail(true, MailNotifications.None))
                {
                    NextAction = Action.Clear;
                }
                return;
            }

            // Also reached when the destination connect failed and LoggedOffVoicemail is "0".
            Queues.SetCallProperty(QueueID, CallID, "Status", "Disconnected");
            Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusDisconnected);
            Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
            Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");

            NextAction = Action.Clear;
        }

        #endregion

        #region Situation, voicemail and mail

        /// <summary>
        /// With Check, tests whether the caller has hung up; if so the call is marked lost (unless
        /// it is in voicemail or registered for callback), NextAction becomes Clear, the given
        /// notification is mailed and true is returned. Without Check the notification is mailed
        /// and false is returned.
        /// </summary>
        bool CheckSituationAndSendMail(bool Check, MailNotifications Notification, Dictionary<string, string> Values = null)
        {
            if (Check)
            {
                // If the caller is still on the line, nothing is changed or mailed and false is
                // returned.
                if (!TryGetIsOriginatorDisconnected())
                {
                    return false;
                }
                // Calls in voicemail or callback keep their status when the caller hangs up.
                string Status = (string)Queues.GetCallProperty(QueueID, CallID, "Status", string.Empty);
                if (Status != "Voicemail" && Status != "Callback" && Status != "Callback requested")
                {
                    Queues.SetCallProperty(QueueID, CallID, "Status", "Lost");
                    Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", string.Format(Language.StatusLost, string.Empty));
                    Queues.SetCallProperty(QueueID, CallID, "StatusSuffix", "");
                    Queues.SetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetInactiveConnection");
                    Queues.SetCallProperty(QueueID, CallID, "CDRState", "Lost");
                }
                NextAction = Action.Clear;
            }

            // The <Notification>MailNotification parameter holds the recipients, "0" sends nothing.
            if (Notification != MailNotifications.None)
            {
                // Each entry becomes one line of the mail, with the percent signs trimmed from the
                // key; for example, "%queue%" gives "queue: " followed by the queue name and its
                // identifier in parentheses.
                Dictionary<string, string> Body = new Dictionary<string, string>
                {
                    { "%notification%", Notification.ToString() }, { "%queue%", QueueName + " " + QueueIdentifier }, { "%callid%", CallID },
                    { "%callername%", Parameters["CallerName"] }, { "%callernumber%", Parameters["CallerNumber"] }, { "%time%", DateTime.Now.ToString(Globals.Culture) }
                };
                // Values may add keys or override the standard ones.
                if (Values != null)
                    foreach (KeyValuePair<string, string> Value in Values)
                        Body[Value.Key] = Value.Value;
                // The parameter name is built from the enum name; for example, LoggedOff reads
                // LoggedOffMailNotification.
                SendMail(Parameters[Notification + "MailNotification"], string.Format("Call queue {0} {1}: {2} notification", QueueName, QueueIdentifier, Notification),
                    string.Join(Environment.NewLine, Body.Select(Entry => Entry.Key.Trim('%') + ": " + Entry.Value)));
            }
            // True only when Check was asked for and the caller had hung up, since the
            // still-connected case returned false above.
            return Check;
        }

        /// <summary>
        /// Takes the caller's message after the greeting: the call object offers no recording, so
        /// the caller is given a beep and up to two minutes until hanging up. The message is then
        /// announced by mail to Address.
        /// </summary>
        void RecordVoicemailAndSendMail(string Address)
        {
            LogString(true, string.Format("Taking voicemail for {0}", Address));
            // The clock starts after the beep has played, so the reported length covers only the
            // wait for the hang-up.
            PbxCall.PlayMessage("Beep.wav", 0, 0);
            DateTime Start = DateTime.Now;
            // Returns on the hang-up or after 120 seconds, whichever comes first.
            PbxCall.WaitForDisconnect(120);
            // The length is cut down to whole seconds; for example, 45.8 seconds is reported as
            // 45.
            SendMail(Address, string.Format("Call queue {0} {1}: voicemail from {2} {3}", QueueName, QueueIdentifier, Parameters["CallerName"], Parameters["CallerNumber"]),
                string.Format("Voicemail from {0} {1} for call {2}, {3} seconds, {4}", Parameters["CallerName"], Parameters["CallerNumber"], CallIdentifier, (int)DateTime.Now.Subtract(Start).TotalSeconds, Start.ToString(Globals.Culture)));
        }

        /// <summary>
        /// Mails this call's trace to SendTraceAddress.
        /// </summary>
        void SendTrace()
        {
            LogString(true, "Sending trace to " + Parameters["SendTraceAddress"]);
            string Text;
            // LogString runs on both the script thread and the engine thread, so the text is
            // copied under the same lock to give a consistent snapshot.
            lock (CallTrace)
                Text = CallTrace.ToString();
            SendMail(Parameters["SendTraceAddress"], string.Format("Call queue {0} {1}: trace of call {2}", QueueName, QueueIdentifier, CallIdentifier), Text);
        }

        /// <summary>
        /// Sends through the SMTP server and sender of the program's configuration
        /// (system.net/mailSettings). Addresses are separated by ';' or ','; "0" or none sends
        /// nothing. Failures are only logged.
        /// </summary>
        void SendMail(string Addresses, string Subject, string Body)
        {
            // Both null or empty and "0" mean that no recipient is configured.
            if (string.IsNullOrEmpty(Addresses) || Addresses == "0")
            {
                return;
            }
            try
            {
                // Both the message and the client are disposed, even when sending throws.
                using (MailMessage Message = new MailMessage())
                using (SmtpClient Client = new SmtpClient())
                {
                    // Mono's SmtpClient takes only the network settings from the configuration, so
                    // a pickup folder set there is applied here; a relative one is in the program's folder.
                    // The file is opened itself: once System.Web has taken over the configuration of a
                    // host's domain, GetSection gives the defaults, and the SmtpClient no sender.
                    SmtpSection Settings = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).GetSection("system.net/mailSettings/smtp") as SmtpSection;
                    // Without a configured sender, From stays unset.
                    if (Settings != null && !string.IsNullOrEmpty(Settings.From))
                        Message.From = new MailAddress(Settings.From);
                    if (Settings != null && Settings.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
                    {
                        Client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                        // CreateDirectory creates the folder if needed and returns it; when the
                        // configured location is absolute, Path.Combine returns it unchanged.
                        Client.PickupDirectoryLocation = Directory.CreateDirectory(Path.Combine(Application.StartupPath, Settings.SpecifiedPickupDirectory.PickupDirectoryLocation)).FullName;
                    }
                    // Empty pieces are dropped and spaces trimmed; for example, "a; b," gives the
                    // two recipients a and b.
                    foreach (string Address in Addresses.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                        Message.To.Add(Address.Trim());
                    Message.Subject = Subject;
                    Message.Body = Body;
                    // Any failure here, including an address that cannot be parsed above, ends in
                    // the catch block and is only logged.
                    Client.Send(Message);
                }
                LogString(true, string.Format("Mail sent to {0}: {1}", Addresses, Subject));
            }
            catch (Exception Exception)
            {
                Tracing.ScriptingEngine.LogException(CallID + ": QueueScriptingEngine::SendMail", Exception);
                LogString(true, string.Format("Mail to {0} failed: {1}", Addresses, Exception.Message), Color.Red);
            }
        }

        #endregion

        #region Logging

        // Lines of this call go to the Scripting trace with the call id in front, like the
        // script's own lines: Detail lines are indented and light blue, the others dark blue.
        void LogString(string Text)
        {
            LogString(false, Text, Color.DarkBlue);
        }

        void LogString(string Text, Color Color)
        {
            LogString(false, Text, Color);
        }

        void LogString(bool Detail, string Text)
        {
            LogString(Detail, Text, Detail ? Color.LightSkyBlue : Color.DarkBlue);
        }

        void LogString(bool Detail, string Text, Color Color)
        {
            // Detail lines get a three-space indent, both in CallTrace and in the trace.
            Text = (Detail ? "   " : "") + Text;
            // Every line is kept with a millisecond time stamp, for SendTrace.
            lock (CallTrace)
                CallTrace.AppendLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + Text);
            // Color is a setting of the shared trace session, so it is set right before each
            // message.
            Tracing.Scripting.Color = Color;
            Tracing.Scripting.LogMessage(CallID + " " + Text);
        }

        void LogObject(bool Detail, string Title, object Object)
        {
            LogString(Detail, Title);
            // The title goes through LogString so CallTrace gets it, while the object itself goes
            // only to the trace.
            Tracing.Scripting.LogObject(Level.Message, CallID + " " + Title, Object);
        }

        void LogDictionary(bool Detail, string Title, IDictionary Dictionary)
        {
            LogDictionary(Detail, Title, Dictionary, Detail ? Color.LightSkyBlue : Color.DarkBlue);
        }

        void LogDictionary(bool Detail, string Title, IDictionary Dictionary, Color Color)
        {
            // The keys are joined as "name=value" pairs separated by commas, so the full
            // dictionary also appears in CallTrace.
            LogString(Detail, Title + ": " + string.Join(", ", Dictionary.Keys.Cast<object>().Select(Key => Key + "=" + Dictionary[Key])), Color);
            Tracing.Scripting.LogDictionary(Level.Message, CallID + " " + Title, Dictionary);
        }

        void LogList(bool Detail, string Title, List<string> List)
        {
            // The items are joined with commas into CallTrace, and the collection itself goes only
            // to the trace.
            LogString(Detail, Title + ": " + string.Join(", ", List));
            Tracing.Scripting.LogCollection(Level.Message, CallID + " " + Title, List);
        }

        #endregion
    }

    #endregion
}
