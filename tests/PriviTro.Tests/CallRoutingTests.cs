/*
 * Drives QueueControllerClass the way a call-routing script does and checks each path a queued
 * call can take. Each test gets a new instance: the constructor starts the harness, sets the
 * CallCenter license, loads the users and groups of Pbx and creates a queue of its own, and
 * Dispose sets the license back afterwards. Route turns a parameter string into the two-column
 * table that SetPBXObjects takes, and calls it again while it asks for custom delivery. Status,
 * Mail and the Global properties then show what routing did. Global properties, user states and
 * the mail folder are shared by all tests, so tests set the values they read first and use queue
 * ids and mail addresses made unique with a Guid.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using IpPbxSrv;
using PbxStandIn;
using Xunit;

namespace PriviTro.Tests
{
    /// <summary>
    /// Each path of a queued call, run the way a call-routing script runs it: the stand-in's
    /// script, call and user objects and the script's parameters go to
    /// QueueControllerClass.SetPBXObjects, which answers with the ReturnValue.
    /// </summary>
    public class CallRoutingTests : IDisposable
    {
        // alice and bob are logged on and in Sales (300), carol is logged off.
        const string Pbx = @"<Pbx>
  <User Name='alice' Id='1' State='UserStateLoggedOn'><Number>201</Number></User>
  <User Name='bob' Id='2' State='UserStateLoggedOn'><Number>202</Number></User>
  <User Name='carol' Id='3' State='UserStateLoggedOff'><Number>203</Number></User>
  <Group Name='Sales' Id='1'><Number>300</Number><Member User='alice' Position='1'/><Member User='bob' Position='2'/></Group>
  <Group Name='Sales (sorted)' Id='2'><Member User='alice' Position='1'/><Member User='bob' Position='2'/></Group>
</Pbx>";

        /// <summary>
        /// Shared by every instance, so each call made during the run gets an id, and with it a
        /// caller number, of its own. The first call gets 1001.
        /// </summary>
        static int NextCallId = 1000;
        readonly QueueControllerClass Controller = new QueueControllerClass();
        /// <summary>
        /// Thirty-two hex digits without dashes ("N" format), so each test routes into a queue no
        /// other test or run uses. That is why CreateQueue in the constructor can expect Created.
        /// </summary>
        readonly string Queue = Guid.NewGuid().ToString("N");

        /// <summary>
        /// The harness is started before the license and the PBX are set, and the queue is created
        /// last. It is named Sales and holds up to 10 calls; later tests resize it with
        /// SetQueueAttributes.
        /// </summary>
        public CallRoutingTests()
        {
            Harness.Start();
            License.Mode = License.LicenseType.CallCenter;
            Harness.LoadPbx(Pbx);
            Assert.Equal((int)RESULT.Created, Controller.CreateQueue(Queue, "Sales", 10));
        }

        public void Dispose()
        {
            // License.Mode is static and outlives this instance. Resetting it keeps one test's
            // CallCenter mode from reaching code that runs later in the same process.
            License.Mode = License.LicenseType.Invalid;
        }

        /// <summary>
        /// A call from a new caller number; the caller hangs up after the seconds given. A voicemail
        /// is only taken while the caller is still on the line after the greeting.
        /// </summary>
        static PBXScriptCall NewCall(double hangUpAfter, params string[] answering)
        {
            // Interlocked.Increment returns the raised value, so two calls never share an id.
            int id = Interlocked.Increment(ref NextCallId);
            // The caller number is "0301" followed by the id, e.g. "03011001" for id 1001.
            // Mappings kept per caller number therefore start empty unless a test copies a number
            // on purpose. The called number 300 is the Sales group of Pbx.
            PBXScriptCall call = new PBXScriptCall { CallId = id, CallingPartyNumber = "0301" + id, CallingPartyName = "Caller " + id, CalledPartyNumber = "300", HangUpAfterSeconds = hangUpAfter };
            // Only the numbers listed here answer when dialled. A call with none waits until a
            // number is added or the caller hangs up after hangUpAfter seconds.
            call.AnsweringNumbers.AddRange(answering);
            return call;
        }

        /// <summary>
        /// Runs the call as a script does: SetPBXObjects, and for each custom delivery request
        /// (ReturnValue 2) the script's function, then SetPBXObjects again.
        /// </summary>
        int Route(PBXScriptCall call, string parameters, Action<PBXScript, string> custom = null, PBXScriptUser user = null)
        {
            // Every script gets QueueID, HoldTime=1 and ConnectTime=1 ahead of the test's own
            // entries. RemoveEmptyEntries lets parameter strings end with ';' or be empty.
            // Splitting on the first '=' only keeps values that hold their own '=' whole:
            // "ForwardingDestination=simple|201[PostProcessingTime=30]" gives the name
            // ForwardingDestination and the value "simple|201[PostProcessingTime=30]". Each entry
            // must hold an '=', since rows[i][1] is read for every row.
            List<string[]> rows = ("QueueID=" + Queue + ";HoldTime=1;ConnectTime=1;" + parameters).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(row => row.Split(new[] { '=' }, 2)).ToList();
            // One row per entry, with the name in column 0 and the value in column 1. The empty
            // parameter string of the closed-queue test still gives the three rows Route always
            // adds.
            object[,] table = new object[rows.Count, 2];
            for (int i = 0; i < rows.Count; i++)
            {
                table[i, 0] = rows[i][0];
                table[i, 1] = rows[i][1];
            }
            // One script object serves every pass of this call, so values the custom function sets
            // through it are read by the next SetPBXObjects.
            PBXScript script = new PBXScript();
            // Without a given user, the called user is Sales with the greeting greeting.wav. The
            // closed-queue test passes its own user to give the standard voicemail a fresh
            // address.
            user = user ?? new PBXScriptUser { Name = "Sales", VoicemailEMailAddress = "0", VoicemailWelcomeMessage = "greeting.wav" };
            int result = Controller.SetPBXObjects(script, call, user, table);
            // A result of 2 asks for the custom delivery function to run before the call is handed
            // back. custom is invoked without a null check, so it must be given whenever the
            // parameters can lead here. The id passed is the call id as text, as GetParameter and
            // SetParameter take it.
            while (result == 2)
            {
                custom(script, call.CallId.ToString());
                result = Controller.SetPBXObjects(script, call, user, table);
            }
            return result;
        }

        /// <summary>
        /// The tests read properties after Route has returned and the call has ended, and still
        /// find them. A call the queue doesn't know gives "(not in queue)", while Convert.ToString
        /// turns a null value into "", so the two cases stay apart.
        /// </summary>
        string Status(PBXScriptCall call, string property = "Status")
        {
            object value = null;
            Controller.GetCallProperty(Queue, call.CallId.ToString(), property, ref value, "(not in queue)");
            return Convert.ToString(value);
        }

        /// <summary>The mails the program put into its pickup folder for the address.</summary>
        static string Mail(string address)
        {
            // Mail sits in the folder beside the test binaries. Without that folder the result is
            // empty, so Assert.Contains fails instead of throwing. All mails to the address are
            // joined with newlines, so a check passes if any one of them holds the text.
            string folder = Path.Combine(Application.StartupPath, "Mail");
            return Directory.Exists(folder) ? string.Join("\n", Directory.GetFiles(folder).Select(File.ReadAllText).Where(text => text.Contains("To: " + address))) : string.Empty;
        }

        /// <summary>An address of this run: the pickup folder keeps the mails of earlier runs.</summary>
        static string Address(string name)
        {
            // E.g. Address("closed") gives "closed", 32 hex digits and "@localhost". Mail matches
            // "To: " plus the address as a substring, and the random part keeps one address from
            // matching mails meant for another.
            return name + Guid.NewGuid().ToString("N") + "@localhost";
        }

        [Fact]
        public void WaitingCallIsConnectedToAFreeMemberAndEnded()
        {
            // Clearing alice's post-processing end lets her take the call even if an earlier test
            // left her post-processing.
            Global.SetGlobalProperty("GroupDelivery:PostProcessingEnd:alice", DateTime.MinValue);
            // Nobody answers at first. The caller stays 5 seconds, long enough for the timer below
            // to add alice's 201 at 2.5 s; it locks the list while the route reads it on the test
            // thread.
            PBXScriptCall call = NewCall(5);
            // alice answers only from the third second on: the call waits with hold music and hears the announcement.
            using (new System.Threading.Timer(state => { lock (call.AnsweringNumbers) call.AnsweringNumbers.Add("201"); }, null, 2500, Timeout.Infinite))
            {
                // The bracketed PostProcessingTime=30 belongs to 201 alone. LastAgentDelivery=1
                // records alice as this caller's agent, which the checks below read.
                Assert.Equal(41, Route(call, "ForwardingDestination=simple|201[PostProcessingTime=30];HoldMusic=music.wav;AnnouncementWelcome=welcome.wav,1;AnnouncementFile=news.wav;AnnouncementTimeout=1;LastAgentDelivery=1"));
            }

            // Status and ConnectedName stay readable after the call has ended.
            Assert.Equal("Disconnected", Status(call));
            Assert.Equal("alice", Status(call, "ConnectedName"));
            Assert.Contains("Hold music.wav", call.Actions);
            // Only the first three .wav files outside Announcements/ are compared, so the order
            // welcome, one, news is checked while anything played after them is not.
            Assert.Equal(new[] { "welcome.wav", "one.wav", "news.wav" }, call.PlayedFiles.Where(file => file.EndsWith(".wav") && !file.StartsWith("Announcements/")).Take(3));
            Assert.Equal("201", call.DialledNumbers.Last());
            Assert.Equal(PBXResult.PBXCallTermOriginatorDisconnected, call.Status);
            // BlockEnd: alice is in post-processing for 30 s and is the caller's last agent.
            Assert.True((DateTime)Global.GetGlobalProperty("GroupDelivery:PostProcessingEnd:alice", DateTime.MinValue) > DateTime.Now.AddSeconds(20));
            Assert.IsType<DateTime>(Global.GetGlobalProperty("GroupDelivery:LastCallTime:alice", null));
            // The mapping is kept per caller number, which is why the next two calls copy the
            // first caller's number.
            Assert.Equal("201", Global.GetGlobalProperty("GroupDelivery:DeliveryMappingAgent:" + call.CallingPartyNumber, ""));

            // While alice is post-processing, bob takes the caller; the next call of the caller goes back to alice once she is free.
            PBXScriptCall second = NewCall(2, "201", "202");
            second.CallingPartyNumber = call.CallingPartyNumber;
            // preferred|201|202 names alice first, yet only 202 is dialled while her
            // post-processing runs.
            Assert.Equal(41, Route(second, "ForwardingDestination=preferred|201|202;LastAgentDelivery=1"));
            Assert.Equal(new[] { "202" }, second.DialledNumbers);
            // Ends alice's post-processing by hand instead of waiting the 30 s.
            Global.SetGlobalProperty("GroupDelivery:PostProcessingEnd:alice", DateTime.MinValue);
            PBXScriptCall third = NewCall(2, "201", "202");
            third.CallingPartyNumber = call.CallingPartyNumber;
            Assert.Equal(41, Route(third, "ForwardingDestination=simple|202;LastAgentDelivery=1"));
            Assert.Equal(new[] { "202" }, third.DialledNumbers);

            // With WaitForTransferComplete the call is delivered once its transfer has given it a new call id.
            PBXScriptCall transferred = NewCall(8, "202");
            // Starts at -1, so the check below also proves the timer ran: it reads 0 only if the
            // timer fired before anything was dialled. The timer then raises the call id by
            // 100000, e.g. 1010 to 101010.
            int dialledBeforeTransfer = -1;
            using (new System.Threading.Timer(state => { lock (transferred.DialledNumbers) dialledBeforeTransfer = transferred.DialledNumbers.Count; transferred.CallId += 100000; }, null, 3000, Timeout.Infinite))
                Assert.Equal(41, Route(transferred, "ForwardingDestination=simple|202;WaitForTransferComplete=1"));
            Assert.Equal(0, dialledBeforeTransfer);
            Assert.Equal(new[] { "202" }, transferred.DialledNumbers);
        }

        [Fact]
        public void DeliveryModesChooseTheirDestinationInOrder()
        {
            // Sequential: alice does not answer within the connect time, bob is tried next.
            PBXScriptCall sequential = NewCall(6, "202");
            // sequential|300 tries the members of group 300 in Position order. Only 202 answers,
            // so alice is given up after the ConnectTime of 1 that Route adds, and bob is dialled.
            Assert.Equal(41, Route(sequential, "ForwardingDestination=sequential|300"));
            Assert.Equal(new[] { "201", "202" }, sequential.DialledNumbers);

            // Rotary: calls on the same destinations take turns.
            string rotary = "rotary|201|202";
            // The rotary counter is keyed by the whole destination string. Setting it to 0 makes
            // the turns start the same way in every run.
            Global.SetGlobalProperty("GroupDelivery:Rotary:" + rotary, 0);
            PBXScriptCall first = NewCall(1, "201", "202");
            Assert.Equal(41, Route(first, "ForwardingDestination=" + rotary));
            PBXScriptCall next = NewCall(1, "201", "202");
            Assert.Equal(41, Route(next, "ForwardingDestination=" + rotary));
            // Taken together, the two calls must have dialled one number each: alice first, then
            // bob.
            Assert.Equal(new[] { "201", "202" }, first.DialledNumbers.Concat(next.DialledNumbers));

            // Longest waiting: bob's last call is older than alice's.
            Global.SetGlobalProperty("GroupDelivery:LongestWaiting:201", DateTime.Now);
            Global.SetGlobalProperty("GroupDelivery:LongestWaiting:202", DateTime.Now.AddHours(-1));
            PBXScriptCall waiting = NewCall(1, "201", "202");
            Assert.Equal(41, Route(waiting, "ForwardingDestination=longestwaiting|300"));
            Assert.Equal(new[] { "202" }, waiting.DialledNumbers);

            // Random: a number given twice that cannot take the call is checked once, and the call waits.
            PBXScriptCall random = NewCall(3);
            // Route runs on its own thread, so a route that never returns fails the 30 s Join
            // instead of stopping the test run. IsBackground keeps such a thread from holding the
            // process open, and randomResult is read only after Join returns true.
            int randomResult = 0;
            Thread routing = new Thread(() => randomResult = Route(random, "ForwardingDestination=random|203|203;StayIfUserLoggedOff=1;CallTimeout=1")) { IsBackground = true };
            routing.Start();
            Assert.True(routing.Join(TimeSpan.FromSeconds(30)));
            // 46 is also what a call that waits out CallTimeout on carol gives in the full-queue
            // test, so the doubled 203 ended the call no other way.
            Assert.Equal(46, randomResult);

            // Simple: only the first destination, even when it is busy and the second is free.
            Store.SetUserState("alice", UserState.UserStateSpeakingExternal);
            PBXScriptCall simple = NewCall(3, "201", "202");
            Assert.Equal(46, Route(simple, "ForwardingDestination=simple|201|202;CallTimeout=2"));
            Assert.Empty(simple.DialledNumbers);
        }

        [Fact]
        public void ClosedQueueRoutesToItsDestinationOrVoicemail()
        {
            // Closing the queue first sends every call in this test down the closed path, whatever
            // its forwarding.
            Controller.CloseQueue(Queue);
            string notified = Address("closed"), voicemail = Address("voicemail");

            PBXScriptCall destination = NewCall(1, "202");
            // The notification mail carries the caller's name after "callername: ".
            Assert.Equal(71, Route(destination, "ClosedDestination=202;ClosedMailNotification=" + notified));
            Assert.Equal(new[] { "202" }, destination.DialledNumbers);
            Assert.Contains("callername: " + destination.CallingPartyName, Mail(notified));

            PBXScriptCall special = NewCall(3);
            Assert.Equal(72, Route(special, "ClosedVoicemail=1;ClosedVoicemailFile=closed.wav;ClosedVoicemailAddress=" + voicemail));
            Assert.Equal("VoicemailFinished", Status(special));
            Assert.Contains("closed.wav", special.PlayedFiles);
            // The subject names the queue by the name and id given at creation, then the caller's
            // name and number.
            Assert.Contains("Subject: Call queue Sales (" + Queue + "): voicemail from " + special.CallingPartyName + " " + special.CallingPartyNumber, Mail(voicemail));

            PBXScriptCall standard = NewCall(1);
            // No file or address is given here, so the user's greeting is expected. The user
            // carries a fresh address in place of the default one.
            Assert.Equal(73, Route(standard, "ClosedVoicemail=1", user: new PBXScriptUser { VoicemailEMailAddress = voicemail, VoicemailWelcomeMessage = "greeting.wav" }));
            Assert.Contains("greeting.wav", standard.PlayedFiles);

            PBXScriptCall none = NewCall(1);
            // An empty parameter string leaves only the three entries Route always adds.
            Assert.Equal(70, Route(none, ""));
            Assert.Equal("Disconnected", Status(none));
        }

        [Fact]
        public void FullQueueAndTimeoutsLeaveThroughTheQueueVoicemail()
        {
            string voicemail = Address("queue");
            // A size of 1 plus one call added under the id "waiting" fills the queue before the
            // real call arrives. Both are undone after the check so later calls find room.
            Controller.SetQueueAttributes(Queue, "Sales", 1);
            Assert.Equal((int)RESULT.OK, Controller.AddCallToQueue(Queue, "waiting", "2"));
            PBXScriptCall full = NewCall(1);
            Assert.Equal(44, Route(full, "ForwardingDestination=simple|201"));
            Assert.Equal("Disconnected", Status(full));
            Controller.RemoveCallFromQueue(Queue, "waiting");
            Controller.SetQueueAttributes(Queue, "Sales", 10);

            // carol stays logged off: the call waits until the call timeout, which wins over the escalation timeout.
            PBXScriptCall timeout = NewCall(4);
            // CallTimeout and EscalationTimeout are both 1 s. The caller stays 4 s, long enough
            // for queue.wav to play and the mail naming the call id to be sent.
            Assert.Equal(51, Route(timeout, "ForwardingDestination=simple|203;StayIfUserLoggedOff=1;CallTimeout=1;EscalationTimeout=1;Voicemail=1;VoicemailFile=queue.wav;VoicemailAddress=" + voicemail));
            Assert.Contains("queue.wav", timeout.PlayedFiles);
            Assert.Contains("for call (" + timeout.CallId + ")", Mail(voicemail));

            PBXScriptCall standard = NewCall(4);
            // Without a file or address the call still ends in a finished voicemail.
            Assert.Equal(53, Route(standard, "ForwardingDestination=simple|203;StayIfUserLoggedOff=1;CallTimeout=1;Voicemail=1"));
            Assert.Equal("VoicemailFinished", Status(standard));

            PBXScriptCall none = NewCall(4);
            // Without Voicemail, the timed-out call gives 46, the same value as the waiting calls
            // in the delivery-mode test.
            Assert.Equal(46, Route(none, "ForwardingDestination=simple|203;StayIfUserLoggedOff=1;CallTimeout=1"));
        }

        [Fact]
        public void LoggedOffOrBusyDestinationsLeaveTheQueue()
        {
            string notified = Address("loggedoff"), voicemail = Address("voicemail");
            PBXScriptCall destination = NewCall(1, "202");
            // Without StayIfUserLoggedOff the logged-off carol sends the call on at once to
            // LoggedOffDestination, and the notification to the fresh address is found by its
            // text.
            Assert.Equal(11, Route(destination, "ForwardingDestination=simple|203;LoggedOffDestination=202;LoggedOffMailNotification=" + notified));
            Assert.Equal(new[] { "202" }, destination.DialledNumbers);
            Assert.Contains("LoggedOff notification", Mail(notified));

            PBXScriptCall special = NewCall(3);
            Assert.Equal(12, Route(special, "ForwardingDestination=simple|203;LoggedOffVoicemail=1;LoggedOffVoicemailFile=off.wav;LoggedOffVoicemailAddress=" + voicemail));
            Assert.Contains("for call (" + special.CallId + ")", Mail(voicemail));

            PBXScriptCall standard = NewCall(1);
            Assert.Equal(13, Route(standard, "ForwardingDestination=simple|203;LoggedOffVoicemail=1"));

            // Neither member is logged off, but both are busy. StayIfUserBusy=0 lets the call
            // leave at once without dialling either.
            Store.SetUserState("alice", UserState.UserStateSpeakingInternal);
            Store.SetUserState("bob", UserState.UserStateAlerting);
            PBXScriptCall busy = NewCall(3);
            Assert.Equal(45, Route(busy, "ForwardingDestination=sequential|300;StayIfUserBusy=0"));
            Assert.Equal("Disconnected", Status(busy));
            Assert.Empty(busy.DialledNumbers);
        }

        [Fact]
        public void EscalationRoutesToItsDestinationOrVoicemail()
        {
            string voicemail = Address("escalation");
            // Waiting on the logged-off carol means only the 1 s escalation timeout moves the call
            // on. The trailing ';' lets entries be appended, and Route's split drops any empty
            // one.
            const string Waiting = "ForwardingDestination=simple|203;StayIfUserLoggedOff=1;EscalationTimeout=1;";
            PBXScriptCall destination = NewCall(3, "202");
            Assert.Equal(21, Route(destination, Waiting + "EscalationDestination=202"));
            Assert.Equal(new[] { "202" }, destination.DialledNumbers);
            Assert.Equal("Disconnected", Status(destination));

            PBXScriptCall special = NewCall(3);
            Assert.Equal(22, Route(special, Waiting + "EscalationVoicemail=1;EscalationVoicemailFile=late.wav;EscalationVoicemailAddress=" + voicemail));
            Assert.Contains("for call (" + special.CallId + ")", Mail(voicemail));

            PBXScriptCall standard = NewCall(3);
            Assert.Equal(23, Route(standard, Waiting + "EscalationVoicemail=1"));

            // The destination's script takes the call: the call record names the destination as the direct connect does.
            PBXScriptCall script = NewCall(3, "202");
            // Same destination, but handed to its script; the call record's connected name then
            // reads "Escalation destination".
            Assert.Equal(21, Route(script, Waiting + "EscalationDestination=202;EscalationProceedWithDestinationScript=1"));
            Assert.Equal("Escalation destination", Status(script, "CDRConnectedName"));
        }

        [Fact]
        public void CallerSelectsWithTheKeys()
        {
            // Carol keeps the call waiting while the menu runs before any connect. Keys 1 to 4 and
            // 6 have actions, there is no SelectionKey5, and a timeout exits.
            const string Menu = "ForwardingDestination=simple|203;StayIfUserLoggedOff=1;SelectionFile=menu.wav;SelectionTimeout=60;SelectionBeforeFirstConnect=1;SelectionDTMFTimeout=1;" +
                "SelectionKey1=Connect;SelectionKey1Destination=202;SelectionKey2=Voicemail;SelectionKey3=Exit;SelectionKey4=SimpleCallback;SelectionKey6=AdvancedCallback;SelectionKeyTimeout=Exit;";
            string voicemail = Address("selection");
            // Builds a call with its keyed digits already queued. Each Enqueue is one keying, and
            // the queue yields them in order.
            Func<string, double, string[], PBXScriptCall> keyed = (digits, hangUp, answering) =>
            {
                PBXScriptCall call = NewCall(hangUp, answering);
                call.KeyedDigits.Enqueue(digits);
                return call;
            };

            PBXScriptCall exit = keyed("3", 3, new string[0]);
            // Key 3 exits, and the first file played outside Announcements/ must be the menu.
            Assert.Equal(653, Route(exit, Menu));
            Assert.Equal("menu.wav", exit.PlayedFiles.First(file => !file.StartsWith("Announcements/")));

            PBXScriptCall connect = keyed("1", 1, new[] { "202" });
            Assert.Equal(61, Route(connect, Menu));
            Assert.Equal(new[] { "202" }, connect.DialledNumbers);
            PBXScriptCall script = keyed("1", 1, new[] { "202" });
            // As with escalation, handing the call to the destination's script shows in
            // CDRConnectedName.
            Assert.Equal(61, Route(script, Menu + "SelectionProceedWithDestinationScript=1"));
            Assert.Equal("Selection destination", Status(script, "CDRConnectedName"));

            PBXScriptCall special = keyed("2", 3, new string[0]);
            Assert.Equal(62, Route(special, Menu + "SelectionVoicemailFile=menuvm.wav;SelectionVoicemailAddress=" + voicemail));
            Assert.Contains("for call (" + special.CallId + ")", Mail(voicemail));

            PBXScriptCall standard = keyed("2", 1, new string[0]);
            Assert.Equal(63, Route(standard, Menu));

            string notified = Address("callback");
            PBXScriptCall simple = keyed("4", 3, new string[0]);
            // The callback notification carries the number the caller called from.
            Assert.Equal(64, Route(simple, Menu + "DisconnectMailNotification=" + notified));
            Assert.Equal("Callback", Status(simple));
            Assert.Contains("callbacknumber: " + simple.CallingPartyNumber, Mail(notified));

            PBXScriptCall advanced = keyed("6", 3, new string[0]);
            Assert.Equal(64, Route(advanced, Menu));
            // The advanced callback leaves the status "Callback requested", unlike the simple
            // one's "Callback".
            Assert.Equal("Callback requested", Status(advanced));

            // A caller without a number who hangs up without keying one, or keys only the end key, registers no callback.
            foreach (string digits in new[] { null, "#" })
            {
                // Key 6 asks for an advanced callback from a caller without a number. With null no
                // further keying follows; with "#" only the end key is keyed. CallerNumber must
                // read "" rather than "(not in queue)", so the call is found and its number stayed
                // empty.
                PBXScriptCall unnumbered = keyed("6", 3, new string[0]);
                unnumbered.CallingPartyNumber = "";
                if (digits != null)
                    unnumbered.KeyedDigits.Enqueue(digits);
                Assert.NotEqual(64, Route(unnumbered, Menu));
                Assert.Equal("", Status(unnumbered, "CallerNumber"));
            }

            // A key set to Nothing is not taken: the caller's 5 counts as no key, the timeout key exits.
            PBXScriptCall nothing = keyed("5", 3, new string[0]);
            // Menu has no SelectionKey5, and with 5 keyed the test expects 65, not the 653 of key
            // 3.
            Assert.Equal(65, Route(nothing, Menu));
        }

        [Fact]
        public void ErrorRoutesToItsDestinationOrVoicemailAndMailsTheTrace()
        {
            // A remote state check without remote servers fails in the first pass.
            const string Failing = "ForwardingDestination=simple|201r1;";
            string trace = Address("trace"), notified = Address("error"), voicemail = Address("voicemail");
            PBXScriptCall destination = NewCall(1, "202");
            // One failing call sends two mails: the trace to SendTraceAddress and the notification
            // to ErrorMailNotification, checked separately.
            Assert.Equal(31, Route(destination, Failing + "ErrorDestination=202;SendTraceOnError=1;SendTraceAddress=" + trace + ";ErrorMailNotification=" + notified));
            Assert.Equal("Disconnected", Status(destination));
            Assert.Contains("Error in ProcessCall", Mail(trace));
            Assert.Contains("Error notification", Mail(notified));

            PBXScriptCall special = NewCall(3);
            Assert.Equal(32, Route(special, Failing + "ErrorVoicemail=1;ErrorVoicemailFile=sorry.wav;ErrorVoicemailAddress=" + voicemail));
            Assert.Contains("for call (" + special.CallId + ")", Mail(voicemail));

            PBXScriptCall standard = NewCall(1);
            Assert.Equal(33, Route(standard, Failing + "ErrorVoicemail=1"));
        }

        [Fact]
        public void AgentPicksUpOrCancelsAWaitingCall()
        {
            // CallTimeout=20 keeps the call waiting far longer than the 1.5 s after which each
            // timer below acts.
            const string Waiting = "ForwardingDestination=simple|203;StayIfUserLoggedOff=1;CallTimeout=20;";
            PBXScriptCall picked = NewCall(3, "202");
            // The pickup arrives on a pool thread while Route blocks the test thread. 202 is among
            // the answering numbers, so the delivery can complete.
            using (new System.Threading.Timer(state => Controller.PickupCallFromQueue(Queue, "202"), null, 1500, Timeout.Infinite))
                Assert.Equal(41, Route(picked, Waiting));
            Assert.Equal(new[] { "202" }, picked.DialledNumbers);

            // Ten seconds of caller time keep the call waiting when its status is set to Aborting
            // at 1.5 s.
            PBXScriptCall cancelled = NewCall(10);
            using (new System.Threading.Timer(state => Controller.SetCallProperty(Queue, cancelled.CallId.ToString(), "Status", "Aborting"), null, 1500, Timeout.Infinite))
                Assert.Equal(48, Route(cancelled, Waiting));
            // The queue turns Aborting into Aborted, and the call itself is terminated.
            Assert.Equal("Aborted", Status(cancelled));
            Assert.True(cancelled.Terminated);
        }

        [Fact]
        public void CustomDeliveryChangesTheParametersWhileTheCallWaits()
        {
            // Collects what the custom function reads, one entry each time it runs.
            List<string> seen = new List<string>();
            PBXScriptCall call = NewCall(2, "202");
            Assert.Equal(41, Route(call, "ForwardingDestination=simple|203;StayIfUserLoggedOff=1;CustomDelivery=1", (script, id) =>
            {
                string destination = null;
                // Reads through the same script object and call id that SetPBXObjects got, so the
                // value is the one held for this call.
                Controller.GetParameter(script, id, "ForwardingDestination", ref destination, "");
                seen.Add(destination);
                // ForwardingDestinationChanged=1 is set along with the new destination. The
                // dialled 202 below shows the change took effect.
                Controller.SetParameter(script, id, "ForwardingDestinationChanged", "1");
                Controller.SetParameter(script, id, "ForwardingDestination", "simple|202");
            }));
            // The first read sees the destination the call started with.
            Assert.Equal("simple|203", seen.First());
            Assert.Equal(new[] { "202" }, call.DialledNumbers);
            Assert.Equal("Disconnected", Status(call));
            // Each of the two SetPBXObjects leaves the thread it entered in the trace.
            Assert.Equal(2, Harness.Trace("VelvodexQueueScriptingEngine.sil").Split('\n').Count(line => line.Contains("LeaveThread\t" + call.CallId + ": QueueScriptingEngine::SetPBXObjects")));
        }

        [Fact]
        public void FailuresAreAnsweredAsFailures()
        {
            // A script that passes no parameters: the call can't be processed.
            Assert.Equal((int)RESULT.NotOK, Controller.SetPBXObjects(new PBXScript(), NewCall(1), new PBXScriptUser(), null));

            // The class factory refuses aggregation and interfaces the class doesn't have.
            Guid unknown = new Guid(ComAPI.guidIUnknown), other = Guid.NewGuid();
            IntPtr instance;
            // A non-zero outer pointer asks COM for aggregation, which the factory refuses. A
            // random interface id gets E_NOINTERFACE and leaves instance zero.
            Assert.Equal(ComAPI.CLASS_E_NOAGGREGATION, new COMClassFactory().CreateInstance(new IntPtr(1), ref unknown, out instance));
            Assert.Equal(ComAPI.E_NOINTERFACE, new COMClassFactory().CreateInstance(IntPtr.Zero, ref other, out instance));
            Assert.Equal(IntPtr.Zero, instance);
        }

        [Fact]
        public void TheClassRunsTheQueueAndPropertyJobs()
        {
            // Renames the queue to Support and sets its size to 2. The two calls added next fill
            // it, as GetQueueAttributes shows.
            Assert.Equal((int)RESULT.OK, Controller.SetQueueAttributes(Queue, "Support", 2));
            Assert.Equal((int)RESULT.OK, Controller.AddCallToQueue(Queue, "1", "2"));
            Assert.Equal((int)RESULT.OK, Controller.AddCallToQueue(Queue, "2", "1"));
            string name = null; int size = 0, actual = 0;
            Assert.Equal((int)RESULT.OK, Controller.GetQueueAttributes(Queue, ref name, ref size, ref actual));
            Assert.Equal(("Support", 2, 2), (name, size, actual));

            // The pickup for 201 is recorded on call "2" as PickupDestination, not on call "1",
            // which was added first.
            Assert.Equal((int)RESULT.OK, Controller.PickupCallFromQueue(Queue, "201"));
            // value is reused for every read below, each Get call overwriting it through ref.
            object value = null;
            Controller.GetCallProperty(Queue, "2", "PickupDestination", ref value, "");
            Assert.Equal("201", value);
            Assert.Equal((int)RESULT.OK, Controller.SetCallProperty(Queue, "1", "CallerName", "Bob"));
            Controller.GetCallProperty(Queue, "1", "CallerName", ref value, "");
            Assert.Equal("Bob", value);

            Assert.Equal((int)RESULT.OK, Controller.SetQueueProperty(Queue, "Hint", "lunch"));
            Controller.GetQueueProperty(Queue, "Hint", ref value, "");
            Assert.Equal("lunch", value);
            Assert.Equal((int)RESULT.OK, Controller.RemoveCallFromQueue(Queue, "1"));

            // The key holds the queue id, so it can't clash with global properties of other tests.
            Assert.Equal((int)RESULT.OK, Controller.SetGlobalProperty("Routing:" + Queue, 7));
            Controller.GetGlobalProperty("Routing:" + Queue, ref value, 0);
            Assert.Equal(7, value);

            string text = null;
            Assert.Equal((int)RESULT.OK, Controller.GetVersion(ref text));
            Assert.Equal("1.0.0", text);
            Assert.Equal((int)RESULT.OK, Controller.GetLicense(ref text));
            Assert.Equal("CallCenter", text);
            // GetLicense sees the change to the static license mode at once.
            License.Mode = License.LicenseType.Invalid;
            Controller.GetLicense(ref text);
            Assert.Equal("Invalid", text);
            Assert.Equal((int)RESULT.OK, Controller.LogString("1", "   script line"));

            // Once the queue is deleted, opening it gives NotFound.
            Assert.Equal((int)RESULT.OK, Controller.DeleteQueue(Queue));
            Assert.Equal((int)RESULT.NotFound, Controller.OpenQueue(Queue));
        }
    }
}
