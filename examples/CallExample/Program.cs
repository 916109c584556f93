// The PBX's part, and no more: starts the program in-process (as a COM client finds the service
// running), then runs each call of the input file on its own thread the way a call-routing script
// does, through QueueControllerClass, and prints the ReturnValue and the call's last status.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using IpPbxSrv;
using PriviTro;

namespace CallExample
{
    class Service : QueueControllerService
    {
        public void Start() { OnStart(new string[0]); }
    }

    static class Program
    {
        // Keys that describe the call and the queue; every other key is a script parameter, and
        // "Custom.<Name>" is set by the script's custom delivery function.
        static readonly string[] CallKeys = { "CallId", "CallingNumber", "CallingName", "CalledNumber", "DeviceType", "Answering", "Busy",
            "HangUpAfter", "Keys", "UserName", "UserMail", "UserGreeting", "QueueName", "QueueSize", "QueueClosed", "StartAfter" };

        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: CallExample <calls file>");
                return 1;
            }
            Service service = new Service();
            service.Start();
            List<Thread> threads = Read(args[0]).Select(call => new Thread(() => Run(call))).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());
            // The service keeps running for other clients, as it would under the PBX.
            return 0;
        }

        /// <summary>key=value lines; each "[call]" line starts a call, the lines before the first are common to all.</summary>
        static List<Dictionary<string, string>> Read(string path)
        {
            Dictionary<string, string> common = new Dictionary<string, string>();
            List<Dictionary<string, string>> calls = new List<Dictionary<string, string>>();
            Dictionary<string, string> current = common;
            foreach (string line in File.ReadAllLines(path).Select(text => text.Trim()).Where(text => text.Length != 0 && !text.StartsWith("#")))
            {
                if (line == "[call]")
                    calls.Add(current = new Dictionary<string, string>(common));
                else if (line.Contains("="))
                    current[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            }
            return calls;
        }

        static void Run(Dictionary<string, string> call)
        {
            Func<string, string, string> get = (key, value) => call.TryGetValue(key, out string found) ? found : value;
            Func<string, string[]> list = key => get(key, "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            Thread.Sleep((int)(double.Parse(get("StartAfter", "0"), CultureInfo.InvariantCulture) * 1000));

            // What the routing script does before it hands the call over: make sure the queue exists.
            QueueControllerClass controller = new QueueControllerClass();
            string queue = get("QueueID", "");
            controller.CreateQueue(queue, get("QueueName", queue), int.Parse(get("QueueSize", "10")));
            if (get("QueueClosed", "0") == "1")
                controller.CloseQueue(queue);

            PBXScript script = new PBXScript();
            PBXScriptCall pbxCall = new PBXScriptCall
            {
                CallId = int.Parse(get("CallId", "1")), CallingPartyNumber = get("CallingNumber", ""), CallingPartyName = get("CallingName", ""),
                CalledPartyNumber = get("CalledNumber", ""), CallingDeviceType = get("DeviceType", ""),
                HangUpAfterSeconds = double.Parse(get("HangUpAfter", "-1"), CultureInfo.InvariantCulture)
            };
            pbxCall.AnsweringNumbers.AddRange(list("Answering"));
            pbxCall.BusyNumbers.AddRange(list("Busy"));
            foreach (string digits in list("Keys"))
                pbxCall.KeyedDigits.Enqueue(digits);
            PBXScriptUser user = new PBXScriptUser { Name = get("UserName", ""), VoicemailEMailAddress = get("UserMail", ""), VoicemailWelcomeMessage = get("UserGreeting", "") };

            List<KeyValuePair<string, string>> parameters = call.Where(entry => !CallKeys.Contains(entry.Key) && !entry.Key.StartsWith("Custom.")).ToList();
            object[,] table = new object[parameters.Count, 2];
            for (int i = 0; i < parameters.Count; i++)
            {
                table[i, 0] = parameters[i].Key;
                table[i, 1] = parameters[i].Value;
            }

            string id = pbxCall.CallId.ToString();
            int result = controller.SetPBXObjects(script, pbxCall, user, table);
            // ReturnValue 2: the engine waits for the script's custom delivery function.
            while (result == 2)
            {
                foreach (KeyValuePair<string, string> entry in call.Where(entry => entry.Key.StartsWith("Custom.")))
                    controller.SetParameter(script, id, entry.Key.Substring(7), entry.Value);
                string destination = "";
                controller.GetParameter(script, id, "ForwardingDestination", ref destination, "");
                Print(id, "custom delivery, ForwardingDestination " + destination);
                result = controller.SetPBXObjects(script, pbxCall, user, table);
            }

            object status = null, connected = null;
            controller.GetCallProperty(queue, id, "Status", ref status, "(not in queue)");
            controller.GetCallProperty(queue, id, "ConnectedName", ref connected, "");
            string dialled;
            lock (pbxCall.DialledNumbers) { dialled = string.Join(" ", pbxCall.DialledNumbers); }
            Print(id, string.Format("ReturnValue {0}, queue status {1} {2}, call {3}, dialled [{4}]", result, status, connected, pbxCall.Status, dialled));
        }

        static void Print(string id, string text)
        {
            lock (typeof(Program))
                Console.WriteLine("Call {0}: {1}", id, text);
        }
    }
}
