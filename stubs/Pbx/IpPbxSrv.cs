// Stand-in for the PBX's COM scripting and configuration API (not the real one), written from the
// program's calls only. The configuration objects answer from PbxStandIn.Store; the script objects
// are made by a test or example, which tells the call how the other side behaves.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using PbxStandIn;
using SWConfigDataClientLib.Proxies.Groups;
using SWConfigDataClientLib.Proxies.Users;

namespace IpPbxSrv
{
    public enum UserState
    {
        UserInited,
        UserStateUnavailable,
        UserStateLoggedOff,
        UserStateLoggedOn,
        UserStateAlerting,
        UserStateSpeakingInternal,
        UserStateSpeakingExternal
    }

    public enum PBXResult
    {
        PBXSuccess,
        PBXFailure,
        PBXTimeout,
        PBXDestinationScriptStarted,
        PBXCallTermNormalCallClearing,
        PBXCallTermOriginatorDisconnected,
        PBXCallTermDestinationBusy,
        PBXCallTermDestinationUnreachable,
        PBXCallTermReject,
        PBXCallTermCancelled
    }

    #region CONFIGURATION

    public interface PBXConfig
    {
        /// <summary>A PBXDispatchCollection of PBXConfigUser.</summary>
        object GetUserByAddress(string address);
    }

    public class PBXConfigClass : PBXConfig
    {
        /// <summary>The user with this name or number, or the members (in position order) of the group with this name or number.</summary>
        public object GetUserByAddress(string address)
        {
            List<PBXConfigUser> users = new List<PBXConfigUser>();
            lock (Store.Sync)
            {
                UserEntry user = Store.FindUser(address);
                GroupEntry group = user == null ? Store.FindGroup(address) : null;
                IEnumerable<UserEntry> found = user != null ? new[] { user } : group != null ? Store.Members(group) : Enumerable.Empty<UserEntry>();
                foreach (UserEntry entry in found)
                    users.Add(new PBXConfigUser(entry.Name, entry.UserID, entry.State, new PBXVarCollection(entry.Numbers)));
            }
            return new PBXDispatchCollection(users);
        }
    }

    public class PBXDispatchCollection : IEnumerable
    {
        private readonly List<object> items;

        internal PBXDispatchCollection(IEnumerable items) { this.items = items.Cast<object>().ToList(); }

