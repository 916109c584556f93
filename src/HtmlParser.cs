/*
 * Turns an HTML page template into the finished page for the queue web interface. GetPage first
 * runs any state-changing action named by the request's Action value, then walks the template tags
 * found by the caller's regex and fills one Query entry per tag with generated HTML or text, and
 * finally replaces every <%key%> placeholder with its Query value. Query is the shared workspace:
 * request values and layout switches come in through it, and rendered fragments go out through it.
 * ParametersQuery holds the pass-through request parameters; each builder removes the IDs it
 * writes into its own links and calls BuildParameters, so those links carry only the remaining
 * parameters as Parameters&. Queue, call, member and global data come from the static Queues,
 * CDSCache, CachedUserStates, CachedCalls, Global and PersistentData helpers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.IO;
using System.Globalization;
using System.Web;
using SWConfigDataClientLib.Proxies.Users;
using IpPbxSrv;
using System.Diagnostics;
using System.Windows.Forms;
using Gurock.SmartInspect;
using PriviTro;

namespace PriviTro
{
    /// <summary>
    /// Almost all members are static. The exception is GlobalAllCallsList, which updates the four
    /// counter fields below, so those counters keep their values for as long as the same instance
    /// keeps serving tags and pages.
    /// </summary>
    public class HtmlParser
    {
        /// <summary>
        /// Counter of outgoing calls kept by GlobalAllCallsList. It is reset only when a tag asks
        /// for outgoing calls, and it is published as GlobalAllOutgoingCallsCount only in that
        /// case.
        /// </summary>
        private int GlobalAllOutgoingCallsCount = 0;
        /// <summary>
        /// Counter of incoming calls kept by GlobalAllCallsList. It is zeroed and published as
        /// GlobalAllIncomingCallsCount only when the selected call type is Incoming.
        /// </summary>
        private int GlobalAllIncomingCallsCount = 0;
        /// <summary>
        /// Counter of internal calls kept by GlobalAllCallsList. It is zeroed and published as
        /// GlobalAllInternalCallsCount only when the selected call type is Internal.
        /// </summary>
        private int GlobalAllInternalCallsCount = 0;
        /// <summary>
        /// GlobalAllCallsList adds one to this counter for every entry it keeps, whatever the call
        /// type. The counter is reset, and published as GlobalAllCallsCount, only for the All call
        /// type.
        /// </summary>
        private int GlobalAllCallsCount = 0;

        #region Private static methods (action, tag)

        /// <summary>
        /// Handles the Pickup action, which sends queued call CallID of queue QueueID to
        /// PickupDestination. That destination is either a dialable number or a user name.
        /// PickupDestination is read with the indexer, so it must be present or a
        /// KeyNotFoundException follows; GetPage checks for it with ContainsKey before calling this
        /// method.
        /// </summary>
        private static void PickupCall(ref Dictionary<string, string> Query)
        {
            string QueueID;
            string CallID;
            
            // This guard is shared by all the call actions. If QueueID or CallID is missing, the
            // method returns silently and nothing is logged or changed.
            if (!Query.TryGetValue("QueueID", out QueueID) ||
                !Query.TryGetValue("CallID", out CallID))
                return;

            string PickupDestination = Query["PickupDestination"];

            int PickupDestinationNumeric = 0;

            // A value that parses as an integer under the current culture is used unchanged as a
            // number and is not URL-decoded. NumberStyles.Integer allows a sign and surrounding
            // whitespace, so ' 1234' and '-5' both count as numeric. Anything else is treated as
            // an encoded user name.
            if (!int.TryParse(PickupDestination, NumberStyles.Integer, CultureInfo.CurrentCulture, out PickupDestinationNumeric))
            {
                // Only the name path is decoded. For example, 'Agent%20One' becomes 'Agent One'
                // before the user lookup.
                PickupDestination = HttpUtility.UrlDecode(PickupDestination, Encoding.UTF8);

                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PickupCall:Pickup destination is not numeric, trying to get number from VelvodexWare", PickupDestination);

                int UserID;
                string PickupDestinationNumber;

                // Resolves the destination in two steps: user name to user ID, then user ID to
                // phone number. Both lookups must succeed. If either fails, the pickup is dropped
                // and the log line above is the only sign of the attempt.
                if (CDSCache.TryGetUserIDFromUserName(PickupDestination, out UserID) &&
                    CDSCache.TryGetUserNumberFromUserID(UserID, out PickupDestinationNumber))
                {
                    Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PickupCall:Number for user found", PickupDestinationNumber);

                    Queues.PickupCall(QueueID, CallID, PickupDestinationNumber);
                }
            }
            else
            {
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PickupCall:Pickup destination is numeric, calling function", PickupDestination);

                Queues.PickupCall(QueueID, CallID, PickupDestination);
            }
        }

        /// <summary>
        /// Handles Cancel. It only writes two properties on the call and does not remove the call
        /// from the queue; RemoveCall is the action that does the removal.
        /// </summary>
        private static void CancelCall(ref Dictionary<string, string> Query)
        {
            string QueueID;
            string CallID;

            if (!Query.TryGetValue("QueueID", out QueueID) ||
                !Query.TryGetValue("CallID", out CallID))
                return;
            
            // Status holds the machine value and StatusDisplay holds the text that the
            // waiting-call tables show in their Status column. Both are set together so the table
            // shows the aborting state at the next refresh.
            Queues.SetCallProperty(QueueID, CallID, "Status", "Aborting");
            Queues.SetCallProperty(QueueID, CallID, "StatusDisplay", Language.StatusAborting);
        }

        /// <summary>
        /// Handles Up, Down and Top; GetPage sends all three actions here. The direction is read
        /// again from Query["Action"] with case-sensitive string cases. The links built in this
        /// class send 'Up', 'Down' and 'Top' exactly, so they match.
        /// </summary>
        private static void MoveCall(ref Dictionary<string, string> Query)
        {
            string QueueID;
            string CallID;

            if (!Query.TryGetValue("QueueID", out QueueID) ||
                !Query.TryGetValue("CallID", out CallID))
                return;

            // Query["Action"] is always present here, because GetPage calls this method only after
            // it has read Action. The offsets passed on are -1 for Up, 1 for Down and -2 for Top.
            switch (Query["Action"])
            {
                case "Up":
                    Queues.MoveCall(QueueID, CallID, -1);
                    break;

                case "Down":
                    Queues.MoveCall(QueueID, CallID, 1);
                    break;

                case "Top":
                    Queues.MoveCall(QueueID, CallID, -2);
                    break;
            }
        }

        /// <summary>
        /// Handles PickupAbort. The waiting-call tables offer this link only when a call already
        /// has a pickup destination and aborts are not denied. If either ID is missing, nothing
        /// happens.
        /// </summary>
        private static void PickupAbort(ref Dictionary<string, string> Query)
        {
            string QueueID;
            string CallID;

            if (!Query.TryGetValue("QueueID", out QueueID) ||
                !Query.TryGetValue("CallID", out CallID))
                return;

            Queues.PickupAbort(QueueID, CallID);
        }

        /// <summary>
        /// Handles Remove. The tables offer it for callback and lost calls, and for waiting calls
        /// that asked for a callback. Unlike CancelCall, it calls Queues.RemoveCallFromQueue
        /// instead of setting status properties.
        /// </summary>
        private static void RemoveCall(ref Dictionary<string, string> Query)
        {
            string QueueID;
            string CallID;

            if (!Query.TryGetValue("QueueID", out QueueID) ||
                !Query.TryGetValue("CallID", out CallID))
                return;

            Queues.RemoveCallFromQueue(QueueID, CallID);
        }

        /// <summary>
        /// Handles AddUserToGroup, sent by the log-on icon of the member table. UserName and
        /// GroupName are required and are URL-decoded. MaxMembers and Logging are optional.
        /// MaxMembers goes through int.Parse, so a value that is present but not numeric throws
        /// FormatException, which GetPage's general handler logs and records.
        /// </summary>
        private static void AddUserToGroup(ref Dictionary<string, string> Query)
        {
            string UserName;
            string GroupName;
            int Logging = 0;

            if (!Query.TryGetValue("UserName", out UserName) ||
                !Query.TryGetValue("GroupName", out GroupName))
                return;

            UserName = HttpUtility.UrlDecode(UserName, Encoding.UTF8);
            GroupName = HttpUtility.UrlDecode(GroupName, Encoding.UTF8);

            int MaxMembers = 0;

            if (Query.ContainsKey("MaxMembers"))
                MaxMembers = int.Parse(Query["MaxMembers"]);

            // Logging is 1 only for the exact string '1'. Any other value, such as 'true' or
            // 'yes', gives 0.
            if (Query.ContainsKey("Logging"))
                Logging = Query["Logging"].Equals("1") ? 1 : 0;

            // The flag is raised before the group change and stays raised even if every attempt
            // below fails.
            CachedUserStates.ForceUpdate = true;

            // Makes up to five attempts. Only RESULT.NotSuccessful causes a retry; any other
            // result ends the loop. Each failure logs and reloads the configuration before the
            // next try. Example: fail, fail, success gives three calls and two reloads. Five
            // failures give five calls and five reloads, and the method then returns without
            // reporting anything to the page.
            for (int i = 0; i < 5; i++)
            {
                // The argument order is min, max, remove flag, logging. Adding passes min 0,
                // MaxMembers and false. RemoveUserFromGroup passes MinMembers, 0 and true.
                RESULT result = CDSCache.AddRemoveUserToOrFromGroup(UserName, GroupName, 0, MaxMembers, false, Logging);

                if (result != RESULT.NotSuccessful)
                    break;

                Tracing.Controller.LogMessage("QueueController::Globals:AddRemoveUserToOrFromGroup:Operation not successful, retrying...");

                CDSCache.ReloadConfiguration();
            }
        }

        /// <summary>
        /// Mirror of AddUserToGroup for the log-off icon. It uses the same decoding, the same
        /// Logging rule, the same ForceUpdate flag and the same five-attempt retry. Here MinMembers
        /// is the optional limit, the remove flag is true, and a non-numeric MinMembers makes
        /// int.Parse throw FormatException.
        /// </summary>
        private static void RemoveUserFromGroup(ref Dictionary<string, string> Query)
        {
            string UserName;
            string GroupName;
            int Logging = 0;

            if (!Query.TryGetValue("UserName", out UserName) ||
                !Query.TryGetValue("GroupName", out GroupName))
                return;

            UserName = HttpUtility.UrlDecode(UserName, Encoding.UTF8);
            GroupName = HttpUtility.UrlDecode(GroupName, Encoding.UTF8);

            int MinMembers = 0;

            if (Query.ContainsKey("MinMembers"))
                MinMembers = int.Parse(Query["MinMembers"]);

            if (Query.ContainsKey("Logging"))
                Logging = Query["Logging"].Equals("1") ? 1 : 0;

            CachedUserStates.ForceUpdate = true;

            for (int i = 0; i < 5; i++)
            {
                RESULT result = CDSCache.AddRemoveUserToOrFromGroup(UserName, GroupName, MinMembers, 0, true, Logging);

                if (result != RESULT.NotSuccessful)
                    break;

                Tracing.Controller.LogMessage("QueueController::Globals:AddRemoveUserToOrFromGroup:Operation not successful, retrying...");

                CDSCache.ReloadConfiguration();
            }
        }

        /// <summary>
        /// Handles AddUserToAllGroups. It adds the decoded user to every group in a single CDSCache
        /// call, without the retry loop or the ForceUpdate flag used for single groups.
        /// </summary>
        private static void AddUserToAllGroups(ref Dictionary<string, string> Query)
        {
            string UserName;
            string Set;
            int Logging = 0;

            if (!Query.TryGetValue("UserName", out UserName))
                return;

            UserName = HttpUtility.UrlDecode(UserName, Encoding.UTF8);

            // Set is passed on as raw text: it is not decoded and not parsed. It defaults to '1'
            // when absent.
            if (!Query.TryGetValue("Set", out Set))
                Set = "1";

            if (Query.ContainsKey("Logging"))
                Logging = Query["Logging"].Equals("1") ? 1 : 0;

            CDSCache.AddRemoveUserToOrFromAllGroups(UserName, Set, false, Logging);
        }

        /// <summary>
        /// Same as AddUserToAllGroups, but with the remove flag set to true. Set still defaults to
        /// '1' and Logging is still 1 only for '1'.
        /// </summary>
        private static void RemoveUserFromAllGroups(ref Dictionary<string, string> Query)
        {
            string UserName;
            string Set;
            int Logging = 0;

            if (!Query.TryGetValue("UserName", out UserName))
                return;

            UserName = HttpUtility.UrlDecode(UserName, Encoding.UTF8);

            if (!Query.TryGetValue("Set", out Set))
                Set = "1";

            if (Query.ContainsKey("Logging"))
                Logging = Query["Logging"].Equals("1") ? 1 : 0;

            CDSCache.AddRemoveUserToOrFromAllGroups(UserName, Set, true, Logging);
        }

        /// <summary>
        /// Handles OpenQueue, sent by the action icon in the queue table. The queue ID is
        /// URL-decoded here because QueueList writes it into the request string with UrlEncode.
        /// </summary>
        private static void OpenQueue(ref Dictionary<string, string> Query)
        {
            string QueueID;

            if (!Query.TryGetValue("QueueID", out QueueID))
                return;

            QueueID = HttpUtility.UrlDecode(QueueID, Encoding.UTF8);

            Queues.OpenQueue(QueueID);
        }

        /// <summary>
        /// Counterpart of OpenQueue. QueueList offers this action whenever the queue's State
        /// property reads Open or is missing.
        /// </summary>
        private static void CloseQueue(ref Dictionary<string, string> Query)
        {
            string QueueID;

            if (!Query.TryGetValue("QueueID", out QueueID))
                return;

            QueueID = HttpUtility.UrlDecode(QueueID, Encoding.UTF8);

            Queues.CloseQueue(QueueID);
        }

        /// <summary>
        /// Handles SetPostProcessingTime, sent by the add-time icon of the member table. It gives
        /// the decoded user a post-processing period. PostProcessingTime falls back to 60 when it
        /// is missing or not an integer. For example, '90' gives 90, while 'abc' or no value gives
        /// 60.
        /// </summary>
        private static void SetPostProcessingTime(ref Dictionary<string, string> Query)
        {
            string UserName;
            string PostprocessingTime;
            int Logging = 0;

            if (!Query.TryGetValue("UserName", out UserName))
                return;

            UserName = Query["UserName"];
            UserName = HttpUtility.UrlDecode(UserName, Encoding.UTF8);

            int Time;

            if (!Query.TryGetValue("PostProcessingTime", out PostprocessingTime))
                Time = 60;
            else if (!int.TryParse(PostprocessingTime, out Time))
                Time = 60;

            if (Query.ContainsKey("Logging"))
                Logging = Query["Logging"].Equals("1") ? 1 : 0;

            // Logging follows the same rule as the group actions: it is 1 only for '1'.
            CDSCache.SetPostProcessingTime(UserName, Time, Logging);
        }

        /// <summary>
        /// Handles ClearPostProcessingTime, sent by the reset-time icon. The member table may send
        /// PostProcessingTime with this action, but the value is ignored here.
        /// </summary>
        private static void ClearPostProcessingTime(ref Dictionary<string, string> Query)
        {
            string UserName;
            int Logging = 0;

            if (!Query.TryGetValue("UserName", out UserName))
                return;

            UserName = Query["UserName"];
            UserName = HttpUtility.UrlDecode(UserName, Encoding.UTF8);

            if (Query.ContainsKey("Logging"))
                Logging = Query["Logging"].Equals("1") ? 1 : 0;

            CDSCache.ClearPostProcessingTime(UserName, Logging);
        }

        /// <summary>
        /// Handles SetPersistentProperty. It stores DataValue under DataGroup and DataKey,
        /// optionally tied to a group, a user, a queue and a call, and gives it a lifetime. Every
        /// field is optional, so a request with no fields at all still stores an entry with empty
        /// group, key and value.
        /// </summary>
        private static void SetPersistentProperty(ref Dictionary<string, string> Query)
        {
            string DataGroup;
            string DataKey;
            string DataValue;
            string AssociatedGroup;
            string AssociatedUser;
            string AssociatedQueueID;
            string AssociatedCallID;
            string LifeTimeInSeconds;

            // Each missing text field becomes an empty string. This happens before decoding, so
            // UrlDecode never receives null.
            if (!Query.TryGetValue("DataGroup", out DataGroup))
                DataGroup = string.Empty;

            if (!Query.TryGetValue("DataKey", out DataKey))
                DataKey = string.Empty;

            if (!Query.TryGetValue("DataValue", out DataValue))
                DataValue = string.Empty;

            if (!Query.TryGetValue("AssociatedGroup", out AssociatedGroup))
                AssociatedGroup = string.Empty;

            if (!Query.TryGetValue("AssociatedUser", out AssociatedUser))
                AssociatedUser = string.Empty;

            if (!Query.TryGetValue("AssociatedQueueID", out AssociatedQueueID))
                AssociatedQueueID = string.Empty;

            if (!Query.TryGetValue("AssociatedCallID", out AssociatedCallID))
                AssociatedCallID = string.Empty;

            int LifeTime;


            // LifeTime is read in seconds and defaults to 60*60*24 = 86400 when it is missing or
            // not an integer. For example, '3600' gives 3600 and '1h' gives 86400.
            if (!Query.TryGetValue("LifeTime", out LifeTimeInSeconds))
            {
                LifeTime = 60 * 60 * 24;
            }
            else if (!int.TryParse(LifeTimeInSeconds, out LifeTime))
            {
                LifeTime = 60 * 60 * 24;
            }

            // All seven text fields are decoded just before the store. PersistentData therefore
            // receives, for example, 'Team A' rather than 'Team%20A'.
            DataGroup = HttpUtility.UrlDecode(DataGroup, Encoding.UTF8);
            DataKey = HttpUtility.UrlDecode(DataKey, Encoding.UTF8);
            DataValue = HttpUtility.UrlDecode(DataValue, Encoding.UTF8);
            AssociatedGroup = HttpUtility.UrlDecode(AssociatedGroup, Encoding.UTF8);
            AssociatedUser = HttpUtility.UrlDecode(AssociatedUser, Encoding.UTF8);
            AssociatedQueueID = HttpUtility.UrlDecode(AssociatedQueueID, Encoding.UTF8);
            AssociatedCallID = HttpUtility.UrlDecode(AssociatedCallID, Encoding.UTF8);

            PersistentData.SetPersistentProperty(DataGroup, DataKey, DataValue, AssociatedGroup, AssociatedUser, AssociatedQueueID, AssociatedCallID, LifeTime);
        }

        private static void MoveUser(ref Dictionary<string, string> Query)
        {
            string UserName;
            string GroupName;

            if (!Query.TryGetValue("UserName", out UserName) ||
                !Query.TryGetValue("GroupName", out GroupName))
                return;

            string Action = Query["UserAction"];

            switch (Action)
            {
                case "Up":
                    {
                        break;
                    }
                case "Down":
                    {
                        break;
                    }
                case "Top":
                    {
                        break;
                    }
            }
        }

        #endregion

        #region Private methods
        
        /// <summary>
        /// Renders the queue overview into Query["QueueList"] and Query["QueueList/Body"]. Each
        /// queue gets one row: its ID and name link to that queue's call page, then a size cell and
        /// an open/close icon. If the Errors collection holds entries, an error report table is
        /// appended to the same HTML, so errors appear wherever the queue list is placed in a page.
        /// </summary>
        private static void QueueList(ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            // Each builder brackets its work with EnterThread and LeaveThread on the webserver
            // trace, so its log lines are grouped under the method name.
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueList");

            HtmlBuilder Table = new HtmlBuilder();
            HtmlBuilder ErrorTable = new HtmlBuilder();

            // The first try builds the queue table. The second try builds the error report and
            // hands the HTML to Query. Because they are separate, an initialization failure caught
            // in the first part still reaches the error report.
            try
            {
                List<string> QueueIDs = Queues.GetAllQueueIDs();

                Tracing.Webserver.LogCollection(Level.Verbose, "QueueWebserver::HtmlParser:QueueList:QueueIDs return", QueueIDs);

                // A QueueCallsURL from the page overrides the link target. LinkAttribute later
                // falls back to /QueueCalls.html if the value is not an http(s) or plain relative
                // URL.
                string QueueCallsURL;
                if (!Query.TryGetValue("QueueCallsURL", out QueueCallsURL))
                    QueueCallsURL = "/QueueCalls.html";

                // Each row link adds its own QueueID and QueueName, so those keys are dropped from
                // the pass-through parameters to avoid a second copy in every link.
                // ParametersQuery is shared by reference, so the removal also holds for later tags
                // and for the final BuildParameters in GetPage.
                ParametersQuery.Remove("QueueID");
                ParametersQuery.Remove("QueueName");

                BuildParameters(ref Query, ref ParametersQuery);

                // The strings 'None', 'All' and 'Some' record whether any hide or show key was
                // seen. Only 'Some' changes the filtering below.
                string HiddenQueues = "None";
                string ShownQueues = "All";

                // Only the presence of QueueListHideSize matters, not its value. Without the key,
                // the size cell shows on-hold/size, such as '3/10'. With the key, it shows only
                // the on-hold count, '3'.
                bool ListOnlyMode = false;

                if (!Query.ContainsKey("QueueListHideSize"))
                    ListOnlyMode = true;

                List<string> HiddenQueueIDs = new List<string>();
                List<string> ShownQueueIDs = new List<string>();
                List<string> HiddenColumns = new List<string>();

                // One pass over Query collects all filters. Each key starting with QueueHide adds
                // its value as a hidden queue ID, and each key starting with QueueShow adds a
                // shown one, so numbered keys such as QueueHide1 and QueueHide2 can list several
                // queues. Values of keys starting with QueueListHiddenColumns name columns 1 to 4
                // to leave out.
                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueHide"))
                    {
                        HiddenQueueIDs.Add(QueryItem.Value);
                        HiddenQueues = "Some";
                    }

                    if (QueryItem.Key.StartsWith("QueueShow"))
                    {
                        ShownQueueIDs.Add(QueryItem.Value);
                        ShownQueues = "Some";
                    }

                    if (QueryItem.Key.StartsWith("QueueListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }


                Table.SetTableName("QueueList", ref Query);

                // Column numbers are ID=1, Name=2, Size=3, Actions=4. The header text also serves
                // as the column key that AddTableText uses below.
                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderID);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderName);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderSize);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderActions);

            
                // Every table in this class follows the same order: add all headers, render the
                // header, add cells and call RenderTableBodyLine once per row, and call Render
                // last to produce Html.
                Table.RenderTableHeader();
            

                // Queues come in the order GetAllQueueIDs returns them. Hiding is checked first,
                // so a queue named in both a hide key and a show key is skipped.
                foreach (string QueueID in QueueIDs)
                {
                    if (HiddenQueues == "Some" && HiddenQueueIDs.Contains(QueueID))
                        continue;

                    // When no QueueShow key exists, every queue that is not hidden is listed.
                    if (ShownQueues == "Some" && !ShownQueueIDs.Contains(QueueID))
                        continue;

                    // These locals are re-created for every queue, so a queue whose attributes
                    // stay unset shows an empty name and zero sizes instead of the previous
                    // queue's values.
                    int QueueSize = 0;
                    int QueueCallsOnHold = 0;
                    string QueueName = string.Empty;

                    Queues.GetQueueAttributes(QueueID, ref QueueName, ref QueueSize, ref QueueCallsOnHold);

                    // A queue with no State property counts as Open.
                    string QueueState = (string)Queues.GetQueueProperty(QueueID, "State", "Open");

                    // Any call on hold gives the busy style regardless of state; otherwise the
                    // style shows open or closed. Example: a closed queue with 2 calls on hold
                    // still shows busy.
                    string ColorStyle = QueueCallsOnHold > 0 ? "ColorSetQueueBusy" : QueueState == "Open" ? "ColorSetQueueOpen" : "ColorSetQueueClosed";

                    // The ID and the name are URL-encoded inside the link and the pass-through
                    // parameters are appended. The visible text of this cell is the queue ID.
                    Table.AddTableText(Language.HeaderID, ColorStyle, string.Format("<a href=\"{0}?QueueID={1}&QueueName={2}{3}\">{4}</a>", LinkAttribute(QueueCallsURL, "/QueueCalls.html"), HttpUtility.UrlEncode(QueueID, Encoding.UTF8), HttpUtility.UrlEncode(QueueName, Encoding.UTF8), Query["Parameters&"], QueueID));
                    // A closed queue's name gets the localized closed marker in parentheses after
                    // it, for example 'Support (closed)'.
                    Table.AddTableText(Language.HeaderName, ColorStyle, string.Format("<a href=\"{0}?QueueID={1}&QueueName={2}{3}\">{4}</a>", LinkAttribute(QueueCallsURL, "/QueueCalls.html"), HttpUtility.UrlEncode(QueueID, Encoding.UTF8), HttpUtility.UrlEncode(QueueName, Encoding.UTF8), Query["Parameters&"], QueueState == "Open" ? QueueName : QueueName + string.Format(" ({0})", Language.StatusQueueClosed)));

                    if (ListOnlyMode)
                        Table.AddTableText(Language.HeaderSize, ColorStyle, string.Format("{0}/{1}", QueueCallsOnHold, QueueSize));
                    else
                        Table.AddTableText(Language.HeaderSize, ColorStyle, string.Format("{0}", QueueCallsOnHold));
                    

                    // The icon toggles the queue: an open queue offers CloseQueue and a closed
                    // queue offers OpenQueue. A click sends an asynchronous request back to the
                    // same page carrying the action and the ID, and GetPage runs that action
                    // before it renders.
                    Table.AddTableText(Language.HeaderActions, ColorStyle,
                            string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action={0}&QueueID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"{4}\" border=\"0\"></a>",
                                QueueState == "Open" ? "CloseQueue" : "OpenQueue", HttpUtility.UrlEncode(QueueID, Encoding.UTF8), Query["Parameters&"], 
                                QueueState == "Open" ? Language.ActionCloseQueue : Language.ActionOpenQueue, 
                                QueueState == "Open" ? "QueueClose.gif" : "QueueOpen.gif"));
                    
                    // Commits the four cells of this queue as one body row.
                    Table.RenderTableBodyLine();
                }

                Table.Render();
            }
            catch (TypeInitializationException ex)
            {
                // A TypeInitializationException from the static helpers is recorded in Errors
                // instead of being rethrown, so the error report below can still render and show
                // it. Any other exception is logged and passed on to GetPage.
                Tracing.Controller.LogMessage("QueueWebserver::HtmlParser:QueueList", ex);
                
                Errors.AddError("ERR:00031", ex);
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueList", ex);
                throw;
            }

            try
            {
                // Show error report if errors occured
                if (Errors.NumberOfErrors() > 0)
                {
                    // The error table has two fixed columns. Their header strings are also the
                    // keys used by every AddTableText call below.
                    ErrorTable.SetTableName("QueueErrors");

                    ErrorTable.AddTableHeader("Error");
                    ErrorTable.AddTableHeader("Description");

                    ErrorTable.RenderTableHeader();

                    // Errors.ErrorList is enumerated while holding its lock, so code that locks
                    // the same object cannot change the list mid-loop. Each error takes several
                    // rows: number and title, description, then advanced description, solution and
                    // exception when present, and finally an empty separator row.
                    lock (Errors.ErrorList)
                    {
                        foreach (KeyValuePair<string, ErrorInfo> ErrorPair in Errors.ErrorList)
                        {
                            string ColorStyle = string.Empty;

                            // Categories other than Error and Warning keep an empty style.
                            switch (ErrorPair.Value.Category)
                            {
                                case ErrorInfo.ErrorCategory.Error:
                                    ColorStyle = "Error";
                                    break;

                                case ErrorInfo.ErrorCategory.Warning:
                                    ColorStyle = "Warning";
                                    break;
                            }

                            // The first row pairs the error number with its title. The next row
                            // labels the description with the fixed word 'Description' in the left
                            // column.
                            ErrorTable.AddTableText("Error", ColorStyle, ErrorPair.Value.Number);
                            ErrorTable.AddTableText("Description", ColorStyle, ErrorPair.Value.Title);
                            ErrorTable.RenderTableBodyLine();

                            ErrorTable.AddTableText("Error", ColorStyle, "Description");
                            ErrorTable.AddTableText("Description", ColorStyle, ErrorPair.Value.Description);
                            ErrorTable.RenderTableBodyLine();

                            if (ErrorPair.Value.AdvancedDescription != null)
                            {
                                ErrorTable.AddTableText("Error", ColorStyle, string.Empty);
                                // Environment.NewLine is turned into <br> so that multi-line text
                                // keeps its line breaks in HTML. The solution and exception rows
                                // below do the same.
                                ErrorTable.AddTableText("Description", ColorStyle, ErrorPair.Value.AdvancedDescription.Replace(Environment.NewLine, "<br>"));
                                ErrorTable.RenderTableBodyLine();
                            }

                            if (ErrorPair.Value.Solution != null)
                            {
                                ErrorTable.AddTableText("Error", ColorStyle, "Solution");
                                ErrorTable.AddTableText("Description", ColorStyle, ErrorPair.Value.Solution.Replace(Environment.NewLine, "<br>"));
                                ErrorTable.RenderTableBodyLine();
                            }

                            if (ErrorPair.Value.Exception != null)
                            {
                                ErrorTable.AddTableText("Error", ColorStyle, "Exception");
                                ErrorTable.AddTableText("Description", ColorStyle, ErrorPair.Value.Exception.ToString().Replace(Environment.NewLine, "<br>"));
                                ErrorTable.RenderTableBodyLine();
                            }

                            // A row of empty, unstyled cells separates one error from the next.
                            ErrorTable.AddTableText("Error", string.Empty, string.Empty);
                            ErrorTable.AddTableText("Description", string.Empty, string.Empty);
                            ErrorTable.RenderTableBodyLine();
                            
                        }
                    }

                    ErrorTable.Render();

                    // Appends a spacer table and then the error table straight onto the queue
                    // table's rendered Html. This is plain string concatenation done after Render.
                    Table.Html = Table.Html + "<table>" + Environment.NewLine;
                    Table.Html = Table.Html + "<tr height=\"10\"><td></td></tr>" + Environment.NewLine;
                    Table.Html = Table.Html + "</thead>" + Environment.NewLine;

                    Table.Html += ErrorTable.Html;
                }

                // The same HTML is stored under both keys, so a page can use either the
                // <%QueueList%> or the <%QueueList/Body%> placeholder.
                Query["QueueList"] = Table.Html;
                Query["QueueList/Body"] = Table.Html;

                Table.Dispose();

                ErrorTable.Dispose();
            }
            catch (Exception ex)
            {
                // Failures here are only logged and not rethrown. In that case Query may lack
                // QueueList, and its placeholder stays in the page.
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueList", ex);
            }

            Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueList");
        }

        /// <summary>
        /// Renders the member table for group FilterValue into Query[OriginalQuery].
        /// SelectedFilterType decides whether the table lists logged-on members, logged-off
        /// members, or both merged. Each row shows the member's name, number and phone state, a
        /// log-on or log-off icon for this group, post-processing time controls and the remaining
        /// post-processing time.
        /// </summary>
        private static void QueueMembersLoggedOnOffList(ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery, Globals.FilterType SelectedFilterType, string OriginalQuery, string FilterValue)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList");

            try
            {
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList:FilterValue", FilterValue);
                Tracing.Webserver.LogValue(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList:FilterType", SelectedFilterType);
                Tracing.Webserver.LogDictionary(Level.Verbose, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList:Query", Query);

                // If either CDSCache handle is null, the method returns before touching Query, so
                // the tag's placeholder stays unreplaced in the page.
                if (CDSCache.AdminFacade == null)
                {
                    Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList:Velvodex lib manager not initialized, exit function");
                    return;
                }

                if (CDSCache.PBXConfigCDS == null)
                {
                    Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList:Velvodex com object not initialized, exit function");
                    return;
                }

                // One style variable is shared across rows. The switch below assigns it in every
                // branch, so no row inherits the previous row's style.
                HtmlBuilder Table = new HtmlBuilder();
                string UserStateColorStyle = string.Empty;

                string MemberListURL;
                if (!Query.TryGetValue("MemberListURL", out MemberListURL))
                    MemberListURL = "/QueueMembers.html";

                // The prefix is placed in front of every member number, in both the visible text
                // and the callto link. For example, prefix '0' and number '123' give '0123'.
                string MemberNumberPrefix;
                if (!Query.TryGetValue("MemberNumberPrefix", out MemberNumberPrefix))
                    MemberNumberPrefix = string.Empty;

                string LinkToMakeCall;
                if (!Query.TryGetValue("MemberAddCallToLink", out LinkToMakeCall))
                    LinkToMakeCall = "0";

                string LinkToMakeCallTo;
                if (!Query.TryGetValue("MemberAddCallToLinkToRedirectionInfo", out LinkToMakeCallTo))
                    LinkToMakeCallTo = "1";

                string ShowRedirect;
                if (!Query.TryGetValue("MemberShowRedirectionInfo", out ShowRedirect))
                    ShowRedirect = "1";

                string ShowState;
                if (!Query.TryGetValue("MemberStateNoText", out ShowState))
                    ShowState = "0";

                // Offset shows the remaining time as minutes:seconds. Absolute shows the clock
                // time at which the period ends. Any other format value shows '-'.
                string MemberPostProcessingFormat;
                if (!Query.TryGetValue("MemberPostProcessingFormat", out MemberPostProcessingFormat))
                    MemberPostProcessingFormat = "Offset";

                string MemberPostProcessingTime;

                string ListStyle;
                if (!Query.TryGetValue("MemberListColorLayout", out ListStyle))
                    ListStyle = string.Empty;

                // This key has no default. When it is absent, the time links below leave out
                // PostProcessingTime, and SetPostProcessingTime then uses its own default of 60.
                Query.TryGetValue("MemberPostProcessingTime", out MemberPostProcessingTime);

                // Per-group keys such as QueueMembersMin:Sales are given the default '0' inside
                // Query itself, so the action link can read them with the indexer without a
                // KeyNotFoundException. A page may set these keys to send group-specific limits
                // and logging with the add and remove requests.
                if (!Query.ContainsKey("QueueMembersMin:" + FilterValue))
                    Query["QueueMembersMin:" + FilterValue] = "0";

                if (!Query.ContainsKey("QueueMembersMax:" + FilterValue))
                    Query["QueueMembersMax:" + FilterValue] = "0";

                if (!Query.ContainsKey("QueueMembersLogging:" + FilterValue))
                    Query["QueueMembersLogging:" + FilterValue] = "0";


                // The row links set these keys themselves, so they are removed from the
                // pass-through parameters. Otherwise an action that has just run, with its user,
                // group and limits, would be repeated by every link built from Parameters&.
                ParametersQuery.Remove("Action");
                ParametersQuery.Remove("UserName");
                ParametersQuery.Remove("GroupName");
                ParametersQuery.Remove("Logging");
                ParametersQuery.Remove("MinMembers");
                ParametersQuery.Remove("MaxMembers");
                ParametersQuery.Remove("PostProcessingTime");

                BuildParameters(ref Query, ref ParametersQuery);

                // MaxTableColumns and RowActionsDisabled keep their initial values throughout this
                // method.
                int MaxTableColumns = 0;
                int MaxRowActions = 0;
                bool RowActionsDisabled = false;
                bool RowActionAddTimeDisabled = false;
                bool RowActionResetTimeDisabled = false;
                bool HideTimeColumn = false;

                // MaxRowActions counts the enabled time-related cells: add time, reset time and
                // the time display. The mere presence of a Hide key disables its cell. The count
                // becomes the column span of the Time header, and that header is left out entirely
                // when all three are hidden. Example: only QueueMembersListHideTimeReset present
                // gives a span of 2.
                if (!Query.ContainsKey("QueueMembersListHideTimeAdd"))
                    MaxRowActions++;
                else
                    RowActionAddTimeDisabled = true;

                if (!Query.ContainsKey("QueueMembersListHideTimeReset"))
                    MaxRowActions++;
                else
                    RowActionResetTimeDisabled = true;

                if (!Query.ContainsKey("QueueMembersListHideTime"))
                    MaxRowActions++;
                else
                    HideTimeColumn = true;

                // Values of keys starting with QueueMembersListHiddenColumns name columns to omit:
                // 1 name, 2 number, 3 status, 4 actions, 5 time.
                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueMembersListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }

                // Each filter type gets its own table name. FilterType.None, which the
                // QueueMembersList tag passes, matches none of these branches.
                if (SelectedFilterType == Globals.FilterType.LoggedOnAndOff)
                    Table.SetTableName("QueueMembersLoggedOnOffList", ref Query);
                else if (SelectedFilterType == Globals.FilterType.LoggedOn)
                    Table.SetTableName("QueueMembersLoggedOnList", ref Query);
                else if (SelectedFilterType == Globals.FilterType.LoggedOff)
                    Table.SetTableName("QueueMembersLoggedOffList", ref Query);

                // The header of the name column is the group name itself. The name cells below are
                // added under that same key.
                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(FilterValue);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderNumber);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderStatus);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderActions, MaxTableColumns);

                if (!HiddenColumns.Contains("5") && MaxRowActions != 0)
                    Table.AddTableHeader(Language.HeaderTime, MaxRowActions);


                // The header row is rendered before the member lookup, so a failing lookup is
                // rethrown after the header has been built.
                Table.RenderTableHeader();

                try
                {
                    Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList:Get members of group", FilterValue);

                    // Logged-on and logged-off members are fetched separately so the loop can tell
                    // them apart. The merged SortedDictionary then gives one list ordered by user
                    // name. If a name appears in both, the logged-off entry wins because it is
                    // written second, while UserStateLoggedOn below still reports true from the
                    // logged-on dictionary.
                    SortedDictionary<string, UserInfo> loggedOnUsersDictionary = new SortedDictionary<string, UserInfo>();
                    SortedDictionary<string, UserInfo> loggedOffUsersDictionary = new SortedDictionary<string, UserInfo>();
                    SortedDictionary<string, UserInfo> allUsersDictionary = new SortedDictionary<string, UserInfo>();
                    
                    // Each dictionary is filled only if the filter type asks for it. Under
                    // FilterType.None both stay empty and the table has headers only.
                    if (SelectedFilterType == Globals.FilterType.LoggedOn || SelectedFilterType == Globals.FilterType.LoggedOnAndOff)
                        CachedUserStates.UpdateUserStates(FilterValue, Globals.FilterType.LoggedOn, ref loggedOnUsersDictionary);

                    if (SelectedFilterType == Globals.FilterType.LoggedOff || SelectedFilterType == Globals.FilterType.LoggedOnAndOff)
                        CachedUserStates.UpdateUserStates(FilterValue, Globals.FilterType.LoggedOff, ref loggedOffUsersDictionary);

                    foreach (KeyValuePair<string, UserInfo> element in loggedOnUsersDictionary)
                        allUsersDictionary[element.Key] = element.Value;

                    foreach (KeyValuePair<string, UserInfo> element in loggedOffUsersDictionary)
                        allUsersDictionary[element.Key] = element.Value;

                    int rowIndex = 0;

                    foreach (KeyValuePair<string, UserInfo> pair in allUsersDictionary)
                    {
                        rowIndex++;

                        UserEntry UserObject = null;

                        // Defaults for a member with no forwarding. The state switch below and the
                        // forwarding block then overwrite these values.
                        string UserStateDescription = Language.UserStateUnavailable;
                        string UserStateURI = string.Empty;
                        string UserStateForwardURI = string.Empty;
                        string UserStateInformation = string.Empty;

                        // Logged on here means the member is listed by the LoggedOn query for this
                        // group. That decides the row color and whether the icon logs the member
                        // off or on. It is separate from the phone state in pair.Value.State,
                        // which drives the status cell.
                        bool UserStateLoggedOn = loggedOnUsersDictionary.ContainsKey(pair.Key);

                        bool showLinkToMakeCall = false;

                        string rowColor;

                        // The phone state picks the status text and cell style. Only the free,
                        // logged-on state sets showLinkToMakeCall, which later allows the
                        // redirected cell style. Unknown states fall back to the unavailable text
                        // and style.
                        switch (pair.Value.State)
                        {
                            case UserState.UserStateAlerting:
                                showLinkToMakeCall = false;
                                UserStateDescription = Language.UserStateAlerting;
                                UserStateColorStyle = "ColorSetMemberLoggedOnStateAlerting";
                                break;

                            case UserState.UserStateLoggedOff:
                                showLinkToMakeCall = false;
                                UserStateDescription = Language.UserStateLoggedOff;
                                UserStateColorStyle = "ColorSetMemberLoggedOnStateLoggedOff";
                                break;

                            case UserState.UserStateLoggedOn:
                                showLinkToMakeCall = true;
                                UserStateDescription = Language.UserStateLoggedOn;
                                UserStateColorStyle = "ColorSetMemberLoggedOnStateFree";
                                break;

                            case UserState.UserStateSpeakingExternal:
                                showLinkToMakeCall = false;
                                UserStateDescription = Language.UserStateSpeakingExternal;
                                UserStateColorStyle = "ColorSetMemberLoggedOnStateSpeakingExternal";
                                break;

                            case UserState.UserStateSpeakingInternal:
                                showLinkToMakeCall = false;
                                UserStateDescription = Language.UserStateSpeakingInternal;
                                UserStateColorStyle = "ColorSetMemberLoggedOnStateSpeakingInternal";
                                break;

                            case UserState.UserStateUnavailable:
                                showLinkToMakeCall = false;
                                UserStateDescription = Language.UserStateUnavailable;
                                UserStateColorStyle = "ColorSetMemberLoggedOnStateUnavailable";
                                break;

                            default:
                                UserStateDescription = Language.UserStateUnavailable;
                                UserStateColorStyle = "ColorSetMemberLoggedOnStateUnavailable";
                                break;
                        }

                        // The prefix is added to the displayed and dialed number. The voicemail
                        // dial string below uses the bare number instead.
                        string number = MemberNumberPrefix + pair.Value.Number;

                        // Row color follows log-on to the group. The state color styles only the
                        // status cell.
                        rowColor = UserStateLoggedOn ? "ColorSetMemberLoggedOn" : "ColorSetMemberLoggedOff";


                        // Post-processing data lives in global properties keyed by user name. A
                        // missing end time defaults to now and a missing time defaults to 0, which
                        // makes the remaining time zero or slightly negative, so no
                        // post-processing is shown. A time of -1 marks an open-ended period.
                        DateTime postprocessingEnd = (DateTime)Global.GetGlobalProperty("GroupDelivery:PostProcessingEnd:" + pair.Key, DateTime.Now);
                        int postprocessingTime = (int)Global.GetGlobalProperty("GroupDelivery:PostProcessingTime:" + pair.Key, 0);
                        // This value is the time left, end minus now, and it is positive while
                        // post-processing runs. Example: end 10:05:00 and now 10:03:30 give 90
                        // seconds.
                        TimeSpan postprocessingElapsedTime = postprocessingEnd.Subtract(DateTime.Now);

                        // A logged-on member who is still in post-processing, or in an open-ended
                        // period, gets the redirected row color. Logged-off members keep the
                        // logged-off color.
                        if (UserStateLoggedOn && (postprocessingElapsedTime.TotalSeconds > 0 || postprocessingTime == -1))
                        {
                            rowColor = "ColorSetMemberLoggedOnStateRedirected";
                        }

                        // A member whose DefaultFwd is 1 is shown as redirected, and the
                        // forwarding destination becomes the extra information text. The whole row
                        // turns redirected only when a logged-on member forwards to Voicemail,
                        // compared without regard to case.
                        if (CDSCache.TryGetUserObjectFromUserName(pair.Key, out UserObject) &&
                            UserObject.DefaultFwd == 1)
                        {
                            if (UserStateLoggedOn && UserObject.DefaultFwdNum.Equals("Voicemail", StringComparison.OrdinalIgnoreCase))
                            {
                                rowColor = "ColorSetMemberLoggedOnStateRedirected";
                            }

                            // Only a free member's status cell switches to the redirected style.
                            // Busy states keep their own colors even while forwarding.
                            if (showLinkToMakeCall)
                                UserStateColorStyle = "ColorSetMemberLoggedOnStateRedirected";
                            
                            UserStateDescription = Language.UserStateRedirected;
                            UserStateInformation = Language.UserStateForwardingDestination + UserObject.DefaultFwdNum;

                            // The callto target is the forward number itself. For Voicemail it is
                            // a fixed dial string wrapped around the member's number without the
                            // prefix.
                            UserStateForwardURI = UserObject.DefaultFwdNum.Equals("Voicemail", StringComparison.OrdinalIgnoreCase) ?
                                "##9" +
                                pair.Value.Number +
                                "#" : UserObject.DefaultFwdNum;
                        }


                        // Logs one line per member with name, prefixed number and phone state,
                        // which helps trace why a row got its colors.
                        Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList:UserName=" + pair.Key + ", Number=" + number + ", State=" + pair.Value.State);
                        
                        Table.SetRowID(pair.Key);

                        // With MemberAddCallToLink '1', the member name becomes a callto link to
                        // the prefixed number. The number is HTML-encoded inside the link.
                        if (LinkToMakeCall == "1")
                            Table.AddTableText(FilterValue, rowColor, string.Format("<a href=\"callto:{0}\">{1}</a>", HttpUtility.HtmlEncode(number), pair.Key));
                        else
                            Table.AddTableText(FilterValue, rowColor, pair.Key);

                        // The number column is always a callto link, whatever MemberAddCallToLink
                        // says.
                        Table.AddTableText(Language.HeaderNumber, rowColor, string.Format("<a href=\"callto:{0}\">{0}</a>", HttpUtility.HtmlEncode(number)));

                        // MemberStateNoText '0' shows the state text and '1' leaves it empty,
                        // keeping only the information part. With MemberShowRedirectionInfo '1',
                        // the forwarding destination is added as information. With
                        // MemberAddCallToLinkToRedirectionInfo also '1', the state text becomes a
                        // callto link to the forward target. Any other MemberStateNoText value
                        // adds no status cell at all.
                        if (ShowState == "0" && ShowRedirect == "0")
                            Table.AddTableText(Language.HeaderStatus, rowColor, UserStateColorStyle, UserStateDescription);
                        else if (ShowState == "0" && ShowRedirect == "1" && UserStateInformation != string.Empty && LinkToMakeCallTo == "0")
                            Table.AddTableText(Language.HeaderStatus, rowColor, UserStateColorStyle, UserStateDescription, string.Empty, UserStateInformation);
                        else if (ShowState == "0" && ShowRedirect == "1" && UserStateInformation != string.Empty && LinkToMakeCallTo == "1")
                            Table.AddTableText(Language.HeaderStatus, rowColor, UserStateColorStyle, string.Format("<a href=\"callto:{0}\" title=\"{1}\">{2}</a>", UserStateForwardURI, UserStateInformation, UserStateDescription), string.Empty, UserStateInformation);
                        else if (ShowState == "0" && ShowRedirect == "1")
                            Table.AddTableText(Language.HeaderStatus, rowColor, UserStateColorStyle, UserStateDescription, string.Empty, UserStateInformation);
                        else if (ShowState == "1")
                            Table.AddTableText(Language.HeaderStatus, rowColor, UserStateColorStyle, string.Empty, string.Empty, UserStateInformation);


                        if (!RowActionsDisabled)
                        {
                            // A logged-on member gets a RemoveUserFromGroup link and anyone else
                            // gets AddUserToGroup. MinMembers, MaxMembers and Logging come from
                            // the per-group Query keys defaulted earlier and go through
                            // EscapeParameter. Format item {8} carries MaxMembers because it was
                            // added after the other arguments.
                            Table.AddTableText(Language.HeaderActions, rowColor, 
                                string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action={0}&UserName={1}&GroupName={2}&MinMembers={3}&MaxMembers={8}&Logging={4}{5}', {{ asynchronous:true }});return false;\" title=\"{6}\"><img src=\"{7}\" border=\"0\"></a>", UserStateLoggedOn ? "RemoveUserFromGroup" : "AddUserToGroup", 
                                    HttpUtility.UrlEncode(pair.Key, Encoding.UTF8),
                                    HttpUtility.UrlEncode(FilterValue, Encoding.UTF8),
                                    EscapeParameter(Query["QueueMembersMin:" + FilterValue]),
                                    EscapeParameter(Query["QueueMembersLogging:" + FilterValue]),
                                    Query["Parameters&"],
                                    UserStateLoggedOn ? Language.ActionLogOff : Language.ActionLogOn,
                                    UserStateLoggedOn ? "MemberLogOff.gif" : "MemberLogOn.gif",
                                    EscapeParameter(Query["QueueMembersMax:" + FilterValue])));
                        }



                        // The reset icon comes before the add icon, so cell order in the Time
                        // column is reset, add, remaining time.
                        if (!RowActionResetTimeDisabled)
                        {
                            // If the page fixes MemberPostProcessingTime, the value is sent with
                            // the request in escaped form; otherwise the parameter is left out.
                            if (!string.IsNullOrEmpty(MemberPostProcessingTime))
                            {
                                Table.AddTableText(Language.HeaderTime, rowColor, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=ClearPostProcessingTime&UserName={0}&Logging={1}&PostProcessingTime={2}{3}', {{ asynchronous:true }});return false;\" title=\"{4}\"><img src=\"MemberTimeReset.gif\" border=\"0\"></a>",
                                    HttpUtility.UrlEncode(pair.Key, Encoding.UTF8),
                                    EscapeParameter(Query["QueueMembersLogging:" + FilterValue]),
                                    EscapeParameter(MemberPostProcessingTime),
                                    Query["Parameters&"],
                                    Language.ActionSetUserActive));
                            }
                            else
                            {
                                Table.AddTableText(Language.HeaderTime, rowColor, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=ClearPostProcessingTime&UserName={0}&Logging={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"MemberTimeReset.gif\" border=\"0\"></a>",
                                    HttpUtility.UrlEncode(pair.Key, Encoding.UTF8),
                                    EscapeParameter(Query["QueueMembersLogging:" + FilterValue]),
                                    Query["Parameters&"],
                                    Language.ActionSetUserActive));
                            }
                        }


                        // The add icon mirrors the reset icon, but it requests
                        // SetPostProcessingTime and uses the increase tooltip.
                        if (!RowActionAddTimeDisabled)
                        {
                            if (!string.IsNullOrEmpty(MemberPostProcessingTime))
                            {
                                Table.AddTableText(Language.HeaderTime, rowColor, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=SetPostProcessingTime&UserName={0}&Logging={1}&PostProcessingTime={2}{3}', {{ asynchronous:true }});return false;\" title=\"{4}\"><img src=\"MemberTimeAdd.gif\" border=\"0\"></a>",
                                    HttpUtility.UrlEncode(pair.Key, Encoding.UTF8),
                                    EscapeParameter(Query["QueueMembersLogging:" + FilterValue]),
                                    EscapeParameter(MemberPostProcessingTime),
                                    Query["Parameters&"],
                                    Language.ActionIncreasePostProcessingTime));
                            }
                            else
                            {
                                Table.AddTableText(Language.HeaderTime, rowColor, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=SetPostProcessingTime&UserName={0}&Logging={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"MemberTimeAdd.gif\" border=\"0\"></a>",
                                    HttpUtility.UrlEncode(pair.Key, Encoding.UTF8),
                                    EscapeParameter(Query["QueueMembersLogging:" + FilterValue]),
                                    Query["Parameters&"],
                                    Language.ActionIncreasePostProcessingTime));
                            }
                        }


                        if (!HideTimeColumn)
                        {
                            // Display rules, in order: -1 shows the infinite text; no time left
                            // shows '-'; otherwise the format decides. Offset shows whole minutes
                            // from TotalMinutes and then the seconds part, so 125 seconds left
                            // gives 2:05 and 3725 seconds gives 62:05, because hours are folded
                            // into minutes. Absolute shows the end time in the current culture's
                            // long time pattern.
                            if (postprocessingTime == -1)
                                Table.AddTableText(Language.HeaderTime, rowColor, Language.UserStatePostProcessingInfinite);
                            else if (postprocessingElapsedTime.TotalSeconds <= 0)
                                Table.AddTableText(Language.HeaderTime, rowColor, "-");
                            else if (MemberPostProcessingFormat.Equals("Offset", StringComparison.OrdinalIgnoreCase))
                                Table.AddTableText(Language.HeaderTime, rowColor, string.Format("{0:0}:{1:00}", (int)postprocessingElapsedTime.TotalMinutes, postprocessingElapsedTime.Seconds));
                            else if (MemberPostProcessingFormat.Equals("Absolute", StringComparison.OrdinalIgnoreCase))
                                Table.AddTableText(Language.HeaderTime, rowColor, string.Format("{0:T}", postprocessingEnd));
                            else
                                Table.AddTableText(Language.HeaderTime, rowColor, "-");
                        }



                        // Commits the row even when some of its cells were skipped because of
                        // hidden columns or hide keys.
                        Table.RenderTableBodyLine();
                    }
                }
                catch (Exception ex)
                {
                    Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList", ex);
                    throw;
                }


                Table.Render();

                // The table is stored under the tag's own key, so exactly this tag's placeholder
                // is replaced.
                Query[OriginalQuery] = Table.Html;

                Table.Dispose();

                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList:Query", Query);
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffList");
            }
        }

        /// <summary>
        /// Writes the number of members of group FilterValue in the selected state into
        /// Query[OriginalQuery] as text, for example '4'. It uses the same CDSCache guard as the
        /// list, so a null handle leaves the key unset and the placeholder stays in the page.
        /// </summary>
        private static void QueueMembersLoggedOnOffCount(ref Dictionary<string, string> Query, Globals.FilterType SelectedFilterType, string OriginalQuery, string FilterValue)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffCount");

            try
            {
                Tracing.Webserver.LogDictionary(Level.Verbose, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffCount:Query", Query);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffCount:FilterValue", FilterValue);

                if (CDSCache.AdminFacade == null)
                {
                    Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:QueueMembersLoggedOnOffCount:Velvodex lib manager not initialized, exit function");
                    return;
                }

                if (CDSCache.PBXConfigCDS == null)
                {
                    Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:QueueMembersLoggedOnOffCount:Velvodex com object not initialized, exit function");
                    return;
                }

                // The dictionary is created here and filled by reference. Only its Count is used.
                SortedDictionary<string, UserInfo> filteredUsersDictionary=new SortedDictionary<string,UserInfo>();

                CachedUserStates.UpdateUserStates(FilterValue, SelectedFilterType, ref filteredUsersDictionary);

                // If the update leaves the dictionary null, the count is written as '0'.
                Query[OriginalQuery] = filteredUsersDictionary != null ? filteredUsersDictionary.Count.ToString() : "0";

                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffCount:Query", Query);
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueMembersLoggedOnOffCount", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueMembersLoggedOnOffCount");
            }
        }

        /// <summary>
        /// Renders the waiting calls of queue QueueID into QueueCallsList and QueueCallsList/Body.
        /// Rows follow the order returned by Queues.GetCallIDs, and each row's 1-based place in
        /// that list decides which move icons are active. Nothing is written when QueueID is
        /// missing.
        /// </summary>
        private static void QueueCallsList(string URL, ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueCallsList");

            try
            {
                string QueueID;

                // Without a QueueID there is no queue to list. The method returns, and the finally
                // block still leaves the trace scope.
                if (!Query.TryGetValue("QueueID", out QueueID))
                    return;

                HtmlBuilder Table = new HtmlBuilder();

                string CallDetailsURL;
                if (!Query.TryGetValue("QueueCallDetailsURL", out CallDetailsURL))
                    CallDetailsURL = "/QueueCallDetails.html";

                string QueueCallsURL;
                if (!Query.TryGetValue("QueueCallsURL", out QueueCallsURL))
                    QueueCallsURL = URL;

                // DenyPickupAbort '1' replaces the abort link of a call that is being picked up
                // with plain 'denied' text.
                string DenyPickupAbort;
                if (!Query.TryGetValue("QueueCallsDenyPickupAbort", out DenyPickupAbort))
                    DenyPickupAbort = "0";

                // The call list is read once. Positions, first and last are all judged against
                // this snapshot.
                List<string> CallIDs = Queues.GetCallIDs(QueueID, Globals.QueueCallType.Queued);

                Tracing.Webserver.LogCollection(Level.Verbose, "QueueWebserver::HtmlParser:QueueCallsList:CallIDs returned", CallIDs);

                // The row links set Action, QueueID and CallID themselves, so these keys are
                // removed from the pass-through parameters. Keeping Action would repeat the last
                // action in every link built from Parameters&.
                ParametersQuery.Remove("Action");
                ParametersQuery.Remove("QueueID");
                ParametersQuery.Remove("CallID");

                BuildParameters(ref Query, ref ParametersQuery);

                // MaxRowActions counts the enabled action cells among top, up, down, pickup and
                // cancel, and it becomes the column span of the Actions header. The presence of
                // each Hide key alone disables its cell. Example: HideMoveTop and HidePickup
                // present give a span of 3. With all five hidden, the Actions header is left out.
                int MaxRowActions = 0;
                bool RowActionMovingUpTopDisabled = false;
                bool RowActionMovingUpDisabled = false;
                bool RowActionMovingDownDisabled = false;
                bool RowActionPickupDisabled = false;
                bool RowActionCancelDisabled = false;

                if (!Query.ContainsKey("QueueCallsListHideMoveTop"))
                    MaxRowActions++;
                else
                    RowActionMovingUpTopDisabled = true;

                if (!Query.ContainsKey("QueueCallsListHideMoveUp"))
                    MaxRowActions++;
                else
                    RowActionMovingUpDisabled = true;

                if (!Query.ContainsKey("QueueCallsListHideMoveDown"))
                    MaxRowActions++;
                else
                    RowActionMovingDownDisabled = true;

                if (!Query.ContainsKey("QueueCallsListHidePickup"))
                    MaxRowActions++;
                else
                    RowActionPickupDisabled = true;

                if (!Query.ContainsKey("QueueCallsListHideCancel"))
                    MaxRowActions++;
                else
                    RowActionCancelDisabled = true;

                // Hidden column numbers: 1 position, 2 tag, 3 caller, 4 started, 5 duration, 6
                // status, 7 actions, 8 details.
                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueCallsListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }

                Table.SetTableName("QueueCallsList", ref Query);

                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderPosition);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderTag);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderCaller);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderStarted);

                if (!HiddenColumns.Contains("5"))
                    Table.AddTableHeader(Language.HeaderDuration);

                if (!HiddenColumns.Contains("6"))
                    Table.AddTableHeader(Language.HeaderStatus);

                if (!HiddenColumns.Contains("7") && MaxRowActions != 0)
                    Table.AddTableHeader(Language.HeaderActions, MaxRowActions);

                if (!HiddenColumns.Contains("8"))
                    Table.AddTableHeader(Language.HeaderDetails);


                Table.RenderTableHeader();

                // CallIndex is 1-based here: 1 is the first listed call and CallIDs.Count is the
                // last.
                int CallIndex = 0;

                foreach (string CallID in CallIDs)
                {
                    CallIndex++;

                    try
                    {
                        // Each property read supplies a default for a call that lacks that
                        // property. A stored value of another type makes the cast throw
                        // InvalidCastException, which is logged and rethrown and so ends the whole
                        // table.
                        int Position = (int)Queues.GetCallProperty(QueueID, CallID, "Position", 0);
                        DateTime StartTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "StartTime", DateTime.Now);
                        bool Callback = (bool)Queues.GetCallProperty(QueueID, CallID, "IsCallbackRequested", false);
                        string Tag = (string)Queues.GetCallProperty(QueueID, CallID, "Tag", string.Empty);
                        string CallerName = (string)Queues.GetCallProperty(QueueID, CallID, "CallerName", string.Empty);
                        string CallerNumber = (string)Queues.GetCallProperty(QueueID, CallID, "CallerNumber", string.Empty);
                        string PickupDestination = (string)Queues.GetCallProperty(QueueID, CallID, "PickupDestination", string.Empty);
                        string Status = (string)Queues.GetCallProperty(QueueID, CallID, "StatusDisplay", string.Empty);
                        string StatusSuffix = (string)Queues.GetCallProperty(QueueID, CallID, "StatusSuffix", string.Empty);
                        // StyleSheet is stored per call and colors every cell of its row. Calls
                        // without one use ColorSetDefault.
                        string ColorStyle = (string)Queues.GetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetDefault");


                        // The call ID becomes the row ID.
                        Table.SetRowID(CallID);

                        Table.AddTableText(Language.HeaderPosition, ColorStyle, Position.ToString());
                        Table.AddTableText(Language.HeaderTag, ColorStyle, Tag);

                        // The caller cell depends on what is known: name plus number link, name
                        // only, number link only, or empty. The name is HTML-encoded.
                        if (CallerName != string.Empty && CallerNumber != string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", HttpUtility.HtmlEncode(CallerName), CallerNumber));
                        else if (CallerName != string.Empty && CallerNumber == string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, HttpUtility.HtmlEncode(CallerName));
                        else if (CallerName == string.Empty && CallerNumber != string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallerNumber));
                        else
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Empty);

                        // Started uses the culture's long time pattern.
                        Table.AddTableText(Language.HeaderStarted, ColorStyle, string.Format("{0:T}", StartTime));
                        // Duration is now minus the start time, cut to the first 8 characters of
                        // the TimeSpan text. For example, 00:03:07.1234567 becomes 00:03:07.
                        Table.AddTableText(Language.HeaderDuration, ColorStyle, string.Format("{0}", DateTime.Now.Subtract(StartTime).ToString().Substring(0, 8)));

                        // The status text comes from StatusDisplay, which CancelCall sets while a
                        // call is aborting, followed by an optional StatusSuffix.
                        Table.AddTableText(Language.HeaderStatus, ColorStyle, string.Empty, Status, StatusSuffix);


                        // Move, pickup and cancel need at least the Standard license. Below that,
                        // a single no-actions cell spanning 5 columns replaces them.
                        if (License.Mode >= License.LicenseType.Standard)
                        {
                            if (!RowActionMovingUpTopDisabled)
                            {
                                // The first call cannot move up, so the top and up cells show
                                // disabled images instead of links.
                                if (CallIndex > 1)
                                {

                                    Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Top&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallTop.gif\" border=\"0\"></a>", QueueID, CallID, Query["Parameters&"], Language.ActionMoveCallToTop));
                                }
                                else
                                {
                                    // The tooltip of the disabled image is fixed English text, not
                                    // taken from Language.
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<img src=\"CallTopDisabled.gif\" border=\"0\" alt=\"{0}\">", "Call is already on top position"));
                                }
                            }
                            
                            if (!RowActionMovingUpDisabled)
                            {
                                if (CallIndex > 1)
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Up&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallUp.gif\" border=\"0\"></a>", QueueID, CallID, Query["Parameters&"], Language.ActionMoveCallUp));
                                }
                                else
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<img src=\"CallUpDisabled.gif\" border=\"0\" alt=\"{0}\">", "Call is already on top position"));
                                }
                            }
                            

                            if (!RowActionMovingDownDisabled)
                            {
                                // Every call except the last can move down. The last one gets the
                                // disabled down image.
                                if (CallIndex < CallIDs.Count)
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Down&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallDown.gif\" border=\"0\"></a>", QueueID, CallID, Query["Parameters&"], Language.ActionMoveCallDown));
                                }
                                else
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<img src=\"CallDownDisabled.gif\" border=\"0\" alt=\"{0}\">", "Call is already on last position"));
                                }
                            }
                            

                            // Pickup cell precedence: a call that asked for a callback shows that
                            // status. If the request carries no PickupDestination at all, the
                            // not-set text appears. A call without a destination of its own yet
                            // offers Pickup. A call that already has one offers PickupAbort unless
                            // aborts are denied.
                            if (!RowActionPickupDisabled)
                            {
                                if (Callback)
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, Language.StatusCallbackRequested);
                                }
                                else if (!Query.ContainsKey("PickupDestination"))
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, Language.StatusPickupNotSet);
                                }
                                else if (PickupDestination == string.Empty)
                                {
                                    // The Pickup link carries no destination, so PickupCall must
                                    // find PickupDestination among the pass-through parameters
                                    // appended through Parameters&.
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Pickup&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\">{3}</a>", QueueID, CallID, Query["Parameters&"], Language.StatusPickupActive));
                                }
                                else if (PickupDestination != string.Empty && DenyPickupAbort != "1")
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=PickupAbort&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\">{3}</a>", QueueID, CallID, Query["Parameters&"], Language.StatusAbort));
                                }
                                else if (PickupDestination != string.Empty && DenyPickupAbort == "1")
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, Language.StatusAbortDenied);
                                }
                            }

                            // Callback calls get Remove, which takes them out of the queue. Other
                            // calls get Cancel, which marks them as aborting. Both use the same
                            // icon.
                            if (!RowActionCancelDisabled)
                            {
                                if (Callback)
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, 
                                        string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Remove&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallCancel.gif\" border=\"0\"></a>",
                                            QueueID, CallID, Query["Parameters&"], Language.ActionRemoveCall));
                                }
                                else
                                {
                                    Table.AddTableText(Language.HeaderActions, ColorStyle, 
                                        string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Cancel&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallCancel.gif\" border=\"0\"></a>",
                                            QueueID, CallID, Query["Parameters&"], Language.ActionCancelCall));
                                }
                                
                            }
                        }
                        else
                        {
                            // The 5 is the column span of the single no-actions cell.
                            Table.AddTableText(Language.HeaderActions, ColorStyle, Language.ActionNoActions, 5);
                        }


                        // The details link target comes from QueueCallDetailsURL, which
                        // LinkAttribute checks and HTML-encodes.
                        Table.AddTableText(Language.HeaderDetails, ColorStyle, 
                            string.Format("<a href=\"{4}?QueueID={0}&CallID={1}{2}\" title=\"{3}\"><img src=\"CallInfo.gif\" border=\"0\"></a>", 
                                QueueID, CallID, Query["Parameters&"], Language.ActionCallDetails, LinkAttribute(CallDetailsURL, "/QueueCallDetails.html")));


                        Table.RenderTableBodyLine();
                    }
                    catch (Exception ex)
                    {
                        Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueCallsList", ex);
                        throw;
                    }
                }

                Table.Render();

                // Both keys hold the same HTML, so either placeholder can be used.
                Query["QueueCallsList"] = Table.Html;
                Query["QueueCallsList/Body"] = Table.Html;

                Table.Dispose();
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueCallsList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueCallsList");
            }
        }

        /// <summary>
        /// Renders the calls of QueueID that are no longer waiting (connected, disconnected,
        /// aborted, on voicemail or with finished voicemail) into QueueActiveCallsList and its
        /// /Body twin. There are no move or pickup actions; for connected calls the Actions cell
        /// holds three monitoring links.
        /// </summary>
        private static void QueueActiveCallsList(ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueActiveCallsList");

            try
            {
                string QueueID;

                if (!Query.TryGetValue("QueueID", out QueueID))
                {
                    Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueActiveCallsList");
                    return;
                }

                HtmlBuilder Table = new HtmlBuilder();

                string CallDetailsURL;

                if (!Query.TryGetValue("QueueCallDetailsURL", out CallDetailsURL))
                    CallDetailsURL = "/QueueCallDetails.html";

                // The call types are flags combined with |, so a single call returns every kind of
                // non-waiting call.
                List<string> CallIDs = Queues.GetCallIDs(QueueID,
                    Globals.QueueCallType.Connected |
                    Globals.QueueCallType.Disconnected |
                    Globals.QueueCallType.Aborted |
                    Globals.QueueCallType.Voicemail |
                    Globals.QueueCallType.VoicemailFinished);

                Tracing.Webserver.LogCollection(Level.Verbose, "QueueWebserver::HtmlParser:QueueActiveCallsList:CallIDs returned", CallIDs);

                // Only QueueID and CallID are removed here; Action stays among the pass-through
                // parameters.
                ParametersQuery.Remove("QueueID");
                ParametersQuery.Remove("CallID");

                BuildParameters(ref Query, ref ParametersQuery);

                // Hidden column numbers: 1 tag, 2 caller, 3 connected to, 4 started, 5 duration, 6
                // status, 7 actions, 8 details.
                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueActiveCallsListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }

                Table.SetTableName("QueueActiveCallsList", ref Query);

                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderTag);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderCaller);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderConnectedTo);
                
                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderStarted);
                
                if (!HiddenColumns.Contains("5"))
                    Table.AddTableHeader(Language.HeaderDuration);
                
                if (!HiddenColumns.Contains("6"))
                    Table.AddTableHeader(Language.HeaderStatus);
                
                if (!HiddenColumns.Contains("7"))
                    Table.AddTableHeader(Language.HeaderActions);
                
                if (!HiddenColumns.Contains("8"))
                    Table.AddTableHeader(Language.HeaderDetails);


                Table.RenderTableHeader();

                // No position is tracked, because active calls cannot be moved.
                foreach (string CallID in CallIDs)
                {
                    try
                    {
                        // Every missing time stamp defaults to now, so a call lacking its end
                        // stamp shows a duration that is still running.
                        DateTime ConnectedTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "ConnectedTime", DateTime.Now);
                        DateTime DisconnectedTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "DisconnectedTime", DateTime.Now);
                        DateTime AbortedTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "AbortedTime", DateTime.Now);
                        DateTime VoicemailFinishedTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "VoicemailFinishedTime", DateTime.Now);
                        // These flags are checked in a fixed order below, and the first true one
                        // decides the duration.
                        bool Connected = (bool)Queues.GetCallProperty(QueueID, CallID, "IsConnected", false);
                        bool Voicemail = (bool)Queues.GetCallProperty(QueueID, CallID, "IsVoicemail", false);
                        bool VoicemailFinished = (bool)Queues.GetCallProperty(QueueID, CallID, "IsVoicemailFinished", false);
                        bool Disconnected = (bool)Queues.GetCallProperty(QueueID, CallID, "IsDisconnected", false);
                        bool Aborted = (bool)Queues.GetCallProperty(QueueID, CallID, "IsAborted", false);
                        string Tag = (string)Queues.GetCallProperty(QueueID, CallID, "Tag", string.Empty);
                        string CallerName = (string)Queues.GetCallProperty(QueueID, CallID, "CallerName", string.Empty);
                        string CallerNumber = (string)Queues.GetCallProperty(QueueID, CallID, "CallerNumber", string.Empty);
                        string ConnectedNumber = (string)Queues.GetCallProperty(QueueID, CallID, "ConnectedNumber", string.Empty);
                        string ConnectedName = (string)Queues.GetCallProperty(QueueID, CallID, "ConnectedName", string.Empty);
                        string ConnectedNameSuffix = (string)Queues.GetCallProperty(QueueID, CallID, "ConnectedNameSuffix", string.Empty);
                        string Status = (string)Queues.GetCallProperty(QueueID, CallID, "StatusDisplay", string.Empty);
                        string ColorStyle = (string)Queues.GetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetDefault");


                        Table.AddTableText(Language.HeaderTag, ColorStyle, Tag);

                        if (CallerName != string.Empty && CallerNumber != string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", HttpUtility.HtmlEncode(CallerName), CallerNumber));
                        else if (CallerName != string.Empty && CallerNumber == string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, HttpUtility.HtmlEncode(CallerName));
                        else if (CallerName == string.Empty && CallerNumber != string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallerNumber));
                        else
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Empty);

                        // The connected-to cell is name plus number link, name only, number link
                        // only, or empty text. ConnectedNameSuffix is passed as the last argument
                        // in every case, so it appears even when nothing else is known.
                        if (ConnectedName != string.Empty && ConnectedNumber != string.Empty)
                            Table.AddTableText(Language.HeaderConnectedTo, ColorStyle, string.Empty, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", ConnectedName, ConnectedNumber), ConnectedNameSuffix);
                        else if (ConnectedName != string.Empty && ConnectedNumber == string.Empty)
                            Table.AddTableText(Language.HeaderConnectedTo, ColorStyle, string.Empty, ConnectedName, ConnectedNameSuffix);
                        else if (ConnectedName == string.Empty && ConnectedNumber != string.Empty)
                            Table.AddTableText(Language.HeaderConnectedTo, ColorStyle, string.Empty, string.Format("<a href=\"callto:{0}\">{0}</a>", ConnectedNumber), ConnectedNameSuffix);
                        else
                            Table.AddTableText(Language.HeaderConnectedTo, ColorStyle, string.Empty, ConnectedNameSuffix);
                        
                        // Started shows the connect time, not the time the call entered the queue.
                        Table.AddTableText(Language.HeaderStarted, ColorStyle, string.Format("{0:T}", ConnectedTime));

                        // Connected and voicemail calls count up to now. Finished voicemail,
                        // disconnected and aborted calls stop at their own time stamp. Example:
                        // connected at 10:00:00 and disconnected at 10:04:30 gives 00:04:30. If no
                        // flag is set, the cell is empty.
                        if (Connected)
                            Table.AddTableText(Language.HeaderDuration, ColorStyle, DateTime.Now.Subtract(ConnectedTime).ToString().Substring(0, 8));
                        else if (Voicemail)
                            Table.AddTableText(Language.HeaderDuration, ColorStyle, DateTime.Now.Subtract(ConnectedTime).ToString().Substring(0, 8));
                        else if (VoicemailFinished)
                            Table.AddTableText(Language.HeaderDuration, ColorStyle, VoicemailFinishedTime.Subtract(ConnectedTime).ToString().Substring(0, 8));
                        else if (Disconnected)
                            Table.AddTableText(Language.HeaderDuration, ColorStyle, DisconnectedTime.Subtract(ConnectedTime).ToString().Substring(0, 8));
                        else if (Aborted)
                            Table.AddTableText(Language.HeaderDuration, ColorStyle, AbortedTime.Subtract(ConnectedTime).ToString().Substring(0, 8));
                        else
                            Table.AddTableText(Language.HeaderDuration, ColorStyle, string.Empty);
            

                        Table.AddTableText(Language.HeaderStatus, ColorStyle, Status);


                        string Actions = string.Empty;
                        // Monitoring links appear only when the status text equals the localized
                        // connected text. Each link dials the connected number followed by a fixed
                        // suffix, one suffix per monitoring mode.
                        if (Status == Language.StatusConnected)
                        {
                            Actions = Actions + string.Format(@"<a class=""Monitoring"" href=""callto:{0}*24*1#"">{1}</a><br>", ConnectedNumber, Language.ActionMonitoringListenOnly) + Environment.NewLine;
                            Actions = Actions + string.Format(@"<a class=""Monitoring"" href=""callto:{0}*24*2#"">{1}</a><br>", ConnectedNumber, Language.ActionMonitoringOneWay) + Environment.NewLine;
                            Actions += string.Format(@"<a class=""Monitoring"" href=""callto:{0}*24*3#"">{1}</a>", ConnectedNumber, Language.ActionMonitoringTwoWay);
                        }
                        // The cell is added even when Actions is empty, so the columns stay
                        // aligned.
                        Table.AddTableText(Language.HeaderActions, ColorStyle, Actions);


                        // Same details link as in the waiting-call table.
                        Table.AddTableText(Language.HeaderDetails, ColorStyle,
                            string.Format("<a href=\"{4}?QueueID={0}&CallID={1}{2}\" title=\"{3}\"><img src=\"CallInfo.gif\" border=\"0\"></a>",
                                QueueID, CallID, Query["Parameters&"], Language.ActionCallDetails, LinkAttribute(CallDetailsURL, "/QueueCallDetails.html")));

                        Table.RenderTableBodyLine();
                    }
                    catch (Exception ex)
                    {
                        Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueActiveCallsList", ex);
                        throw;
                    }
                }

                Table.Render();

                Query["QueueActiveCallsList"] = Table.Html;
                Query["QueueActiveCallsList/Body"] = Table.Html;

                Table.Dispose();
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueActiveCallsList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueActiveCallsList");
            }
        }

        /// <summary>
        /// Renders the calls of QueueID that are waiting for a callback into QueueCallbackCallsList
        /// and its /Body twin. Each row shows when the callback was requested, how long the caller
        /// had waited before asking, how long it has been since CallbackTime, and a Remove icon.
        /// </summary>
        private static void QueueCallbackCallsList(string URL, ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueCallbackCallsList");

            try
            {
                string QueueID;

                if (!Query.TryGetValue("QueueID", out QueueID))
                {
                    Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueCallbackCallsList");
                    return;
                }

                HtmlBuilder Table = new HtmlBuilder();

                string CallDetailsURL;
                if (!Query.TryGetValue("QueueCallDetailsURL", out CallDetailsURL))
                    CallDetailsURL = "/QueueCallDetails.html";

                string QueueCallsURL;
                // QueueCallsURL is resolved here, but the rows below do not use it.
                if (!Query.TryGetValue("QueueCallsURL", out QueueCallsURL))
                    QueueCallsURL = URL;

                // Only calls of type Callback are listed, so every row offers Remove rather than
                // Cancel.
                List<string> CallIDs = Queues.GetCallIDs(QueueID, Globals.QueueCallType.Callback);

                Tracing.Webserver.LogCollection(Level.Verbose, "QueueWebserver::HtmlParser:QueueCallbackCallsList:CallIDs returned", CallIDs);

                // The same three keys are removed as in the waiting-call table, because these row
                // links set them too.
                ParametersQuery.Remove("Action");
                ParametersQuery.Remove("QueueID");
                ParametersQuery.Remove("CallID");

                BuildParameters(ref Query, ref ParametersQuery);

                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueCallbackCallsListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }


                Table.SetTableName("QueueCallbackCallsList", ref Query);

                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderTag);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderCaller);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderStarted);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderDuration);

                if (!HiddenColumns.Contains("5"))
                    Table.AddTableHeader(Language.HeaderWaiting);

                if (!HiddenColumns.Contains("6"))
                    Table.AddTableHeader(Language.HeaderActions);

                if (!HiddenColumns.Contains("7"))
                    Table.AddTableHeader(Language.HeaderDetails);


                Table.RenderTableHeader();

                foreach (string CallID in CallIDs)
                {
                    try
                    {
                        // All three time stamps default to now when they are missing.
                        DateTime StartTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "StartTime", DateTime.Now);
                        DateTime RequestTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "CallbackRequestedTime", DateTime.Now);
                        DateTime CallbackTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "CallbackTime", DateTime.Now);
                        string Tag = (string)Queues.GetCallProperty(QueueID, CallID, "Tag", string.Empty);
                        string CallerName = (string)Queues.GetCallProperty(QueueID, CallID, "CallerName", string.Empty);
                        string CallerNumber = (string)Queues.GetCallProperty(QueueID, CallID, "CallerNumber", string.Empty);
                        string ColorStyle = (string)Queues.GetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetDefault");


                        Table.AddTableText(Language.HeaderTag, ColorStyle, Tag);

                        if (CallerName != string.Empty && CallerNumber != string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", HttpUtility.HtmlEncode(CallerName), CallerNumber));
                        else if (CallerName != string.Empty && CallerNumber == string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, HttpUtility.HtmlEncode(CallerName));
                        else if (CallerName == string.Empty && CallerNumber != string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallerNumber));
                        else
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Empty);

                        // Started shows the time the callback was requested. Duration is the
                        // request time minus the start time, which is the wait before asking.
                        // Example: start 09:00:00 and request 09:02:00 give 00:02:00.
                        Table.AddTableText(Language.HeaderStarted, ColorStyle, string.Format("{0:T}", RequestTime));
                        Table.AddTableText(Language.HeaderDuration, ColorStyle, RequestTime.Subtract(StartTime).ToString().Substring(0, 8));
                        // Waiting is now minus CallbackTime, cut to hh:mm:ss.
                        Table.AddTableText(Language.HeaderWaiting, ColorStyle, DateTime.Now.Subtract(CallbackTime).ToString().Substring(0, 8));

                        Table.AddTableText(Language.HeaderActions, ColorStyle,
                            string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Remove&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallCancel.gif\" border=\"0\"></a>",
                                QueueID, CallID, Query["Parameters&"], Language.ActionRemoveCall));

                        Table.AddTableText(Language.HeaderDetails, ColorStyle, 
                            string.Format("<a href=\"{4}?QueueID={0}&CallID={1}{2}\" title=\"{3}\"><img src=\"CallInfo.gif\" border=\"0\"></a>", 
                                QueueID, CallID, Query["Parameters&"], Language.ActionCancelCall, LinkAttribute(CallDetailsURL, "/QueueCallDetails.html")));


                        Table.RenderTableBodyLine();
                    }
                    catch (Exception ex)
                    {
                        Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueCallbackCallsList", ex);
                        throw;
                    }
                }

                Table.Render();

                Query["QueueCallbackCallsList"] = Table.Html;
                Query["QueueCallbackCallsList/Body"] = Table.Html;

                Table.Dispose();
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueCallbackCallsList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueCallbackCallsList");
            }
        }

        /// <summary>
        /// Renders the lost calls of QueueID into QueueLostCallsList and its /Body twin. Duration
        /// runs from StartTime to LostTime, and the only action is Remove. Nothing is written when
        /// QueueID is missing.
        /// </summary>
        private static void QueueLostCallsList(string URL, ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueLostCallsList");

            try
            {
                string QueueID;

                if (!Query.TryGetValue("QueueID", out QueueID))
                    return;

                HtmlBuilder Table = new HtmlBuilder();

                string CallDetailsURL;
                if (!Query.TryGetValue("QueueCallDetailsURL", out CallDetailsURL))
                    CallDetailsURL = "/QueueCallDetails.html";

                string QueueCallsURL;
                if (!Query.TryGetValue("QueueCallsURL", out QueueCallsURL))
                    QueueCallsURL = URL;

                // Only calls of type Lost are listed.
                List<string> CallIDs = Queues.GetCallIDs(QueueID, Globals.QueueCallType.Lost);

                Tracing.Webserver.LogCollection(Level.Verbose, "QueueWebserver::HtmlParser:QueueLostCallsList:CallIDs returned", CallIDs);

                ParametersQuery.Remove("Action");
                ParametersQuery.Remove("QueueID");
                ParametersQuery.Remove("CallID");

                BuildParameters(ref Query, ref ParametersQuery);

                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueLostCallsListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }


                Table.SetTableName("QueueLostCallsList", ref Query);

                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderTag);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderCaller);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderStarted);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderDuration);

                if (!HiddenColumns.Contains("5"))
                    Table.AddTableHeader(Language.HeaderActions);

                if (!HiddenColumns.Contains("6"))
                    Table.AddTableHeader(Language.HeaderDetails);


                Table.RenderTableHeader();

                foreach (string CallID in CallIDs)
                {
                    try
                    {
                        // A missing LostTime defaults to now, so the duration would keep growing
                        // on every refresh.
                        DateTime StartTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "StartTime", DateTime.Now);
                        DateTime LostTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "LostTime", DateTime.Now);
                        string Tag = (string)Queues.GetCallProperty(QueueID, CallID, "Tag", string.Empty);
                        string CallerName = (string)Queues.GetCallProperty(QueueID, CallID, "CallerName", string.Empty);
                        string CallerNumber = (string)Queues.GetCallProperty(QueueID, CallID, "CallerNumber", string.Empty);
                        string ColorStyle = (string)Queues.GetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetDefault");


                        Table.AddTableText(Language.HeaderTag, ColorStyle, Tag);

                        if (CallerName != string.Empty && CallerNumber != string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", HttpUtility.HtmlEncode(CallerName), CallerNumber));
                        else if (CallerName != string.Empty && CallerNumber == string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, HttpUtility.HtmlEncode(CallerName));
                        else if (CallerName == string.Empty && CallerNumber != string.Empty)
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallerNumber));
                        else
                            Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Empty);

                        Table.AddTableText(Language.HeaderStarted, ColorStyle, string.Format("{0:T}", StartTime));
                        // Duration is fixed at the moment the call was lost, for example start
                        // 11:00:00 and lost 11:01:15 give 00:01:15.
                        Table.AddTableText(Language.HeaderDuration, ColorStyle, LostTime.Subtract(StartTime).ToString().Substring(0, 8));


                        Table.AddTableText(Language.HeaderActions, ColorStyle, 
                            string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Remove&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallCancel.gif\" border=\"0\"></a>",
                                QueueID, CallID, Query["Parameters&"], Language.ActionRemoveCall));

                        Table.AddTableText(Language.HeaderDetails, ColorStyle, 
                            string.Format("<a href=\"{4}?QueueID={0}&CallID={1}{2}\" title=\"{3}\"><img src=\"CallInfo.gif\" border=\"0\"></a>", 
                                QueueID, CallID, Query["Parameters&"], Language.ActionCallDetails, LinkAttribute(CallDetailsURL, "/QueueCallDetails.html")));


                        Table.RenderTableBodyLine();
                    }
                    catch (Exception ex)
                    {
                        Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueLostCallsURL", ex);
                        throw;
                    }
                }

                Table.Render();

                Query["QueueLostCallsList"] = Table.Html;
                Query["QueueLostCallsList/Body"] = Table.Html;

                Table.Dispose();
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueLostCallsList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueLostCallsList");
            }
        }

        /// <summary>
        /// Same waiting-call table as QueueCallsList, but across every queue and with a leading
        /// queue ID column. It is stored as QueueAllCallsList and its /Body twin. The layout keys
        /// use the QueueAllCalls prefix, and rows interleave the queues by position.
        /// </summary>
        private static void QueueAllCallsList(string URL, ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueAllCallsList");

            try
            {
                HtmlBuilder Table = new HtmlBuilder();
                List<List<string>> CallIDsAll = new List<List<string>>();

                string CallDetailsURL;
                if (!Query.TryGetValue("QueueCallDetailsURL", out CallDetailsURL))
                    CallDetailsURL = "/QueueCallDetails.html";

                string QueueCallsURL;
                // QueueAllCallsURL is resolved here, but the rows below do not use it.
                if (!Query.TryGetValue("QueueAllCallsURL", out QueueCallsURL))
                    QueueCallsURL = URL;

                // Same rule as QueueCallsDenyPickupAbort, read under the all-queues key name.
                string DenyPickupAbort;
                if (!Query.TryGetValue("QueueAllCallsDenyPickupAbort", out DenyPickupAbort))
                    DenyPickupAbort = "0";

                List<string> QueueIDs = Queues.GetAllQueueIDs();

                Tracing.Webserver.LogCollection(Level.Verbose, "QueueWebserver::HtmlParser:QueueAllCallsList:CallIDs returned", QueueIDs);

                ParametersQuery.Remove("Action");
                ParametersQuery.Remove("QueueID");
                ParametersQuery.Remove("CallID");

                // The pass-through parameters are rebuilt after Action, QueueID and CallID are
                // removed, because every row link adds them itself.
                BuildParameters(ref Query, ref ParametersQuery);

                // The action count and hide keys work as in QueueCallsList, under
                // QueueAllCallsListHide* names.
                int MaxRowActions = 0;
                bool RowActionMovingUpTopDisabled = false;
                bool RowActionMovingUpDisabled = false;
                bool RowActionMovingDownDisabled = false;
                bool RowActionPickupDisabled = false;
                bool RowActionCancelDisabled = false;

                if (!Query.ContainsKey("QueueAllCallsListHideMoveTop"))
                    MaxRowActions++;
                else
                    RowActionMovingUpTopDisabled = true;

                if (!Query.ContainsKey("QueueAllCallsListHideMoveUp"))
                    MaxRowActions++;
                else
                    RowActionMovingUpDisabled = true;

                if (!Query.ContainsKey("QueueAllCallsListHideMoveDown"))
                    MaxRowActions++;
                else
                    RowActionMovingDownDisabled = true;

                if (!Query.ContainsKey("QueueAllCallsListHidePickup"))
                    MaxRowActions++;
                else
                    RowActionPickupDisabled = true;

                if (!Query.ContainsKey("QueueAllCallsListHideCancel"))
                    MaxRowActions++;
                else
                    RowActionCancelDisabled = true;

                // Hidden column numbers: 1 queue ID, 2 position, 3 tag, 4 caller, 5 started, 6
                // duration, 7 status, 8 actions, 9 details.
                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueAllCallsListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }

                Table.SetTableName("QueueAllCallsList", ref Query);

                if(!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderID);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderPosition);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderTag);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderCaller);

                if (!HiddenColumns.Contains("5"))
                    Table.AddTableHeader(Language.HeaderStarted);

                if (!HiddenColumns.Contains("6"))
                    Table.AddTableHeader(Language.HeaderDuration);

                if (!HiddenColumns.Contains("7"))
                    Table.AddTableHeader(Language.HeaderStatus);

                if (!HiddenColumns.Contains("8") && MaxRowActions != 0)
                    Table.AddTableHeader(Language.HeaderActions, MaxRowActions);

                if (!HiddenColumns.Contains("9"))
                    Table.AddTableHeader(Language.HeaderDetails);


                Table.RenderTableHeader();

                // MaxCalls becomes the length of the longest queue and bounds the outer loop
                // below.
                int MaxCalls = 0;

                // All lists are fetched before rendering, so the interleaving uses one consistent
                // snapshot per queue.
                foreach (string QueueID in QueueIDs)
                {
                    List<string> CallIDs = Queues.GetCallIDs(QueueID, Globals.QueueCallType.Queued);

                    MaxCalls = MaxCalls < CallIDs.Count ? CallIDs.Count : MaxCalls;
                    CallIDsAll.Add(CallIDs);
                }

                // The outer loop runs over positions and the inner loop over queues in
                // GetAllQueueIDs order. Example: queue A with a1, a2, a3 and queue B with b1 give
                // rows a1, b1, a2, a3.
                for (int CallIndex = 0; CallIndex < MaxCalls; CallIndex++)
                {
                    for (int CallIndexQueueID = 0; CallIndexQueueID < QueueIDs.Count; CallIndexQueueID++)
                    {
                        string QueueID = QueueIDs[CallIndexQueueID];
                    
                        // A queue that has run out of calls is skipped at this and every later
                        // position.
                        if (CallIndex >= CallIDsAll[CallIndexQueueID].Count)
                            continue;

                        try
                        {
                            string CallID = CallIDsAll[CallIndexQueueID][CallIndex];

                            int Position = (int)Queues.GetCallProperty(QueueID, CallID, "Position", 0);
                            DateTime StartTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "StartTime", DateTime.Now);
                            bool Callback = (bool)Queues.GetCallProperty(QueueID, CallID, "IsCallbackRequested", false);
                            string Tag = (string)Queues.GetCallProperty(QueueID, CallID, "Tag", string.Empty);
                            string CallerName = (string)Queues.GetCallProperty(QueueID, CallID, "CallerName", string.Empty);
                            string CallerNumber = (string)Queues.GetCallProperty(QueueID, CallID, "CallerNumber", string.Empty);
                            string PickupDestination = (string)Queues.GetCallProperty(QueueID, CallID, "PickupDestination", string.Empty);
                            string Status = (string)Queues.GetCallProperty(QueueID, CallID, "StatusDisplay", string.Empty);
                            string StatusSuffix = (string)Queues.GetCallProperty(QueueID, CallID, "StatusSuffix", string.Empty);
                            string ColorStyle = (string)Queues.GetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetDefault");


                            Table.SetRowID(CallID);

                            // The queue ID column is what tells rows of different queues apart in
                            // this merged table.
                            Table.AddTableText(Language.HeaderID, ColorStyle, QueueID);
                            Table.AddTableText(Language.HeaderPosition, ColorStyle, Position.ToString());
                            Table.AddTableText(Language.HeaderTag, ColorStyle, Tag);

                            if (CallerName != string.Empty && CallerNumber != string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", HttpUtility.HtmlEncode(CallerName), CallerNumber));
                            else if (CallerName != string.Empty && CallerNumber == string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, HttpUtility.HtmlEncode(CallerName));
                            else if (CallerName == string.Empty && CallerNumber != string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallerNumber));
                            else
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Empty);

                            Table.AddTableText(Language.HeaderStarted, ColorStyle, string.Format("{0:T}", StartTime));
                            Table.AddTableText(Language.HeaderDuration, ColorStyle, string.Format("{0}", DateTime.Now.Subtract(StartTime).ToString().Substring(0, 8)));

                            Table.AddTableText(Language.HeaderStatus, ColorStyle, string.Empty, Status, StatusSuffix);


                            if (License.Mode >= License.LicenseType.Standard)
                            {
                                if (!RowActionMovingUpTopDisabled)
                                {
                                    // CallIndex is 0-based here, so each queue's first call is 0
                                    // and its last is Count - 1. The move rules match
                                    // QueueCallsList, applied per queue.
                                    if (CallIndex > 0)
                                    {

                                        Table.AddTableText(Language.HeaderActions, ColorStyle,
                                            string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Top&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallTop.gif\" border=\"0\"></a>",
                                                QueueID, CallID, Query["Parameters&"], Language.ActionMoveCallToTop));
                                    }
                                    else
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle, 
                                            string.Format("<img src=\"CallTopDisabled.gif\" border=\"0\" alt=\"{0}\">", "Call is already on top position"));
                                    }
                                }

                                if (!RowActionMovingUpDisabled)
                                {
                                    if (CallIndex > 0)
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle,
                                            string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Up&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallUp.gif\" border=\"0\"></a>", QueueID, CallID, Query["Parameters&"], Language.ActionMoveCallUp));
                                    }
                                    else
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle,
                                            string.Format("<img src=\"CallUpDisabled.gif\" border=\"0\" alt=\"{0}\">", "Call is already on top position"));
                                    }
                                }

                                if (!RowActionMovingDownDisabled)
                                {
                                    // Down is judged against this queue's own list, not against
                                    // MaxCalls.
                                    if (CallIndex < CallIDsAll[CallIndexQueueID].Count - 1)
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle,
                                            string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Down&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallDown.gif\" border=\"0\"></a>",
                                                QueueID, CallID, Query["Parameters&"], Language.ActionMoveCallDown));
                                    }
                                    else
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle,
                                            string.Format("<img src=\"CallDownDisabled.gif\" border=\"0\" alt=\"{0}\">", "Call is already on last position"));
                                    }
                                }

                                if (!RowActionPickupDisabled)
                                {
                                    if (Callback)
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle, Language.StatusCallbackRequested);
                                    }
                                    else if (!Query.ContainsKey("PickupDestination"))
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle, Language.StatusPickupNotSet);
                                    }
                                    else if (PickupDestination == string.Empty)
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Pickup&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\">{3}</a>", QueueID, CallID, Query["Parameters&"], Language.StatusPickupActive));
                                    }
                                    else if (PickupDestination != string.Empty && DenyPickupAbort != "1")
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle, string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=PickupAbort&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\">{3}</a>", QueueID, CallID, Query["Parameters&"], Language.StatusAbort));
                                    }
                                    else if (PickupDestination != string.Empty && DenyPickupAbort == "1")
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle, Language.StatusAbortDenied);
                                    }
                                }

                                if (!RowActionCancelDisabled)
                                {
                                    if (Callback)
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle, 
                                            string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Remove&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallCancel.gif\" border=\"0\"></a>",
                                                QueueID, CallID, Query["Parameters&"], Language.ActionRemoveCall));
                                    }
                                    else
                                    {
                                        Table.AddTableText(Language.HeaderActions, ColorStyle, 
                                            string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Cancel&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallCancel.gif\" border=\"0\"></a>",
                                                QueueID, CallID, Query["Parameters&"], Language.ActionCancelCall));
                                    }
                                }
                            }
                            else
                            {
                                // The same 5-column no-actions cell is shown below the Standard
                                // license.
                                Table.AddTableText(Language.HeaderActions, ColorStyle, Language.ActionNoActions, 5);
                            }


                            Table.AddTableText(Language.HeaderDetails, ColorStyle, 
                                string.Format("<a href=\"{4}?QueueID={0}&CallID={1}{2}\" title=\"{3}\"><img src=\"CallInfo.gif\" border=\"0\"></a>", 
                                    QueueID, CallID, Query["Parameters&"], Language.ActionCallDetails, LinkAttribute(CallDetailsURL, "/QueueCallDetails.html")));

                            Table.RenderTableBodyLine();
                        }
                        catch (Exception ex)
                        {
                            Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueAllCallsList", ex);
                            throw;
                        }
                    }
                }

                Table.Render();

                Query["QueueAllCallsList"] = Table.Html;
                Query["QueueAllCallsList/Body"] = Table.Html;

                Table.Dispose();
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueAllCallsList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueAllCallsList");
            }
        }

        /// <summary>
        /// All-queue version of QueueActiveCallsList. It adds a queue ID column and uses the same
        /// position interleaving, and it is stored as QueueAllActiveCallsList and its /Body twin.
        /// Durations, the connected-to cell and the monitoring links follow the per-queue rules.
        /// </summary>
        private static void QueueAllActiveCallsList(ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueAllActiveCallsList");

            try
            {
                HtmlBuilder Table = new HtmlBuilder();
                List<List<string>> CallIDsAll = new List<List<string>>();

                string CallDetailsURL;
                if (!Query.TryGetValue("QueueCallDetailsURL", out CallDetailsURL))
                    CallDetailsURL = "/QueueCallDetails.html";

                List<string> QueueIDs = Queues.GetAllQueueIDs();

                Tracing.Webserver.LogCollection(Level.Verbose, "QueueWebserver::HtmlParser:QueueAllActiveCallsList:CallIDs returned", QueueIDs);


                ParametersQuery.Remove("QueueID");
                ParametersQuery.Remove("CallID");

                BuildParameters(ref Query, ref ParametersQuery);

                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueAllActiveCallsListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }


                Table.SetTableName("QueueAllActiveCallsList", ref Query);

                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderID);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderTag);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderCaller);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderConnectedTo);

                if (!HiddenColumns.Contains("5"))
                    Table.AddTableHeader(Language.HeaderStarted);

                if (!HiddenColumns.Contains("6"))
                    Table.AddTableHeader(Language.HeaderDuration);

                if (!HiddenColumns.Contains("7"))
                    Table.AddTableHeader(Language.HeaderStatus);

                if (!HiddenColumns.Contains("8"))
                    Table.AddTableHeader(Language.HeaderActions);

                if (!HiddenColumns.Contains("9"))
                    Table.AddTableHeader(Language.HeaderDetails);


                Table.RenderTableHeader();

                // The longest non-waiting list across the queues sets how many interleaving rounds
                // run.
                int MaxCalls=0;

                foreach (string QueueID in QueueIDs)
                {
                    // The same five flag types as the per-queue active table are combined into one
                    // request per queue.
                    List<string> CallIDs = Queues.GetCallIDs(QueueID, 
                        Globals.QueueCallType.Connected | 
                        Globals.QueueCallType.Disconnected | 
                        Globals.QueueCallType.Aborted | 
                        Globals.QueueCallType.Voicemail | 
                        Globals.QueueCallType.VoicemailFinished);

                    MaxCalls = MaxCalls < CallIDs.Count ? CallIDs.Count : MaxCalls;
                    CallIDsAll.Add(CallIDs);
                }

                // Rows interleave by position across queues, as in QueueAllCallsList.
                for (int CallIndex = 0; CallIndex < MaxCalls; CallIndex++)
                {
                    for (int CallIndexQueueID = 0; CallIndexQueueID < QueueIDs.Count; CallIndexQueueID++)
                    {
                        string QueueID = QueueIDs[CallIndexQueueID];

                        if (CallIndex >= CallIDsAll[CallIndexQueueID].Count)
                            continue;

                        try
                        {
                            string CallID = CallIDsAll[CallIndexQueueID][CallIndex];

                            DateTime ConnectedTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "ConnectedTime", DateTime.Now);
                            DateTime DisconnectedTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "DisconnectedTime", DateTime.Now);
                            DateTime AbortedTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "AbortedTime", DateTime.Now);
                            DateTime VoicemailFinishedTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "VoicemailFinishedTime", DateTime.Now);
                            bool Connected = (bool)Queues.GetCallProperty(QueueID, CallID, "IsConnected", false);
                            bool Voicemail = (bool)Queues.GetCallProperty(QueueID, CallID, "IsVoicemail", false);
                            bool VoicemailFinished = (bool)Queues.GetCallProperty(QueueID, CallID, "IsVoicemailFinished", false);
                            bool Disconnected = (bool)Queues.GetCallProperty(QueueID, CallID, "IsDisconnected", false);
                            bool Aborted = (bool)Queues.GetCallProperty(QueueID, CallID, "IsAborted", false);
                            string Tag = (string)Queues.GetCallProperty(QueueID, CallID, "Tag", string.Empty);
                            string CallerName = (string)Queues.GetCallProperty(QueueID, CallID, "CallerName", string.Empty);
                            string CallerNumber = (string)Queues.GetCallProperty(QueueID, CallID, "CallerNumber", string.Empty);
                            string ConnectedNumber = (string)Queues.GetCallProperty(QueueID, CallID, "ConnectedNumber", string.Empty);
                            string ConnectedName = (string)Queues.GetCallProperty(QueueID, CallID, "ConnectedName", string.Empty);
                            string ConnectedNameSuffix = (string)Queues.GetCallProperty(QueueID, CallID, "ConnectedNameSuffix", string.Empty);
                            string Status = (string)Queues.GetCallProperty(QueueID, CallID, "StatusDisplay", string.Empty);
                            string ColorStyle = (string)Queues.GetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetDefault");


                            // The leading queue ID cell identifies the source queue of each merged
                            // row.
                            Table.AddTableText(Language.HeaderID, ColorStyle, QueueID);
                            Table.AddTableText(Language.HeaderTag, ColorStyle, Tag);

                            if (CallerName != string.Empty && CallerNumber != string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", HttpUtility.HtmlEncode(CallerName), CallerNumber));
                            else if (CallerName != string.Empty && CallerNumber == string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, HttpUtility.HtmlEncode(CallerName));
                            else if (CallerName == string.Empty && CallerNumber != string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallerNumber));
                            else
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Empty);

                            if (ConnectedName != string.Empty && ConnectedNumber != string.Empty)
                                Table.AddTableText(Language.HeaderConnectedTo, ColorStyle, string.Empty, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", ConnectedName, ConnectedNumber), ConnectedNameSuffix);
                            else if (ConnectedName != string.Empty && ConnectedNumber == string.Empty)
                                Table.AddTableText(Language.HeaderConnectedTo, ColorStyle, string.Empty, ConnectedName, ConnectedNameSuffix);
                            else if (ConnectedName == string.Empty && ConnectedNumber != string.Empty)
                                Table.AddTableText(Language.HeaderConnectedTo, ColorStyle, string.Empty, string.Format("<a href=\"callto:{0}\">{0}</a>", ConnectedNumber), ConnectedNameSuffix);
                            else
                                Table.AddTableText(Language.HeaderConnectedTo, ColorStyle, string.Empty, ConnectedNameSuffix);

                            Table.AddTableText(Language.HeaderStarted, ColorStyle, string.Format("{0:T}", ConnectedTime));

                            if (Connected)
                                Table.AddTableText(Language.HeaderDuration, ColorStyle, DateTime.Now.Subtract(ConnectedTime).ToString().Substring(0, 8));
                            else if (Voicemail)
                                Table.AddTableText(Language.HeaderDuration, ColorStyle, DateTime.Now.Subtract(ConnectedTime).ToString().Substring(0, 8));
                            else if (VoicemailFinished)
                                Table.AddTableText(Language.HeaderDuration, ColorStyle, VoicemailFinishedTime.Subtract(ConnectedTime).ToString().Substring(0, 8));
                            else if (Disconnected)
                                Table.AddTableText(Language.HeaderDuration, ColorStyle, DisconnectedTime.Subtract(ConnectedTime).ToString().Substring(0, 8));
                            else if (Aborted)
                                Table.AddTableText(Language.HeaderDuration, ColorStyle, AbortedTime.Subtract(ConnectedTime).ToString().Substring(0, 8));
                            else
                                Table.AddTableText(Language.HeaderDuration, ColorStyle, string.Empty);


                            Table.AddTableText(Language.HeaderStatus, ColorStyle, Status);


                            string Actions = string.Empty;
                            if (Status == Language.StatusConnected)
                            {
                                Actions = Actions + string.Format(@"<a class=""Monitoring"" href=""callto:{0}*24*1#"">{1}</a><br>", ConnectedNumber, Language.ActionMonitoringListenOnly) + Environment.NewLine;
                                Actions = Actions + string.Format(@"<a class=""Monitoring"" href=""callto:{0}*24*2#"">{1}</a><br>", ConnectedNumber, Language.ActionMonitoringOneWay) + Environment.NewLine;
                                Actions += string.Format(@"<a class=""Monitoring"" href=""callto:{0}*24*3#"">{1}</a>", ConnectedNumber, Language.ActionMonitoringTwoWay);
                            }
                            Table.AddTableText(Language.HeaderActions, ColorStyle, Actions);


                            Table.AddTableText(Language.HeaderDetails, ColorStyle,
                                string.Format("<a href=\"{4}?QueueID={0}&CallID={1}{2}\" title=\"{3}\"><img src=\"CallInfo.gif\" border=\"0\"></a>",
                                    QueueID, CallID, Query["Parameters&"], Language.ActionCallDetails, LinkAttribute(CallDetailsURL, "/QueueCallDetails.html")));



                            Table.RenderTableBodyLine();
                        }
                        catch (Exception ex)
                        {
                            Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueAllActiveCallsList", ex);
                            throw;
                        }
                    }
                }

                Table.Render();

                Query["QueueAllActiveCallsList"] = Table.Html;
                Query["QueueAllActiveCallsList/Body"] = Table.Html;

                Table.Dispose();
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueAllActiveCallsList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueAllActiveCallsList");
            }
        }

        /// <summary>
        /// All-queue version of QueueLostCallsList. It adds a queue ID column and interleaves by
        /// position, and it is stored as QueueAllLostCallsList and its /Body twin.
        /// </summary>
        private static void QueueAllLostCallsList(string URL, ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueAllLostCallsList");

            try
            {
                HtmlBuilder Table = new HtmlBuilder();
                List<List<string>> CallIDsAll = new List<List<string>>();

                string CallDetailsURL;
                if (!Query.TryGetValue("QueueCallDetailsURL", out CallDetailsURL))
                    CallDetailsURL = "/QueueCallDetails.html";

                string QueueCallsURL;
                // QueueAllCallsURL is resolved here, but the rows below do not use it.
                if (!Query.TryGetValue("QueueAllCallsURL", out QueueCallsURL))
                    QueueCallsURL = URL;

                List<string> QueueIDs = Queues.GetAllQueueIDs();

                Tracing.Webserver.LogCollection(Level.Verbose, "QueueWebserver::HtmlParser:QueueAllLostCallsList:CallIDs returned", QueueIDs);


                ParametersQuery.Remove("Action");
                ParametersQuery.Remove("QueueID");
                ParametersQuery.Remove("CallID");

                BuildParameters(ref Query, ref ParametersQuery);

                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueAllLostCallsListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }


                Table.SetTableName("QueueAllLostCallsList", ref Query);

                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderID);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderTag);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderCaller);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderStarted);

                if (!HiddenColumns.Contains("5"))
                    Table.AddTableHeader(Language.HeaderDuration);

                if (!HiddenColumns.Contains("6"))
                    Table.AddTableHeader(Language.HeaderActions);

                if (!HiddenColumns.Contains("7"))
                    Table.AddTableHeader(Language.HeaderDetails);


                Table.RenderTableHeader();

                int MaxCalls = 0;

                foreach (string QueueID in QueueIDs)
                {
                    // Only lost calls are gathered from each queue; the longest list sets
                    // MaxCalls.
                    List<string> CallIDs = Queues.GetCallIDs(QueueID, Globals.QueueCallType.Lost);

                    MaxCalls = MaxCalls < CallIDs.Count ? CallIDs.Count : MaxCalls;
                    CallIDsAll.Add(CallIDs);
                }

                for (int CallIndex = 0; CallIndex < MaxCalls; CallIndex++)
                {
                    for (int CallIndexQueueID = 0; CallIndexQueueID < QueueIDs.Count; CallIndexQueueID++)
                    {
                        string QueueID = QueueIDs[CallIndexQueueID];

                        if (CallIndex >= CallIDsAll[CallIndexQueueID].Count)
                            continue;

                        try
                        {
                            string CallID = CallIDsAll[CallIndexQueueID][CallIndex];

                            DateTime StartTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "StartTime", DateTime.Now);
                            DateTime LostTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "LostTime", DateTime.Now);
                            string Tag = (string)Queues.GetCallProperty(QueueID, CallID, "Tag", string.Empty);
                            string CallerName = (string)Queues.GetCallProperty(QueueID, CallID, "CallerName", string.Empty);
                            string CallerNumber = (string)Queues.GetCallProperty(QueueID, CallID, "CallerNumber", string.Empty);
                            string ColorStyle = (string)Queues.GetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetDefault");

                            // Rows carry no row ID here, unlike the waiting-call tables.
                            Table.AddTableText(Language.HeaderID, ColorStyle, QueueID);
                            Table.AddTableText(Language.HeaderTag, ColorStyle, Tag);

                            if (CallerName != string.Empty && CallerNumber != string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", HttpUtility.HtmlEncode(CallerName), CallerNumber));
                            else if (CallerName != string.Empty && CallerNumber == string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, HttpUtility.HtmlEncode(CallerName));
                            else if (CallerName == string.Empty && CallerNumber != string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallerNumber));
                            else
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Empty);

                            Table.AddTableText(Language.HeaderStarted, ColorStyle, string.Format("{0:T}", StartTime));
                            // Duration is LostTime minus StartTime, cut to hh:mm:ss.
                            Table.AddTableText(Language.HeaderDuration, ColorStyle, LostTime.Subtract(StartTime).ToString().Substring(0, 8));


                            Table.AddTableText(Language.HeaderActions, ColorStyle, 
                                string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Remove&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallCancel.gif\" border=\"0\"></a>",
                                    QueueID, CallID, Query["Parameters&"], Language.ActionRemoveCall));

                            Table.AddTableText(Language.HeaderDetails, ColorStyle, 
                                string.Format("<a href=\"{4}?QueueID={0}&CallID={1}{2}\" title=\"{3}\"><img src=\"CallInfo.gif\" border=\"0\"></a>", 
                                    QueueID, CallID, Query["Parameters&"], Language.ActionCallDetails, LinkAttribute(CallDetailsURL, "/QueueCallDetails.html")));


                            Table.RenderTableBodyLine();
                        }
                        catch (Exception ex)
                        {
                            Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueAllLostCallsList", ex);
                            throw;
                        }
                    }
                }

                Table.Render();

                Query["QueueAllLostCallsList"] = Table.Html;
                Query["QueueAllLostCallsList/Body"] = Table.Html;

                Table.Dispose();
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueAllLostCallsList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueAllLostCallsList");
            }
        }

        /// <summary>
        /// All-queue version of QueueCallbackCallsList. It adds a queue ID column and interleaves
        /// by position, and it is stored as QueueAllCallbackCallsList and its /Body twin. Here
        /// Started shows StartTime rather than the request time.
        /// </summary>
        private static void QueueAllCallbackCallsList(string URL, ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueAllCallbackCallsList");

            try
            {
                HtmlBuilder Table = new HtmlBuilder();
                List<List<string>> CallIDsAll = new List<List<string>>();

                string CallDetailsURL;
                if (!Query.TryGetValue("QueueCallDetailsURL", out CallDetailsURL))
                    CallDetailsURL = "/QueueCallDetails.html";

                string QueueCallsURL;
                if (!Query.TryGetValue("QueueAllCallsURL", out QueueCallsURL))
                    QueueCallsURL = URL;

                List<string> QueueIDs = Queues.GetAllQueueIDs();

                Tracing.Webserver.LogCollection(Level.Verbose, "QueueWebserver::HtmlParser:QueueAllCallbackCallsList:CallIDs returned", QueueIDs);


                ParametersQuery.Remove("Action");
                ParametersQuery.Remove("QueueID");
                ParametersQuery.Remove("CallID");

                BuildParameters(ref Query, ref ParametersQuery);

                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("QueueAllCallbackCallsListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }


                Table.SetTableName("QueueAllCallbackCallsList", ref Query);

                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderID);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderTag);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderCaller);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderStarted);

                if (!HiddenColumns.Contains("5"))
                    Table.AddTableHeader(Language.HeaderDuration);

                if (!HiddenColumns.Contains("6"))
                    Table.AddTableHeader(Language.HeaderWaiting);

                if (!HiddenColumns.Contains("7"))
                    Table.AddTableHeader(Language.HeaderActions);

                if (!HiddenColumns.Contains("8"))
                    Table.AddTableHeader(Language.HeaderDetails);


                Table.RenderTableHeader();

                int MaxCalls = 0;

                foreach (string QueueID in QueueIDs)
                {
                    // A failed fetch for any queue is logged and rethrown, which abandons the
                    // whole table.
                    try
                    {
                        List<string> CallIDs = Queues.GetCallIDs(QueueID, Globals.QueueCallType.Callback);

                        MaxCalls = MaxCalls < CallIDs.Count ? CallIDs.Count : MaxCalls;
                        CallIDsAll.Add(CallIDs);
                    }
                    catch(Exception ex)
                    {
                        Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueAllCallbackCallsList", ex);
                        throw;
                    }
                }


                // Rows interleave by position across queues, as in the other all-queue tables.
                for (int CallIndex = 0; CallIndex < MaxCalls; CallIndex++)
                {
                    for (int CallIndexQueueID = 0; CallIndexQueueID < QueueIDs.Count; CallIndexQueueID++)
                    {
                        string QueueID = QueueIDs[CallIndexQueueID];

                        if (CallIndex >= CallIDsAll[CallIndexQueueID].Count)
                            continue;

                        try
                        {
                            string CallID = CallIDsAll[CallIndexQueueID][CallIndex];

                            DateTime StartTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "StartTime", DateTime.Now);
                            DateTime CallbackRequestedTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "CallbackRequestedTime", DateTime.Now);
                            DateTime CallbackTime = (DateTime)Queues.GetCallProperty(QueueID, CallID, "CallbackTime", DateTime.Now);
                            string Tag = (string)Queues.GetCallProperty(QueueID, CallID, "Tag", string.Empty);
                            string CallerName = (string)Queues.GetCallProperty(QueueID, CallID, "CallerName", string.Empty);
                            string CallerNumber = (string)Queues.GetCallProperty(QueueID, CallID, "CallerNumber", string.Empty);
                            string ColorStyle = (string)Queues.GetCallProperty(QueueID, CallID, "StyleSheet", "ColorSetDefault");

                            Table.AddTableText(Language.HeaderID, ColorStyle, QueueID);
                            Table.AddTableText(Language.HeaderTag, ColorStyle, Tag);

                            if (CallerName != string.Empty && CallerNumber != string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", HttpUtility.HtmlEncode(CallerName), CallerNumber));
                            else if (CallerName != string.Empty && CallerNumber == string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, HttpUtility.HtmlEncode(CallerName));
                            else if (CallerName == string.Empty && CallerNumber != string.Empty)
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallerNumber));
                            else
                                Table.AddTableText(Language.HeaderCaller, ColorStyle, string.Empty);


                            // Started is the call's StartTime. Duration is the time from start
                            // until the callback request. Waiting is the time since CallbackTime.
                            Table.AddTableText(Language.HeaderStarted, ColorStyle, string.Format("{0:T}", StartTime));
                            Table.AddTableText(Language.HeaderDuration, ColorStyle, CallbackRequestedTime.Subtract(StartTime).ToString().Substring(0, 8));
                            Table.AddTableText(Language.HeaderWaiting, ColorStyle, DateTime.Now.Subtract(CallbackTime).ToString().Substring(0, 8));


                            Table.AddTableText(Language.HeaderActions, ColorStyle,
                                string.Format("<a href=\"#\" onclick=\"new Ajax.Request('?Action=Remove&QueueID={0}&CallID={1}{2}', {{ asynchronous:true }});return false;\" title=\"{3}\"><img src=\"CallCancel.gif\" border=\"0\"></a>",
                                    QueueID, CallID, Query["Parameters&"], Language.ActionRemoveCall));

                            Table.AddTableText(Language.HeaderDetails, ColorStyle, 
                                string.Format("<a href=\"{4}?QueueID={0}&CallID={1}{2}\" title=\"{3}\"><img src=\"CallInfo.gif\" border=\"0\"></a>", 
                                    QueueID, CallID, Query["Parameters&"], Language.ActionCancelCall, LinkAttribute(CallDetailsURL, "/QueueCallDetails.html")));
                        

                            Table.RenderTableBodyLine();
                        }
                        catch (Exception ex)
                        {
                            Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueAllCallbackCallsList", ex);
                            throw;
                        }
                    }
                }

                Table.Render();

                Query["QueueAllCallbackCallsList"] = Table.Html;
                Query["QueueAllCallbackCallsList/Body"] = Table.Html;

                Table.Dispose();
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueAllCallbackCallsList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueAllCallbackCallsList");
            }
        }

        /// <summary>
        /// Renders the current calls as a table under Query[OriginalQuery] and publishes the
        /// matching count. SelectedCallType picks outgoing, incoming, internal or all calls.
        /// SelectedFilterType narrows the list to a group, its complement, a single user or
        /// everyone but that user, using FilterValue as the group or user name. Rows list outgoing
        /// calls first, then incoming, then internal.
        /// </summary>
        private void GlobalAllCallsList(ref Dictionary<string, string> Query, Globals.CallType SelectedCallType, Globals.FilterType SelectedFilterType, string OriginalQuery, string FilterValue)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:GlobalAllCallsList");

            try
            {
                Tracing.Webserver.LogDictionary(Level.Verbose, "QueueWebserver::HtmlParser:GlobalAllCallsList:Query", Query);
                Tracing.Webserver.LogValue(Level.Verbose, "QueueWebserver::HtmlParser:GlobalAllCallsList:SelectedCallType", SelectedCallType);
                Tracing.Webserver.LogValue(Level.Verbose, "QueueWebserver::HtmlParser:GlobalAllCallsList:SelectedFilterType", SelectedFilterType);
                Tracing.Webserver.LogString(Level.Verbose, "QueueWebserver::HtmlParser:GlobalAllCallsList:OriginalQuery", OriginalQuery);
                Tracing.Webserver.LogString(Level.Verbose, "QueueWebserver::HtmlParser:GlobalAllCallsList:FilterValue", FilterValue);

                // If the admin handle is null, nothing is rendered and no count is written.
                if (CDSCache.AdminFacade == null)
                {
                    Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GlobalAllCallsList:Velvodex lib manager not initialized, exit function");
                    return;
                }
                
                HtmlBuilder Table = new HtmlBuilder();

                // FilterValue is trimmed, so ' Sales ' compares as 'Sales' in the user filters and
                // in the group lookup.
                FilterValue = FilterValue.Trim();
                
                // Hidden column numbers: 1 calling party, 2 called party, 3 destination, 4 status,
                // 5 started, 6 duration, 7 charges, 8 project, 9 ID, 10 device.
                List<string> HiddenColumns = new List<string>();

                foreach (KeyValuePair<string, string> QueryItem in Query)
                {
                    if (QueryItem.Key.StartsWith("GlobalAllCallsListHiddenColumns"))
                    {
                        HiddenColumns.Add(QueryItem.Value);
                    }
                }


                // The table is named after the tag key, so each tag variant on a page gets its own
                // table name.
                Table.SetTableName(OriginalQuery, ref Query);

                if (!HiddenColumns.Contains("1"))
                    Table.AddTableHeader(Language.HeaderCallingParty);

                if (!HiddenColumns.Contains("2"))
                    Table.AddTableHeader(Language.HeaderCalledParty);

                if (!HiddenColumns.Contains("3"))
                    Table.AddTableHeader(Language.HeaderDestination);

                if (!HiddenColumns.Contains("4"))
                    Table.AddTableHeader(Language.HeaderStatus);

                if (!HiddenColumns.Contains("5"))
                    Table.AddTableHeader(Language.HeaderStarted);

                if (!HiddenColumns.Contains("6"))
                    Table.AddTableHeader(Language.HeaderDuration);

                if (!HiddenColumns.Contains("7"))
                    Table.AddTableHeader(Language.HeaderCharges);

                if (!HiddenColumns.Contains("8"))
                    Table.AddTableHeader(Language.HeaderProject);

                if (!HiddenColumns.Contains("9"))
                    Table.AddTableHeader(Language.HeaderID);

                if (!HiddenColumns.Contains("10"))
                    Table.AddTableHeader(Language.HeaderDevice);


                Table.RenderTableHeader();

                // Only the counter for the selected type is zeroed, because only that counter is
                // published below.
                if (SelectedCallType == Globals.CallType.Outgoing)
                    GlobalAllOutgoingCallsCount = 0;
                else if (SelectedCallType == Globals.CallType.Incoming)
                    GlobalAllIncomingCallsCount = 0;
                else if (SelectedCallType == Globals.CallType.Internal)
                    GlobalAllInternalCallsCount = 0;
                else if (SelectedCallType == Globals.CallType.All)
                    GlobalAllCallsCount = 0;

                List<string> Users = new List<string>();
                
                // Group filters need the group's user list. User filters compare names directly,
                // so the list stays empty for them.
                if(SelectedFilterType == Globals.FilterType.Group || SelectedFilterType == Globals.FilterType.NoGroup)
                    CachedUsers.UpdateUsers(FilterValue, ref Users);

                // The element type is written out in full because only the Users proxy namespace
                // is imported.
                List<SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry> OutgoingCallEntryArray;
                List<SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry> OutgoingCallEntries = new List<SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry>();

                // Each cache call returns its current list of active calls. The three lists are
                // filtered into the *Entries lists below, which the render loop then consumes.
                CachedCalls.TryGetOutgoingCalls(out OutgoingCallEntryArray);

                List<SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry> IncomingCallEntryArray;
                List<SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry> IncomingCallEntries = new List<SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry>();

                CachedCalls.TryGetIncomingCalls(out IncomingCallEntryArray);

                List<SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry> InternalCallEntryArray;
                List<SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry> InternalCallEntries = new List<SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry>();

                CachedCalls.TryGetInternalCalls(out InternalCallEntryArray);

                // For types other than Outgoing and All, this loop skips every entry, so it
                // contributes neither rows nor counts.
                foreach (SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry Entry in OutgoingCallEntryArray)
                {
                    if (SelectedCallType != Globals.CallType.Outgoing && SelectedCallType != Globals.CallType.All)
                        continue;

                    // Outgoing calls are matched on the calling side only. The origination name,
                    // with any '(call routing)' text removed, is tested for being in the group
                    // (Group), not in it (NoGroup), equal to the user ignoring case (User), or
                    // different from it (NoUser). For example, 'Agent(call routing)' is compared
                    // as 'Agent'. FilterType.None keeps every entry.
                    if (SelectedFilterType == Globals.FilterType.Group && !Users.Contains(Entry.OriginationName.Replace("(call routing)", string.Empty)))
                        continue;

                    if (SelectedFilterType == Globals.FilterType.NoGroup && Users.Contains(Entry.OriginationName.Replace("(call routing)", string.Empty)))
                        continue;

                    if (SelectedFilterType == Globals.FilterType.User && !Entry.OriginationName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (SelectedFilterType == Globals.FilterType.NoUser && Entry.OriginationName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase))
                        continue;


                    // Every kept entry raises both its own type counter and the overall counter.
                    GlobalAllOutgoingCallsCount++;
                    GlobalAllCallsCount++;

                    OutgoingCallEntries.Add(Entry);
                }

                // Internal calls are matched on any of the destination, called or origination
                // names. Group needs at least one of them in the group and NoGroup needs none.
                // User needs at least one equal to FilterValue and NoUser needs none equal.
                foreach (SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry Entry in InternalCallEntryArray)
                {
                    if (SelectedCallType != Globals.CallType.Internal && SelectedCallType != Globals.CallType.All)
                        continue;

                    if (SelectedFilterType == Globals.FilterType.Group && !Users.Contains(Entry.DestinationName.Replace("(call routing)", string.Empty)) && !Users.Contains(Entry.CalledName.Replace("(call routing)", string.Empty)) && !Users.Contains(Entry.OriginationName.Replace("(call routing)", string.Empty)))
                        continue;

                    if (SelectedFilterType == Globals.FilterType.NoGroup && (Users.Contains(Entry.DestinationName.Replace("(call routing)", string.Empty)) || Users.Contains(Entry.CalledName.Replace("(call routing)", string.Empty)) || Users.Contains(Entry.OriginationName.Replace("(call routing)", string.Empty))))
                        continue;

                    if (SelectedFilterType == Globals.FilterType.User && !(Entry.DestinationName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase) || Entry.CalledName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase) || Entry.OriginationName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    if (SelectedFilterType == Globals.FilterType.NoUser && (Entry.DestinationName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase) || Entry.CalledName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase) || Entry.OriginationName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    GlobalAllInternalCallsCount++;
                    GlobalAllCallsCount++;

                    InternalCallEntries.Add(Entry);
                }

                // Incoming calls are matched on the receiving side only, through the destination
                // or called name. The origination name is not compared.
                foreach (SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry Entry in IncomingCallEntryArray)
                {
                    if (SelectedCallType != Globals.CallType.Incoming && SelectedCallType != Globals.CallType.All)
                        continue;

                    if (SelectedFilterType == Globals.FilterType.Group && !Users.Contains(Entry.DestinationName.Replace("(call routing)", string.Empty)) && !Users.Contains(Entry.CalledName.Replace("(call routing)", string.Empty)))
                        continue;

                    if (SelectedFilterType == Globals.FilterType.NoGroup && (Users.Contains(Entry.DestinationName.Replace("(call routing)", string.Empty)) || Users.Contains(Entry.CalledName.Replace("(call routing)", string.Empty))))
                        continue;

                    if (SelectedFilterType == Globals.FilterType.User && !(Entry.DestinationName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase) || Entry.CalledName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase)))
                        continue;

                    if (SelectedFilterType == Globals.FilterType.NoUser && (Entry.DestinationName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase) || Entry.CalledName.Replace("(call routing)", string.Empty).Equals(FilterValue, StringComparison.OrdinalIgnoreCase)))
                        continue;


                    GlobalAllIncomingCallsCount++;
                    GlobalAllCallsCount++;

                    IncomingCallEntries.Add(Entry);
                }

                // Only the selected type's count is written, under its own key, for example
                // GlobalAllIncomingCallsCount for Incoming. For All, GlobalAllCallsCount is the
                // number of kept entries of all three types.
                if (SelectedCallType == Globals.CallType.Outgoing)
                    Query["GlobalAllOutgoingCallsCount"] = GlobalAllOutgoingCallsCount.ToString();
                else if (SelectedCallType == Globals.CallType.Incoming)
                    Query["GlobalAllIncomingCallsCount"] = GlobalAllIncomingCallsCount.ToString();
                else if (SelectedCallType == Globals.CallType.Internal)
                    Query["GlobalAllInternalCallsCount"] = GlobalAllInternalCallsCount.ToString();
                else if (SelectedCallType == Globals.CallType.All)
                    Query["GlobalAllCallsCount"] = GlobalAllCallsCount.ToString();


                // For All, rendering starts with outgoing calls. For a single type, the other
                // lists were emptied by filtering, so the fall-through below stops the loop once
                // the chosen list runs out.
                Globals.CallType CurrentCallType = SelectedCallType == Globals.CallType.All ? Globals.CallType.Outgoing : SelectedCallType;

                string ColorStyle = string.Empty;
                string DeviceName = string.Empty;


                // Each pass renders the head of the current list and removes it. When a list is
                // empty, the loop moves on: outgoing, then incoming, then internal, then stop. The
                // loop always ends because every pass either removes an entry or breaks.
                while (OutgoingCallEntries.Count != 0 || (IncomingCallEntries.Count != 0 || InternalCallEntries.Count != 0))
                {
                    SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry CallEntry=null;

                    // These checks run in sequence, so an empty outgoing list can fall straight
                    // through to internal in the same pass.
                    if (CurrentCallType == Globals.CallType.Outgoing && OutgoingCallEntries.Count == 0)
                        CurrentCallType = Globals.CallType.Incoming;

                    if (CurrentCallType == Globals.CallType.Incoming && IncomingCallEntries.Count == 0)
                        CurrentCallType = Globals.CallType.Internal;

                    if (CurrentCallType == Globals.CallType.Internal && InternalCallEntries.Count == 0)
                        break;

                    // Device name is the destination device for outgoing calls, the origination
                    // device for incoming calls and empty for internal calls. The row color marks
                    // the direction.
                    switch (CurrentCallType)
                    {
                        case Globals.CallType.Outgoing:
                            CallEntry = OutgoingCallEntries[0];
                            DeviceName = CallEntry.DestinationDeviceName;
                            ColorStyle = "ColorSetOutgoingConnection";
                            break;

                        case Globals.CallType.Incoming:
                            CallEntry = IncomingCallEntries[0];
                            DeviceName = CallEntry.OriginationDeviceName;
                            ColorStyle = "ColorSetIncomingConnection";
                            break;

                        case Globals.CallType.Internal:
                            CallEntry = InternalCallEntries[0];
                            DeviceName = string.Empty;
                            ColorStyle = "ColorSetInternalConnection";
                            break;
                    }

                    // Each party cell uses the same four cases: name plus number link, name only,
                    // number link only, or empty. Only the calling party name is HTML-encoded.
                    if (CallEntry.OriginationName != string.Empty && CallEntry.OriginationNumber != string.Empty)
                        Table.AddTableText(Language.HeaderCallingParty, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", HttpUtility.HtmlEncode(CallEntry.OriginationName), CallEntry.OriginationNumber));
                    else if (CallEntry.OriginationName != string.Empty && CallEntry.OriginationNumber == string.Empty)
                        Table.AddTableText(Language.HeaderCallingParty, ColorStyle, string.Format("{0}", HttpUtility.HtmlEncode(CallEntry.OriginationName)));
                    else if (CallEntry.OriginationName == string.Empty && CallEntry.OriginationNumber != string.Empty)
                        Table.AddTableText(Language.HeaderCallingParty, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallEntry.OriginationNumber));
                    else
                        Table.AddTableText(Language.HeaderCallingParty, ColorStyle, string.Empty);

                    if (CallEntry.CalledName != string.Empty && CallEntry.CalledNumber != string.Empty)
                        Table.AddTableText(Language.HeaderCalledParty, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", CallEntry.CalledName, CallEntry.CalledNumber));
                    else if (CallEntry.CalledName != string.Empty && CallEntry.CalledNumber == string.Empty)
                        Table.AddTableText(Language.HeaderCalledParty, ColorStyle, string.Format("{0}", CallEntry.CalledName));
                    else if (CallEntry.CalledName == string.Empty && CallEntry.CalledNumber != string.Empty)
                        Table.AddTableText(Language.HeaderCalledParty, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallEntry.CalledNumber));
                    else
                        Table.AddTableText(Language.HeaderCalledParty, ColorStyle, string.Empty);

                    if (CallEntry.DestinationName != string.Empty && CallEntry.DestinationNumber != string.Empty)
                        Table.AddTableText(Language.HeaderDestination, ColorStyle, string.Format("{0} <a href=\"callto:{1}\">({1})</a>", CallEntry.DestinationName, CallEntry.DestinationNumber));
                    else if (CallEntry.DestinationName != string.Empty && CallEntry.DestinationNumber == string.Empty)
                        Table.AddTableText(Language.HeaderDestination, ColorStyle, string.Format("{0}", CallEntry.DestinationName));
                    else if (CallEntry.DestinationName == string.Empty && CallEntry.DestinationNumber != string.Empty)
                        Table.AddTableText(Language.HeaderDestination, ColorStyle, string.Format("<a href=\"callto:{0}\">{0}</a>", CallEntry.DestinationNumber));
                    else
                        Table.AddTableText(Language.HeaderDestination, ColorStyle, string.Empty);

                    // Status, start, duration, call ID and device are shown using the entry
                    // values' own ToString output, so their format follows those types and the
                    // current culture.
                    Table.AddTableText(Language.HeaderStatus, ColorStyle, CallEntry.CallStatus.ToString());
                    Table.AddTableText(Language.HeaderStarted, ColorStyle, CallEntry.Start.DateTime.ToString());
                    Table.AddTableText(Language.HeaderDuration, ColorStyle, CallEntry.DurationTimeSpan.ToString());
                    Table.AddTableText(Language.HeaderCharges, ColorStyle, CallEntry.Charges);
                    Table.AddTableText(Language.HeaderProject, ColorStyle, CallEntry.ProjectNumber);
                    Table.AddTableText(Language.HeaderID, ColorStyle, CallEntry.CallID.ToString());
                    Table.AddTableText(Language.HeaderDevice, ColorStyle, DeviceName);

                    Table.RenderTableBodyLine();


                    // Removes the entry just rendered from its list, so the next pass takes the
                    // following entry.
                    if (CurrentCallType == Globals.CallType.Outgoing)
                        OutgoingCallEntries.Remove(CallEntry);
                    else if (CurrentCallType == Globals.CallType.Incoming)
                        IncomingCallEntries.Remove(CallEntry);
                    else if (CurrentCallType == Globals.CallType.Internal)
                        InternalCallEntries.Remove(CallEntry);
                }

                Table.Render();

                // Stored under the tag's own key for replacement.
                Query[OriginalQuery] = Table.Html;

                Table.Dispose();

                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:GlobalAllCallsList:Query", Query);
            }
            catch(Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:GlobalAllCallsList", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:GlobalAllCallsList");
            }
        }
        
        /// <summary>
        /// Looks up one persistent value by data group, key and the four associations taken from
        /// the tag, and writes its text into Query[OriginalQuery].
        /// </summary>
        private static void PersistentProperty(ref Dictionary<string, string> Query, string OriginalQuery, string DataGroup, string DataKey, string AssociatedGroup, string AssociatedUser, string AssociatedQueueID, string AssociatedCallID)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty");

            try
            {
                Tracing.Webserver.LogDictionary(Level.Verbose, "QueueWebserver::HtmlParser:PersistentProperty:Query", Query);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty:OriginalQuery", OriginalQuery);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty:DataGroup", DataGroup);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty:DataKey", DataKey);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty:AssociatedGroup", AssociatedGroup);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty:AssociatedUser", AssociatedUser);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty:AssociatedQueueID", AssociatedQueueID);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty:AssociatedCallID", AssociatedCallID);


                // The six arguments arrive from the tag's captured groups in GetPage. The result
                // is converted with ToString before it is stored.
                string Value = PersistentData.GetPersistentProperty(
                    DataGroup,
                    DataKey,
                    AssociatedGroup,
                    AssociatedUser,
                    AssociatedQueueID,
                    AssociatedCallID).ToString();

                Query[OriginalQuery] = Value;


                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty:Query", Query);
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:PersistentProperty", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:PersistentProperty");
            }
        }

        /// <summary>
        /// Writes the text of the global property named by FilterValue into Query[OriginalQuery]. A
        /// missing property gives an empty string through the default value.
        /// </summary>
        private static void GlobalProperty(ref Dictionary<string, string> Query, string OriginalQuery, string FilterValue)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:GlobalProperty");

            try
            {
                Tracing.Webserver.LogDictionary(Level.Verbose, "QueueWebserver::HtmlParser:GlobalProperty:Query", Query);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:GlobalProperty:OriginalQuery", OriginalQuery);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:GlobalProperty:FilterValue", FilterValue);

                string Value = Global.GetGlobalProperty(FilterValue, string.Empty).ToString();

                Query[OriginalQuery] = Value;


                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:GlobalProperty:Query", Query);
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:GlobalProperty", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:GlobalProperty");
            }
        }

        /// <summary>
        /// Writes the text of property FilterValue of the current queue into Query[OriginalQuery],
        /// or an empty string when it is unset.
        /// </summary>
        private static void QueueProperty(ref Dictionary<string, string> Query, string OriginalQuery, string FilterValue)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueProperty");

            try
            {
                Tracing.Webserver.LogDictionary(Level.Verbose, "QueueWebserver::HtmlParser:QueueProperty:Query", Query);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueProperty:OriginalQuery", OriginalQuery);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueProperty:FilterValue", FilterValue);

                // QueueID is read with the indexer, so this relies on GetPage dispatching here
                // only when QueueID is present.
                string Value = Queues.GetQueueProperty(Query["QueueID"], FilterValue, string.Empty).ToString();

                Query[OriginalQuery] = Value;


                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:QueueProperty:Query", Query);
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueProperty", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueProperty");
            }
        }

        /// <summary>
        /// Writes the text of property FilterValue of the current call, HTML-encoded, into
        /// Query[OriginalQuery]. Both QueueID and CallID are read with the indexer; GetPage checks
        /// both before dispatching here.
        /// </summary>
        private static void CallProperty(ref Dictionary<string, string> Query, string OriginalQuery, string FilterValue)
        {
            Tracing.Webserver.EnterThread(Level.Message, "CallWebSrv::HtmlParser:CallProperty");

            try
            {
                Tracing.Webserver.LogDictionary(Level.Verbose, "QueueWebserver::HtmlParser:CallProperty:Query", Query);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:CallProperty:OriginalQuery", OriginalQuery);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:CallProperty:FilterValue", FilterValue);

                string Value = Queues.GetCallProperty(Query["QueueID"], Query["CallID"], FilterValue, string.Empty).ToString();

                // The value is encoded here so that text such as '<' in a caller name appears
                // literally on the page. The final replacement in GetPage encodes only values
                // echoed unchanged from the request.
                Query[OriginalQuery] = HttpUtility.HtmlEncode(Value);


                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:CallProperty:Query", Query);
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:CallProperty", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "CallWebSrv::HtmlParser:CallProperty");
            }
        }

        /// <summary>
        /// Resolves the address in Query["UserName"] to PBX users and stores 'state,name' in
        /// Query["UserOrGroupState"]. The state is the best one found across all matches. The name
        /// is the user's name when exactly one user matched, and 'Ambiguous' otherwise.
        /// </summary>
        private static void UserOrGroupState(ref Dictionary<string, string> Query)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:UserOrGroupState");
            Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:UserOrGroupState:Query", Query);

            // This check runs before the try, so with a null handle the method returns without
            // writing UserOrGroupState and the placeholder stays in the page.
            if (CDSCache.PBXConfigCDS == null)
            {
                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:UserOrGroupState:Velvodex com object not initialized, exit function");
                return;
            }

            try
            {
                PBXDispatchCollection pbxUserObject = null;
                int result = 0;
                string resultUser = string.Empty;

                string userName;
                // A missing UserName is looked up as an empty address.
                if (!Query.TryGetValue("UserName", out userName))
                    userName = string.Empty;

                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:UserOrGroupState:Filer value", userName);

                // GetUserByAddress returns a collection that is cast to PBXDispatchCollection. Its
                // Count later decides whether the name is reported.
                pbxUserObject = (PBXDispatchCollection)CDSCache.PBXConfigCDS.GetUserByAddress(userName);

                foreach (PBXConfigUser u in pbxUserObject)
                {
                    Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:UserOrGroupState:Username", u.Name);
                    Tracing.Webserver.LogInt(Level.Message, "QueueWebserver::HtmlParser:UserOrGroupState:UserId", u.UserId);
                    Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:UserOrGroupState:State", u.State.ToString());

                    // Logged on always wins and sets 2. Alerting and speaking raise the result to
                    // 1 but never lower a 2. Unavailable and logged off keep whatever is there,
                    // starting from 0. Example: users alerting and then logged on give 2; logged
                    // off and then speaking give 1.
                    switch (u.State)
                    {
                        case UserState.UserStateUnavailable: result = (result > 0) ? result : 0; break;

                        case UserState.UserStateLoggedOff:   result = (result > 0) ? result : 0; break;

                        case UserState.UserStateLoggedOn: result = 2; break;

                        case UserState.UserStateAlerting: result = (result > 1) ? result : 1; break;

                        case UserState.UserStateSpeakingInternal: result = (result > 1) ? result : 1; break;

                        case UserState.UserStateSpeakingExternal: result = (result > 1) ? result : 1; break;
                    }

                    // Holds the last user visited. It is reported only when exactly one user
                    // matched.
                    resultUser = u.Name;
                }

                Tracing.Webserver.LogInt(Level.Message, "QueueWebserver::HtmlParser:UserOrGroupState:Return value", result);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:UserOrGroupState:Return value", resultUser);

                // No match gives '0,Ambiguous'. One free user named Agent gives '2,Agent'. Two
                // matches give, for example, '1,Ambiguous'.
                Query["UserOrGroupState"] = result + "," + (pbxUserObject.Count == 1 ? resultUser : "Ambiguous");

                 pbxUserObject = null;
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:UserOrGroupState", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:UserOrGroupState");
            }
        }

        /// <summary>
        /// Ties a page to an external report. It stores the tag's interval, size limit and split
        /// character for ReportName in Globals.ReportProperties, and asks the reporting service
        /// through the registry to run the report when the last request is older than the interval.
        /// It then always renders the report's current CSV file into Query[OriginalQuery] as a
        /// table, or a warning table when the file is missing or too large.
        /// </summary>
        private static void QueueReport(ref Dictionary<string, string> Query, string OriginalQuery, string ReportName)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:QueueReport");

            try
            {
                HtmlBuilder Table = new HtmlBuilder();
                // Defaults are an interval of 60 seconds, a size limit of 524288 bytes and ';' as
                // the split character. A failed TryGetValue sets its out value to null, so without
                // ReportDescription the Description is null; it is handled with ?? below.
                string Description = string.Empty, Interval = "60", SizeInBytes = "524288", SplitCharacter = ";";
                int Frequency = 60;
                long Size = 524288;
                bool ForceRun = false;

                Query.TryGetValue("ReportDescription", out Description);

                // int.Parse and long.Parse throw FormatException on a value that is present but
                // not numeric. The exception is logged, rethrown and finally handled by GetPage's
                // general catch.
                if (Query.TryGetValue("ReportInterval", out Interval))
                    Frequency = int.Parse(Interval);

                if (Query.TryGetValue("ReportSize", out SizeInBytes))
                    Size = long.Parse(SizeInBytes);

                // The split character may be a longer string. It is used as a string separator,
                // not a single char.
                if (!Query.TryGetValue("ReportSplitCharacter", out SplitCharacter))
                    SplitCharacter = ";";

                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Name", ReportName);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Description", Description);
                Tracing.Webserver.LogInt(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Interval", Frequency);
                Tracing.Webserver.LogLong(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Size", Size);
                Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Split character", SplitCharacter);


                // Properties are kept per report name across requests, in a dictionary that
                // ignores case, so LastRun survives while the tag's settings are refreshed on
                // every request.
                Dictionary<string, object> Properties = Globals.ReportProperties.ContainsKey(ReportName) ? Globals.ReportProperties[ReportName] : new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

                Properties["Interval"] = Frequency;
                Properties["Size"] = Size;
                Properties["SplitCharacter"] = SplitCharacter;

                // The settings are written back at once, even if no run is requested below.
                Globals.ReportProperties[ReportName] = Properties;

                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Parameters", Properties);

                // A run is requested when there is no LastRun yet or when more than Frequency
                // seconds have passed. Example: Frequency 60 and the last run 90 seconds ago give
                // true; 30 seconds ago gives false.
                ForceRun = Properties.ContainsKey("LastRun") ? DateTime.Now.Subtract((DateTime)Properties["LastRun"]).TotalSeconds > Frequency : true;

                if (ForceRun)
                {
                    Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Report scheduled for execution", ReportName);

                    using RegistryKey Reports = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Reporting Services\Reports");

                    // The using declarations dispose each registry key at the end of its enclosing
                    // block. A key that does not exist comes back as null.
                    if (Reports != null)
                    {
                        // Every report subkey is opened writable and matched on its Name value
                        // against ReportName, exactly and with case. Each match gets RunNow set to
                        // 1 as a DWORD and LastRun updated. If no key matches, LastRun stays
                        // unset, so the next request tries again.
                        foreach (string Key in Reports.GetSubKeyNames())
                        {
                            using RegistryKey Report = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Reporting Services\Reports\" + Key, true);

                            // Report can be null if the subkey disappears between listing and
                            // opening it; such a key is skipped.
                            if (Report == null || Report.GetValue("Name", string.Empty).ToString() != ReportName)
                                continue;

                            Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Report found and scheduled for execution", ReportName);

                            Report.SetValue("RunNow", 1, RegistryValueKind.DWord);

                            // LastRun is recorded only when a matching report key was flagged.
                            Properties["LastRun"] = DateTime.Now;

                            Globals.ReportProperties[ReportName] = Properties;
                        }
                    }
                    else
                    {
                        Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:QueueReport:Reporting services registry keys not found");
                    }
               }

                {
                    // This bare block runs on every call, whatever ForceRun decided, so the page
                    // always shows the latest file even when no new run was requested.
                    Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Parameters", Properties);

                    using RegistryKey Reporting = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\valdaNo\Reporting Services");

                    // The table first gets the name QueueReport. The error branches below rename
                    // it to Report.
                    Table.SetTableName("QueueReport", ref Query);

                    if (Reporting != null)
                    {
                        string ReportingPath = Reporting.GetValue("InstallPath", string.Empty).ToString();
                        // The CSV path is InstallPath\Reports\<name>.csv, where name is only the
                        // last segment of ReportDescription. Backslashes become slashes and
                        // Path.GetFileName drops everything up to the last one, so 'daily\sales'
                        // gives 'sales.csv'. A missing description gives '.csv'.
                        string FileName = Path.Combine(ReportingPath, @"Reports\" + Path.GetFileName((Description ?? string.Empty).Replace('\\', '/')) + ".csv");

                        // An empty InstallPath is treated like a missing file.
                        if (ReportingPath != string.Empty && File.Exists(FileName))
                        {
                            FileInfo fileInfo = new FileInfo(FileName);

                            // ReportDate holds the file's last write time in the default format,
                            // for use by a <%ReportDate%> placeholder.
                            Query["ReportDate"] = fileInfo.LastWriteTime.ToString();

                            // A file larger than the size limit is never read; the table shows two
                            // error rows instead.
                            if (fileInfo.Length > Size)
                            {
                                Tracing.Webserver.LogLong(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Reporting file exceeded max report size", fileInfo.Length);

                                Table.SetTableName("Report", ref Query);
                                Table.AddTableHeader("Error");
                                Table.RenderTableHeader();

                                Table.AddTableText("Error", "Error", "Report cannot be displayed. File size exceeded maximum report size.");
                                Table.RenderTableBodyLine();

                                Table.AddTableText("Error", "Error", "Change ReportSize parameter in html file to increase this value!");
                                Table.RenderTableBodyLine();
                            }
                            else
                            {
                                // The file is read with Encoding.Default and closed after the last
                                // line.
                                StreamReader fileReader = new StreamReader(FileName, Encoding.Default);
                                int columnIndex = 0;

                                // The first line is the header row. Its fields become headers
                                // keyed '0', '1' and so on, so body cells can be matched to
                                // columns by position. NUL characters are removed from every
                                // field.
                                if (!fileReader.EndOfStream)
                                {
                                    string fileString = fileReader.ReadLine();
                                    string[] headerValues = fileString.Split(new string[] { SplitCharacter }, StringSplitOptions.None);
                                    foreach (string value in headerValues)
                                        Table.AddTableHeader(columnIndex++.ToString(), value.Replace("\0", ""));

                                    Table.RenderTableHeader();
                                }

                                while (!fileReader.EndOfStream)
                                {
                                    // Each following line becomes one row, with fields keyed by
                                    // position from '0', the same keys the header used.
                                    string[] lineValues = fileReader.ReadLine().Split(new string[] { SplitCharacter }, StringSplitOptions.None);
                                    columnIndex = 0;

                                    foreach (string value in lineValues)
                                        Table.AddTableText(columnIndex++.ToString(), string.Empty, value.Replace("\0", ""));

                                    Table.RenderTableBodyLine();
                                }

                                fileReader.Close();
                                fileReader.Dispose();
                            }
                        }
                        else
                        {
                            Tracing.Webserver.LogString(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Reporting file not found", FileName);

                            // A missing file shows warning rows. This is the normal state until
                            // the reporting service has produced the file.
                            Table.SetTableName("Report", ref Query);
                            Table.AddTableHeader("Error");
                            Table.RenderTableHeader();

                            Table.AddTableText("Error", "Warning", "Report file '" + HttpUtility.HtmlEncode(FileName) + "' cannot be found.");
                            Table.RenderTableBodyLine();

                            Table.AddTableText("Error", "Warning", "Maybe report file has not been generated by reporting services yet. Waiting...");
                            Table.RenderTableBodyLine();
                        }
                    }
                    else
                    {
                        Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:QueueReport:Reporting install folder not found");
                    }

                    // Render runs on every path, including when the install key is missing, so the
                    // tag's key always gets at least an empty table.
                    Table.Render();

                    Query[OriginalQuery] = Table.Html;

                    Table.Dispose();

                    Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:QueueReport:Query", Query);
                 }
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:QueueReport", ex);
                throw;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:QueueReport");
            }
        }
        #endregion

        #region Public method
        
        /// <summary>
        /// Builds the finished page from template Page. Matches are the template's tags found by
        /// the caller. Query holds request values and receives every rendered fragment, and
        /// ParametersQuery holds the pass-through parameters that the builders trim. Returns the
        /// page with each &lt;%key%&gt; replaced by its Query value. Argument-null, null-reference,
        /// invalid-operation and application exceptions give an empty string instead; other
        /// exceptions give back the template as it stood.
        /// </summary>
        public string GetPage(string URL, string Page, MatchCollection Matches, ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            Tracing.Webserver.EnterThread(Level.Message, "QueueWebserver::HtmlParser:GetPage");

            try
            {
                string QueueID;
                string CallID;
                string Action;
                // A copy of the request parameters taken before any handler runs. In the final
                // replacement, a value is HTML-encoded only when its key and value still match
                // this copy, which means text echoed from the request. Generated HTML differs from
                // the copy and is inserted raw.
                Dictionary<string, string> RequestQuery = new Dictionary<string, string>(ParametersQuery);

                // QueueID and CallID stay null when absent. Several tags below use that null to
                // decide whether they can run.
                Query.TryGetValue("QueueID", out QueueID);
                Query.TryGetValue("CallID", out CallID);

                Query.TryGetValue("Action", out Action);

                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:GetPage:Tags", Query);
                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:GetPage:Parameters", ParametersQuery);
                Tracing.Webserver.LogVerbose("QueueWebserver::HtmlParser:GetPage:Checking for actions");

                // Actions run before any tag is rendered, so the tables already reflect the
                // change, and only at the Standard license or above.
                if (Action != null && License.Mode >= License.LicenseType.Standard)
                {
                    // Matching uses the lower-cased action, so 'CloseQueue' and 'closequeue' both
                    // work. Unknown actions are only logged.
                    switch (Action.ToLower())
                    {
                        case "pickup":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:Pickup action found");

                                // Pickup also needs QueueID, CallID and PickupDestination here,
                                // because PickupCall reads PickupDestination with the indexer.
                                if (QueueID != null && CallID != null && Query.ContainsKey("PickupDestination"))
                                {
                                    PickupCall(ref Query);
                                }

                                break;
                            }
                        case "cancel":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:Cancel call action found");

                                CancelCall(ref Query);
                                break;
                            }
                        case "top":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:Move top action found");

                                // Top, Up and Down all go to MoveCall, which reads the direction
                                // from the original, case-sensitive Action value.
                                MoveCall(ref Query);
                                break;
                            }
                        case "up":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:Move up action found");

                                MoveCall(ref Query);
                                break;
                            }
                        case "down":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:Move down action found");

                                MoveCall(ref Query) ;
                                break;
                            }
                        case "pickupabort":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:Pickup abort action found");

                                PickupAbort(ref Query);
                                break;
                            }
                        case "remove":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:Remove action found");

                                RemoveCall(ref Query);
                                break;
                            }
                        case "addusertogroup":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:AddUserToGroup action found");

                                AddUserToGroup(ref Query);
                                break;
                            }
                        case "removeuserfromgroup":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:RemoveUserFromGroup action found");

                                RemoveUserFromGroup(ref Query);
                                break;
                            }
                        case "addusertoallgroups":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:AddUserToAllGroups action found");

                                AddUserToAllGroups(ref Query);
                                break;
                            }
                        case "removeuserfromallgroups":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:RemoveUserFromAllGroups action found");

                                RemoveUserFromAllGroups(ref Query);
                                break;
                            }
                        case "openqueue":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:OpenQueue action found");

                                OpenQueue(ref Query);
                                break;
                            }
                        case "closequeue":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:CloseQueue action found");

                                CloseQueue(ref Query);
                                break;
                            }
                        case "setpostprocessingtime":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:SetPostProcessingTime action found");

                                SetPostProcessingTime(ref Query);
                                break;
                            }
                        case "clearpostprocessingtime":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:ClearPostProcessingTime action found");

                                ClearPostProcessingTime(ref Query);
                                break;
                            }
                        case "moveuser":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:MoveUser action found");

                                MoveUser(ref Query);
                                break;
                            }
                        case "setpersistentproperty":
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:SetPersistentProperty action found");

                                SetPersistentProperty(ref Query);
                                break;
                            }
                        default:
                            {
                                Tracing.Webserver.LogMessage("QueueWebserver::HtmlParser:GetPage:No action found");
                                break;
                            }
                    }
                }

                // Tags are handled in template order. The first matching branch in this chain
                // wins, so a tag name that starts with another tag's name must be tested before
                // the shorter one.
                foreach (Match RegexMatch in Matches)
                {
                    Tracing.Webserver.LogObject(Level.Verbose, "QueueWebserver::HtmlParser:GetPage:Parsing tag", RegexMatch);

                    // The 'parameter' group holds the tag name used for dispatch. Groups[1] of the
                    // same match is the key under which the result is stored, and therefore the
                    // placeholder that gets replaced.
                    string Tag = RegexMatch.Groups["parameter"].Value;

                    // Prefix tests ignore case. QueueList, QueueCallsList, QueueActiveCallsList,
                    // QueueAllCallsList and QueueAllActiveCallsList render under any license; the
                    // remaining data tags need Standard.
                    if (Tag.StartsWith("QueueList", StringComparison.OrdinalIgnoreCase))
                    {
                        QueueList(ref Query, ref ParametersQuery);
                    }
                    else if (Tag.StartsWith("QueueCallsList", StringComparison.OrdinalIgnoreCase))
                    {
                        QueueCallsList(URL, ref Query, ref ParametersQuery);
                    }
                    else if (Tag.StartsWith("QueueActiveCallsList", StringComparison.OrdinalIgnoreCase))
                    {
                        QueueActiveCallsList(ref Query, ref ParametersQuery);
                    }
                    else if (Tag.StartsWith("QueueLostCallsList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        // Lost, callback and member tags that fail the license test fall through
                        // the chain and leave their placeholders untouched.
                        QueueLostCallsList(URL, ref Query, ref ParametersQuery);
                    }
                    else if (Tag.StartsWith("QueueCallbackCallsList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        QueueCallbackCallsList(URL, ref Query, ref ParametersQuery);
                    }
                    else if (Tag.StartsWith("QueueAllCallsList", StringComparison.OrdinalIgnoreCase))
                    {
                        QueueAllCallsList(URL, ref Query, ref ParametersQuery);
                    }
                    else if (Tag.StartsWith("QueueAllActiveCallsList", StringComparison.OrdinalIgnoreCase))
                    {
                        QueueAllActiveCallsList(ref Query, ref ParametersQuery);
                    }
                    else if (Tag.StartsWith("QueueAllLostCallsList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        QueueAllLostCallsList(URL, ref Query, ref ParametersQuery);
                    }
                    else if (Tag.StartsWith("QueueAllCallbackCallsList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        QueueAllCallbackCallsList(URL, ref Query, ref ParametersQuery);
                    }
                    else if (Tag.StartsWith("UserOrGroup", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        UserOrGroupState(ref Query);
                    }
                    else if (Tag.StartsWith("QueueMembersLoggedOnList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        // The full tag text is matched again with a pattern specific to this tag
                        // to extract the group name. If it does not match, the tag is skipped and
                        // its placeholder stays.
                        Regex TagPattern = new Regex(Constants.Pattern_QueueMembersLoggedOnList_Group, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            QueueMembersLoggedOnOffList(ref Query, ref ParametersQuery, Globals.FilterType.LoggedOn, RegexMatch.Groups[1].Value, TagMatches[0].Groups["group"].Value);
                    }
                    else if (Tag.StartsWith("QueueMembersLoggedOffList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        Regex TagPattern = new Regex(Constants.Pattern_QueueMembersLoggedOffList_Group, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            QueueMembersLoggedOnOffList(ref Query, ref ParametersQuery, Globals.FilterType.LoggedOff, RegexMatch.Groups[1].Value, TagMatches[0].Groups["group"].Value);
                    }
                    else if (Tag.StartsWith("QueueMembersLoggedOnOffList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        Regex TagPattern = new Regex(Constants.Pattern_QueueMembersLoggedOnOffList_Group, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            QueueMembersLoggedOnOffList(ref Query, ref ParametersQuery, Globals.FilterType.LoggedOnAndOff, RegexMatch.Groups[1].Value, TagMatches[0].Groups["group"].Value);
                    }
                    else if (Tag.StartsWith("QueueMembersList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        Regex TagPattern = new Regex(Constants.Pattern_QueueMembersList_Group, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        // QueueMembersList passes FilterType.None to the same builder.
                        if (TagMatches.Count != 0)
                            QueueMembersLoggedOnOffList(ref Query, ref ParametersQuery, Globals.FilterType.None, RegexMatch.Groups[1].Value, TagMatches[0].Groups["group"].Value);
                    }
                    else if (Tag.StartsWith("QueueMembersLoggedOnCount", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        Regex TagPattern = new Regex(Constants.Pattern_QueueMembersLoggedOnCount_Group, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            QueueMembersLoggedOnOffCount(ref Query, Globals.FilterType.LoggedOn, RegexMatch.Groups[1].Value, TagMatches[0].Groups["group"].Value);
                    }
                    else if (Tag.StartsWith("QueueMembersLoggedOffCount", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        Regex TagPattern = new Regex(Constants.Pattern_QueueMembersLoggedOffCount_Group, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            QueueMembersLoggedOnOffCount(ref Query, Globals.FilterType.LoggedOff, RegexMatch.Groups[1].Value, TagMatches[0].Groups["group"].Value);
                    }
                    else if ((Tag.StartsWith("GlobalAllOutgoingCallsList:", StringComparison.OrdinalIgnoreCase) || Tag.StartsWith("GlobalAllOutgoingCallsList/Body:", StringComparison.OrdinalIgnoreCase)) && (License.Mode >= License.LicenseType.Standard))
                    {
                        // The colon forms carry a filter and are tested before the bare GlobalAll
                        // tags below, which they also start with. The type group selects Group,
                        // NoGroup, User or NoUser, ignoring case, and the value group is the group
                        // or user name. An unknown type renders nothing.
                        Regex TagPattern = new Regex(Constants.Pattern_GlobalAllOutgoingCallsList_Type, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        // A tag that does not fit the filter pattern moves straight on to the next
                        // tag.
                        if (TagMatches.Count == 0)
                            continue;

                        if (TagMatches[0].Groups["type"].Value.Equals("Group", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Outgoing, Globals.FilterType.Group, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("NoGroup", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Outgoing, Globals.FilterType.NoGroup, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("User", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Outgoing, Globals.FilterType.User, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("NoUser", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Outgoing, Globals.FilterType.NoUser, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);
                    }
                    else if ((Tag.StartsWith("GlobalAllIncomingCallsList:", StringComparison.OrdinalIgnoreCase) || Tag.StartsWith("GlobalAllIncomingCallsList/Body:", StringComparison.OrdinalIgnoreCase)) && (License.Mode >= License.LicenseType.Standard))
                    {
                        Regex TagPattern = new Regex(Constants.Pattern_GlobalAllIncomingCallsList_Type, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count == 0)
                            continue;

                        if (TagMatches[0].Groups["type"].Value.Equals("Group", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Incoming, Globals.FilterType.Group, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("NoGroup", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Incoming, Globals.FilterType.NoGroup, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("User", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Incoming, Globals.FilterType.User, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("NoUser", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Incoming, Globals.FilterType.NoUser, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);
                    }
                    else if ((Tag.StartsWith("GlobalAllInternalCallsList:", StringComparison.OrdinalIgnoreCase) || Tag.StartsWith("GlobalAllInternalCallsList/Body:", StringComparison.OrdinalIgnoreCase)) && (License.Mode >= License.LicenseType.Standard))
                    {
                        Regex TagPattern = new Regex(Constants.Pattern_GlobalAllInternalCallsList_Type, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count == 0)
                            continue;

                        if (TagMatches[0].Groups["type"].Value.Equals("Group", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Internal, Globals.FilterType.Group, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("NoGroup", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Internal, Globals.FilterType.NoGroup, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("User", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Internal, Globals.FilterType.User, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("NoUser", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.Internal, Globals.FilterType.NoUser, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);
                    }
                    else if ((Tag.StartsWith("GlobalAllCallsList:", StringComparison.OrdinalIgnoreCase) || Tag.StartsWith("GlobalAllCallsList/Body:", StringComparison.OrdinalIgnoreCase)) && (License.Mode >= License.LicenseType.Standard))
                    {
                        Regex TagPattern = new Regex(Constants.Pattern_GlobalAllCallsList_Type, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count == 0)
                            continue;

                        if (TagMatches[0].Groups["type"].Value.Equals("Group", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.All, Globals.FilterType.Group, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("NoGroup", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.All, Globals.FilterType.NoGroup, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("User", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.All, Globals.FilterType.User, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);

                        else if (TagMatches[0].Groups["type"].Value.Equals("NoUser", StringComparison.OrdinalIgnoreCase))
                            GlobalAllCallsList(ref Query, Globals.CallType.All, Globals.FilterType.NoUser, RegexMatch.Groups[1].Value, TagMatches[0].Groups["value"].Value);
                    }
                    else if (Tag.StartsWith("GlobalAllOutgoingCallsList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        // The bare forms list every call of the given type without filtering.
                        GlobalAllCallsList(ref Query, Globals.CallType.Outgoing, Globals.FilterType.None, RegexMatch.Groups[1].Value, string.Empty);
                    }
                    else if (Tag.StartsWith("GlobalAllIncomingCallsList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        GlobalAllCallsList(ref Query, Globals.CallType.Incoming, Globals.FilterType.None, RegexMatch.Groups[1].Value, string.Empty);
                    }
                    else if (Tag.StartsWith("GlobalAllInternalCallsList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        GlobalAllCallsList(ref Query, Globals.CallType.Internal, Globals.FilterType.None, RegexMatch.Groups[1].Value, string.Empty);
                    }
                    else if (Tag.StartsWith("GlobalAllCallsList", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        GlobalAllCallsList(ref Query, Globals.CallType.All, Globals.FilterType.None, RegexMatch.Groups[1].Value, string.Empty);
                    }
                    else if (Tag.StartsWith("Report", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        // The name group selects the report. The output key is the tag's own key.
                        Regex TagPattern = new Regex(Constants.Pattern_Report, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            QueueReport(ref Query, RegexMatch.Groups[1].Value, TagMatches[0].Groups["name"].Value);
                    }
                    else if (Tag.StartsWith("PersistentProperty", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        // The six captured properties feed PersistentProperty in order: data
                        // group, key, associated group, associated user, queue ID and call ID.
                        Regex TagPattern = new Regex(Constants.Pattern_PersistentProperty, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            PersistentProperty(ref Query, RegexMatch.Groups[1].Value, TagMatches[0].Groups["property1"].Value, TagMatches[0].Groups["property2"].Value, TagMatches[0].Groups["property3"].Value, TagMatches[0].Groups["property4"].Value, TagMatches[0].Groups["property5"].Value, TagMatches[0].Groups["property6"].Value);
                    }
                    else if (Tag.StartsWith("GlobalProperty", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard)
                    {
                        // The property group names the global property to show.
                        Regex TagPattern = new Regex(Constants.Pattern_GlobalProperty, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            GlobalProperty(ref Query, RegexMatch.Groups[1].Value, TagMatches[0].Groups["property"].Value);
                    }
                    else if (Tag.StartsWith("QueueProperty", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard && QueueID != null)
                    {
                        // QueueProperty tags are handled only when the request has a QueueID;
                        // otherwise the branch is not taken and later branches are tested instead.
                        Regex TagPattern = new Regex(Constants.Pattern_QueueProperty, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            QueueProperty(ref Query, RegexMatch.Groups[1].Value, TagMatches[0].Groups["property"].Value);
                    }
                    else if (Tag.StartsWith("CallProperty", StringComparison.OrdinalIgnoreCase) && License.Mode >= License.LicenseType.Standard && QueueID != null && CallID != null)
                    {
                        // CallProperty tags need both QueueID and CallID in the request.
                        Regex TagPattern = new Regex(Constants.Pattern_CallProperty, RegexOptions.IgnoreCase);
                        MatchCollection TagMatches = TagPattern.Matches(RegexMatch.Groups[0].Value);

                        if (TagMatches.Count != 0)
                            CallProperty(ref Query, RegexMatch.Groups[1].Value, TagMatches[0].Groups["property"].Value);
                     }
                    else if (Tag.Equals("ReloadValue", StringComparison.OrdinalIgnoreCase))
                    {
                        // These plain value tags need an exact name rather than a prefix, and each
                        // stores its value under a fixed key.
                        Query["ReloadValue"] = Globals.RefreshPageTimeout.ToString();
                    }
                    else if (Tag.Equals("Date", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["Date"] = DateTime.Now.ToLongDateString();
                    }
                    else if (Tag.Equals("Time", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["Time"] = DateTime.Now.ToShortTimeString();
                    }
                    else if (Tag.Equals("License", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["License"] = License.Mode.ToString();
                    }
                    else if (Tag.Equals("LicensedVersion", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["LicensedVersion"] = License.LicensedVersion.ToString();
                    }
                    else if (Tag.Equals("LicensedVersionType", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["LicensedVersionType"] = License.LicensedVersionType;
                    }
                    else if (Tag.Equals("LicensedKey", StringComparison.OrdinalIgnoreCase))
                    {
                        // Evaluation installations show the word 'Evaluation' instead of a key.
                        Query["LicensedKey"] = License.Mode == License.LicenseType.Evaluation ? "Evaluation" : License.LicensedKey;
                    }
                    else if (Tag.Equals("LicensedQueues", StringComparison.OrdinalIgnoreCase))
                    {
                        // A licensed queue count of 0 is shown as 'unlimited'.
                        Query["LicensedQueues"] = License.LicensedQueues == 0 ? "unlimited" : License.LicensedQueues.ToString();
                    }
                    else if (Tag.Equals("InstalledDate", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["InstalledDate"] = License.InstalledDate.ToString();
                    }
                    else if (Tag.Equals("ExpirationDate", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only evaluation installations show an expiry date; all others show
                        // 'never'.
                        Query["ExpirationDate"] = License.Mode == License.LicenseType.Evaluation ? License.ExpirationDate.ToString() : "never";
                    }
                    else if (Tag.Equals("Version", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["Version"] = License.InstalledProductVersion.ToString();
                    }
                    else if (Tag.Equals("VersionType", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["VersionType"] = License.InstalledVersionType;
                    }
                    else if (Tag.Equals("VolumeID", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["VolumeID"] = License.InstalledVolumeID;
                    }
                    else if (Tag.Equals("DNSServerName", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["DNSServerName"] = License.InstalledDNSServerName;
                    }
                    else if (Tag.Equals("Type", StringComparison.OrdinalIgnoreCase))
                    {
                        Query["Type"] = License.InstalledVersionType;
                    }
                }

                // Parameters are rebuilt after all tags, so <%Parameters%>, <%Parameters&%> and
                // <%Parameters?%> in the page reflect every removal made by the builders.
                BuildParameters(ref Query, ref ParametersQuery);

                Tracing.Webserver.LogDictionary(Level.Message, "QueueWebserver::HtmlParser:GetPage:Replacing tags in page", Query);

                // Every Query key becomes a <%key%> placeholder to replace. Keys without a
                // placeholder change nothing, and placeholders without a key stay as they are.
                foreach (KeyValuePair<string, string> RegexReplace in Query)
                {
                    string RequestValue;
                    // The encoding test compares against the copy taken at entry. For example, a
                    // request value Name='<b>' left untouched is shown as &lt;b&gt;, while a table
                    // stored under a tag key is inserted as HTML.
                    Page = Page.Replace("<%" + RegexReplace.Key + "%>", RequestQuery.TryGetValue(RegexReplace.Key, out RequestValue) && RequestValue == RegexReplace.Value ? HttpUtility.HtmlEncode(RegexReplace.Value) : RegexReplace.Value);
                }

                Tracing.Webserver.LogSource(Level.Verbose, "QueueWebserver::HtmlParser:GetPage:Page", Page, SourceId.Html);

                return Page;
            }
            catch (ApplicationException ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:GetPage", ex);
                // These exception types give an empty page rather than a half-built one.
                return string.Empty;
            }
            catch (NullReferenceException ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:GetPage", ex);
                return string.Empty;
            }
            catch (InvalidOperationException ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:GetPage", ex);
                return string.Empty;
            }
            catch (ArgumentNullException ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:GetPage", ex);
                return string.Empty;
            }
            catch (TypeInitializationException ex)
            {
                // Records the initialization failure so that the error report in QueueList shows
                // it on a later render.
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:GetPage", ex);

                Errors.AddError("ERR:00031", ex);

                // Page still holds the template here unless the failure came during replacement,
                // so placeholders may be visible.
                return Page;
            }
            catch (Exception ex)
            {
                Tracing.Webserver.LogException("QueueWebserver::HtmlParser:GetPage", ex);

                // Any other exception is also written to the Windows event log as a warning under
                // the application's product name, and added to Errors.
                EventLog.WriteEntry(Application.ProductName, ex.ToString(), EventLogEntryType.Warning, 0);

                Errors.AddError("ERR:00101", ex);

                return Page;
            }
            finally
            {
                Tracing.Webserver.LeaveThread(Level.Message, "QueueWebserver::HtmlParser:GetPage");
            }
        }

        /// <summary>
        /// Encodes ParametersQuery into three Query entries. Parameters holds key=value pairs
        /// joined by '&amp;'. Parameters&amp; has a leading '&amp;' for appending to a link that
        /// already has a query. Parameters? has a leading '?' for starting one. Example: Refresh=5
        /// and View='a b' give 'Refresh=5&amp;View=a+b', '&amp;Refresh=5&amp;View=a+b' and
        /// '?Refresh=5&amp;View=a+b'.
        /// </summary>
        private static void BuildParameters(ref Dictionary<string, string> Query, ref Dictionary<string, string> ParametersQuery)
        {
            List<string> Parameters = new List<string> ();

            foreach (KeyValuePair<string, string> parameter in ParametersQuery)
            {
                // Keys that are empty or only whitespace are skipped. Both key and value go
                // through EscapeParameter.
                if (parameter.Key.Trim() != string.Empty)
                    Parameters.Add(EscapeParameter(parameter.Key) + "=" + EscapeParameter(parameter.Value));
            }

            // Pair order follows the dictionary's enumeration order. An empty ParametersQuery
            // gives an empty string.
            Query["Parameters"] = string.Join("&", Parameters.ToArray());
            // Both prefixed forms are empty when there are no parameters, so a link never ends
            // with a bare '&' or '?'.
            Query["Parameters&"] = Query["Parameters"] != string.Empty ? "&" + Query["Parameters"] : string.Empty;
            Query["Parameters?"] = Query["Parameters"] != string.Empty ? "?" + Query["Parameters"] : string.Empty;
        }

        /// <summary>
        /// Percent-encodes a value for a query string while leaving readable characters alone. Null
        /// and empty values both return an empty string.
        /// </summary>
        private static string EscapeParameter(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value ?? string.Empty;

            // Every run of characters other than word characters and % + - . ~ = / : , is passed
            // through UrlEncode with UTF-8. Example: 'a b&c' becomes 'a+b%26c'. '50%' stays '50%'
            // because % is kept, so text that is already escaped is not escaped twice.
            return Regex.Replace(value, @"[^\w%+\-.~=/:,]+", m => HttpUtility.UrlEncode(m.Value, Encoding.UTF8));
        }

        /// <summary>
        /// Returns a link target encoded for an HTML attribute, falling back to defaultUrl when url
        /// is not usable.
        /// </summary>
        private static string LinkAttribute(string url, string defaultUrl)
        {
            Uri uri;

            if (url == null ||
                !Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out uri) ||
                (uri.IsAbsoluteUri
                    ? uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps
                    : url.Split('/', '?', '#')[0].Contains(":")))
                url = defaultUrl;

            // The chosen value, including the default, is attribute-encoded, so a quote or '&'
            // inside it cannot end the href attribute.
            return HttpUtility.HtmlAttributeEncode(url);
        }
        
        #endregion
    }
}