        public int Count { get { return items.Count; } }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class PBXVarCollection : IEnumerable
    {
        private readonly List<string> items;

        internal PBXVarCollection(IEnumerable<string> items) { this.items = new List<string>(items); }

        public int Count { get { return items.Count; } }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class PBXConfigUser
    {
        internal PBXConfigUser(string name, int userId, UserState state, PBXVarCollection numbers)
        {
            Name = name;
            UserId = userId;
            State = state;
            Numbers = numbers;
        }

        public string Name { get; private set; }

        public int UserId { get; private set; }

        public UserState State { get; private set; }

        /// <summary>A PBXVarCollection of the number strings.</summary>
        public object Numbers { get; private set; }

        public override string ToString() { return String.Format("{0} ({1}) {2}", Name, UserId, State); }
    }

    #endregion

    #region SCRIPT OBJECTS

    public class PBXScript
    {
        public string ConvertToCanonical(string number)
        {
            return number;
        }

        /// <summary>Length in whole seconds (rounded up) of a WAV file, from its header; 0 when not found.</summary>
        public int GetAudioFileLength(string file)
        {
            return (int)Math.Ceiling(Store.AudioLength(file));
        }

        /// <summary>A boxed int from the store's user states: 0 free, 1 busy, 2 logged off, 9 unknown.</summary>
        public object IsUserOrGroupBusyEx(string address)
        {
            return Store.BusyState(address);
        }
    }

    public class PBXScriptUser
    {
        public string Name { get; set; } = String.Empty;
        public string VoicemailEMailAddress { get; set; } = String.Empty;
        public string VoicemailWelcomeMessage { get; set; } = String.Empty;
    }

    /// <summary>
    /// A call as the PBX hands it to a script. Its creator describes the other side: which numbers answer,
    /// which are busy (any other number does not answer), after how many seconds the caller hangs up, and
    /// the digit strings the caller keys. Waits take real time. What the script did is recorded in
    /// DialledNumbers, PlayedFiles and Actions (lock a list while reading it during the call); Status is the last result.
    /// </summary>
    public class PBXScriptCall
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private bool onHold;

        public int CallId { get; set; }
        public string CallingPartyNumber { get; set; } = String.Empty;
        public string CallingPartyName { get; set; } = String.Empty;
        public string CalledPartyNumber { get; set; } = String.Empty;
        /// <summary>"Phone", "COMClient", "SIPClient", ...</summary>
        public string CallingDeviceType { get; set; } = String.Empty;
        public string ConnectedName { get; set; } = String.Empty;
        public string ConnectedNumber { get; set; } = String.Empty;

        // Behaviour of the other side
        public List<string> AnsweringNumbers { get; } = new List<string>();
        public List<string> BusyNumbers { get; } = new List<string>();
        /// <summary>Seconds after the call's creation at which the caller hangs up; negative: never.</summary>
        public double HangUpAfterSeconds { get; set; } = -1;
        public Queue<string> KeyedDigits { get; } = new Queue<string>();

        // Record
        /// <summary>Every ConnectToEx attempt, the numbers string as dialled, in order.</summary>
        public List<string> DialledNumbers { get; } = new List<string>();
        public List<string> PlayedFiles { get; } = new List<string>();
        public List<string> Actions { get; } = new List<string>();
        public PBXResult Status { get; private set; }
        public bool Terminated { get; private set; }

        public int IsOnHold { get { return onHold ? 1 : 0; } }

        public int IsOriginatorDisconnected { get { return CallerGone ? -1 : 0; } }

        public int Hold(string music)
        {
            onHold = true;
            Record("Hold " + music);
            return 0;
        }

        public void Activate()
        {
            onHold = false;
            Record("Activate");
        }

        public void SkipAlerting()
        {
            Record("SkipAlerting");
        }

        public void Terminate(PBXResult result)
        {
            Terminated = true;
            Status = result;
            Record("Terminate " + result);
        }

        public PBXResult WaitForDisconnect(int timeoutSec)
        {
            return Finish("WaitForDisconnect " + timeoutSec, Wait(timeoutSec) ? PBXResult.PBXCallTermOriginatorDisconnected : PBXResult.PBXTimeout);
        }

        public PBXResult PlayMessage(string file)
        {
            return Play(file);
        }

        public PBXResult PlayMessage(string file, int value1, int value2)
        {
            return Play(file);
        }

        public PBXResult PlayMessage(string file, int value1, int value2, object value3)
        {
            return Play(file);
        }

        /// <summary>
        /// Takes the next keyed digit string if all its digits are allowed; otherwise (nothing keyed, or
        /// not allowed: dropped) plays the file and waits the timeout.
        /// </summary>
        public PBXResult GetDtmfInput(string file, int value1, int value2, string allowedDigits, int timeoutSec, ref object input, int value3, object value4)
        {
            lock (PlayedFiles) { PlayedFiles.Add(file); }
            if (CallerGone)
                return Finish("GetDtmfInput " + file, PBXResult.PBXCallTermOriginatorDisconnected);
            string keyed = null;
            lock (KeyedDigits)
            {
                if (KeyedDigits.Count != 0)
                    keyed = KeyedDigits.Dequeue();
            }
            if (keyed != null && keyed.Length != 0 && keyed.All(digit => (allowedDigits ?? String.Empty).IndexOf(digit) >= 0))
            {
                input = keyed;
                return Finish("GetDtmfInput " + file + " keyed " + keyed, PBXResult.PBXSuccess);
            }
            bool gone = Wait(Store.AudioLength(file)) || Wait(timeoutSec);
            return Finish("GetDtmfInput " + file, gone ? PBXResult.PBXCallTermOriginatorDisconnected : PBXResult.PBXTimeout);
        }

        /// <summary>
        /// Rings the ';'-separated numbers together: the first answering one connects at once, all busy gives
        /// busy, otherwise it rings for the timeout (each non-answering user gets a missed call entry).
        /// </summary>
        public PBXResult ConnectToEx(string numbers, int timeoutSec, int letDestinationScriptRun, string value1, string value2, ref object connectedScript, uint deviceMask)
        {
            lock (DialledNumbers) { DialledNumbers.Add(numbers); }
            string action = "ConnectToEx " + numbers;
            if (CallerGone)
                return Finish(action, PBXResult.PBXCallTermOriginatorDisconnected);
            List<string> dialled = (numbers ?? String.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(n => n.Trim()).ToList();
            if (dialled.Count == 0)
                return Finish(action, PBXResult.PBXCallTermDestinationUnreachable);
            string answering = dialled.FirstOrDefault(n => AnsweringNumbers.Contains(n));
            if (answering != null)
            {
                onHold = false;
                ConnectedNumber = answering;
                ConnectedName = Store.NameOf(answering);
                return Finish(action + " answered by " + answering, letDestinationScriptRun != 0 ? PBXResult.PBXDestinationScriptStarted : PBXResult.PBXSuccess);
            }
            if (dialled.All(n => BusyNumbers.Contains(n)))
                return Finish(action, PBXResult.PBXCallTermDestinationBusy);
            bool gone = Wait(timeoutSec);
            foreach (string number in dialled.Where(n => !BusyNumbers.Contains(n)))
                AddMissedCall(number);
            return Finish(action, gone ? PBXResult.PBXCallTermOriginatorDisconnected : PBXResult.PBXTimeout);
        }

        private void AddMissedCall(string number)
        {
            int userID;
            lock (Store.Sync)
            {
                UserEntry user = Store.FindUser(number);
                if (user == null)
                    return;
                userID = user.UserID;
            }
            Store.AddPhoneCall(userID, new UserPhoneCallListEntry { IpPbxPhoneCallID = CallId, CallingNumber = CallingPartyNumber, CallingName = CallingPartyName, CalledNumber = number, DateTimeUTC = DateTime.UtcNow });
        }

        private bool CallerGone
        {
            get { return HangUpAfterSeconds >= 0 && clock.Elapsed.TotalSeconds >= HangUpAfterSeconds; }
        }

        /// <summary>Waits the seconds, or less when the caller hangs up; true when the caller is gone.</summary>
        private bool Wait(double seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(Math.Max(0, seconds));
            while (!CallerGone && DateTime.UtcNow < end)
                Thread.Sleep((int)Math.Max(1, Math.Min(50, (end - DateTime.UtcNow).TotalMilliseconds)));
            return CallerGone;
        }

        private PBXResult Play(string file)
        {
            lock (PlayedFiles) { PlayedFiles.Add(file); }
            if (CallerGone)
                return Finish("PlayMessage " + file, PBXResult.PBXCallTermOriginatorDisconnected);
            return Finish("PlayMessage " + file, Wait(Store.AudioLength(file)) ? PBXResult.PBXCallTermOriginatorDisconnected : PBXResult.PBXSuccess);
        }

        private PBXResult Finish(string action, PBXResult result)
        {
            Status = result;
            Record(action + " -> " + result);
            return result;
        }

        private void Record(string action)
        {
            lock (Actions) { Actions.Add(action); }
        }

        public override string ToString() { return String.Format("Call {0} from {1} to {2}: {3}", CallId, CallingPartyNumber, CalledPartyNumber, Status); }
    }

    #endregion
}
