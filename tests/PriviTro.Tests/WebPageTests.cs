/*
 * Checks the queue web pages end to end. Each test sets a licence mode and makes queues and calls
 * through Queues. It then fetches pages over HTTP and inspects the HTML, or posts the query a
 * button sends and checks the queue, group or global state that results. The constructor loads a
 * phone system with three users, three groups and four active calls for the member, call and state
 * pages to read. Table cuts one rendered list out of a page so an assertion covers only that list.
 * Page writes template files that Dispose deletes along with everything else listed in Created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using PbxStandIn;
using SWConfigDataClientLib;
using SWConfigDataClientLib.Proxies.Groups;
using SWConfigDataClientLib.Proxies.Users;
using Xunit;

namespace PriviTro.Tests
{
    /// <summary>
    /// The queue web pages, asked for through the web server that the start runs on port 81, as a
    /// browser and its buttons ask for them; HtmlParser fills the templates in src/Html.
    /// </summary>
    public class WebPageTests : IDisposable
    {
        /// <summary>
        /// These are the files a test wrote. Each path is added before its file is written, and
        /// Dispose deletes them all.
        /// </summary>
        private readonly List<string> Created = new List<string>();

        /// <summary>
        /// The users' states are those the other tests give them: CachedUserStates keeps a
        /// user's state for two seconds across tests.
        /// </summary>
        public WebPageTests()
        {
            Harness.Start();
            // The three groups give the member page its cases: a group with one logged-on and one
            // logged-off user, a "(logged off)" group, and a group with all three users. Calls 1
            // to 4 are an incoming call, an outgoing trunk call, an internal alerting call and an
            // incoming call to a number outside the first group.
            Harness.LoadPbx("<Pbx><GlobalConfig DefaultLocationID='1'/>" +
                "<User Name='alice' Id='1' State='UserStateLoggedOn'><Number>201</Number></User>" +
                "<User Name='bob' Id='2' State='UserStateLoggedOn'><Number>202</Number></User>" +
                "<User Name='carol' Id='3' State='UserStateLoggedOff'><Number>203</Number></User>" +
                "<Group Name='Hotline' Id='10'><Number>300</Number><Member User='alice' Position='1'/><Member User='carol' Position='2'/></Group>" +
                "<Group Name='Hotline (logged off)' Id='11'><Member User='bob' Position='0'/></Group>" +
                "<Group Name='Hotline (sorted)' Id='12'><Member User='alice' Position='0'/><Member User='bob' Position='1'/><Member User='carol' Position='2'/></Group>" +
                "<ActiveCall CallID='1' CallStatus='Connected' OriginationNumber='0301234' OriginationName='Extern' OriginationDeviceName='trunk' CalledNumber='201' CalledName='alice' DestinationNumber='201' DestinationName='alice'/>" +
                "<ActiveCall CallID='2' CallStatus='Connected' OriginationNumber='202' OriginationName='bob' CalledNumber='0409876' DestinationNumber='0409876' DestinationDeviceName='trunk'/>" +
                "<ActiveCall CallID='3' CallStatus='Alerting' OriginationNumber='201' OriginationName='alice' CalledNumber='203' CalledName='carol' DestinationNumber='203' DestinationName='carol'/>" +
                "<ActiveCall CallID='4' CallStatus='Connected' OriginationNumber='0305555' OriginationName='Other' OriginationDeviceName='trunk' CalledNumber='202' CalledName='bob' DestinationNumber='202' DestinationName='bob'/></Pbx>");
        }

        public void Dispose()
        {
            foreach (string path in Created)
                File.Delete(path);
            // This resets the shared licence mode for the next test.
            License.Mode = License.LicenseType.Invalid;
        }

        private static string Get(string path)
        {
            // DownloadString throws a WebException on an error status, and the missing-page check
            // below relies on that.
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                return client.DownloadString("http://localhost:" + Webserver.Port + path);
        }

        /// <summary>What a button's Ajax.Request does: a POST of "?Action=..." to its page.</summary>
        private static void Post(string path)
        {
            using (WebClient client = new WebClient { Encoding = Encoding.UTF8 })
                client.UploadString("http://localhost:" + Webserver.Port + path, string.Empty);
        }

        /// <summary>The table that HtmlBuilder renders under the given id.</summary>
        private static string Table(string page, string id)
        {
            // This finds the element carrying the id, then cuts up to the first </table> that is
            // not directly followed by </td>. If the id is missing, the assertion fails with the
            // id as its message.
            int start = page.IndexOf("id=\"" + id + "\"");
            Assert.True(start >= 0, id);
            // The cells' own small tables close with "</table></td>".
            return page.Substring(start, Regex.Match(page.Substring(start), "</table>(?!</td>)").Index);
        }

        /// <summary>A page of its own in the program's Html folder, as a user writes one.</summary>
        private string Page(string text)
        {
            // A GUID name keeps each test's pages apart. The path is recorded before writing so
            // that Dispose removes it.
            string name = Guid.NewGuid().ToString("N") + ".html";
            Created.Add(Path.Combine(Application.StartupPath, @"Html\" + name));
            File.WriteAllText(Created[Created.Count - 1], text);
            return "/" + name;
        }

        private static string NewQueue(string name, params string[] calls)
        {
            string queue = Guid.NewGuid().ToString("N");
            // The queue holds up to ten calls, each with priority 2 and a CallerName of "Caller "
            // plus its id, which the pages show.
            Assert.Equal(RESULT.Created, Queues.CreateQueue(queue, name, 10));
            foreach (string call in calls)
            {
                Queues.AddCallToQueue(queue, call, "2");
                Queues.SetCallProperty(queue, call, "CallerName", "Caller " + call);
            }
            return queue;
        }

        private static List<string> Members(string group)
        {
            // Each member's UserID is looked up among the users the filter returns, and the names
            // are sorted so assertions don't depend on membership order.
            GroupEnum groups = new LibManager().GetGroupEnum();
            groups.ExecuteNameFilter(group, null);
            UserEnum users = new LibManager().GetUserEnum();
            users.ExecuteNameFilter("%", null);
            return groups.PrimaryCollection.GetEntryFromLocalCollectionByName(group).MembershipEntryCollection.Select(m => users.PrimaryCollection.First(u => u.UserID == m.UserID).Name).OrderBy(n => n).ToList();
        }

        [Fact]
        public void QueueListShowsTheQueuesAndOpensAndClosesThem()
        {
            License.Mode = License.LicenseType.Standard;
            string queue = NewQueue("Sales", "1");

            string page = Get("/QueueList.html");
            // The queue link carries the queue's id and name. The count cell shows calls over
            // size, here 1/10.
            Assert.Contains("<a href=\"/QueueCalls.html?QueueID=" + queue + "&QueueName=Sales\">Sales</a>", page);
            Assert.Contains("<td class=\"List\">1/10</td>", page);
            Assert.Contains("<a href=\"#\" onclick=\"new Ajax.Request('?Action=CloseQueue&QueueID=" + queue + "', { asynchronous:true });return false;\" title=\"Close Queue\"><img src=\"QueueClose.gif\"", page);
            Assert.Contains("ERR:00013", Table(page, "QueueErrors"));
            // Other files are served as they are.
            Assert.Contains("<script type=\"text/javascript\" src=\"/Ajax.js\"></script>", page);
            Assert.Equal(File.ReadAllText(Path.Combine(Application.StartupPath, @"Html\Ajax.js")), Get("/Ajax.js"));
            // An unknown page answers with 404, which reaches the test as a WebException carrying
            // the response.
            WebException missing = Assert.Throws<WebException>(() => Get("/Missing.html"));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);

            // Posting the button's query closes the queue at once, and the list then adds the
            // closed status to its name.
            Post("/QueueList.html?Action=CloseQueue&QueueID=" + queue);
            Assert.Equal("Closed", Queues.GetQueueProperty(queue, "State", ""));
            Assert.Contains("Sales (" + Language.StatusQueueClosed + ")</a>", Get("/QueueList.html"));
            Post("/QueueList.html?Action=OpenQueue&QueueID=" + queue);
            Assert.Equal("Open", Queues.GetQueueProperty(queue, "State", ""));
        }

        [Fact]
        public void QueueCallsPagesListWaitingActiveLostAndCallbackCalls()
        {
            License.Mode = License.LicenseType.Standard;
            // Three of the five calls are moved out of the waiting list by their status, so each
            // list on the page holds a known subset.
            string queue = NewQueue("Sales", "w1", "w2", "a", "l", "c");
            Queues.SetCallProperty(queue, "a", "Status", "Connected");
            Queues.SetCallProperty(queue, "l", "Status", "Lost");
            Queues.SetCallProperty(queue, "c", "Status", "Callback");

            // The PickupDestination given in the request is carried into every button's query and
            // into the link back to the list.
            string page = Get("/QueueCalls.html?QueueID=" + queue + "&PickupDestination=201");
            string waiting = Table(page, "QueueCallsList");
            Assert.Contains("id=\"w1\"", waiting);
            Assert.Contains("'?Action=Down&QueueID=" + queue + "&CallID=w1&PickupDestination=201'", waiting);
            Assert.Contains("'?Action=Pickup&QueueID=" + queue + "&CallID=w2&PickupDestination=201'", waiting);
            Assert.Contains("'?Action=Cancel&QueueID=" + queue + "&CallID=w2&PickupDestination=201'", waiting);
            Assert.DoesNotContain("Caller a", waiting);
            Assert.Contains("Caller a", Table(page, "QueueActiveCallsList"));
            Assert.Contains("'?Action=Remove&QueueID=" + queue + "&CallID=l&PickupDestination=201'", Table(page, "QueueLostCallsList"));
            Assert.Contains("'?Action=Remove&QueueID=" + queue + "&CallID=c&PickupDestination=201'", Table(page, "QueueCallbackCallsList"));
            Assert.Contains("<a href=\"/QueueList.html?PickupDestination=201\">", page);

            // The all-calls page lists every queue, and the fresh GUID id shows that this test's
            // queue is among them.
            page = Get("/QueueAllCalls.html");
            Assert.Contains(queue, Table(page, "QueueAllCallsList"));
            Assert.Contains("Caller w2", Table(page, "QueueAllCallsList"));
            Assert.Contains("Caller a", Table(page, "QueueAllActiveCallsList"));
            Assert.Contains("Caller l", Table(page, "QueueAllLostCallsList"));
            Assert.Contains("Caller c", Table(page, "QueueAllCallbackCallsList"));
        }

        [Fact]
        public void QueueCallsButtonsMovePickUpCancelAndRemoveCalls()
        {
            License.Mode = License.LicenseType.Standard;
            string queue = NewQueue("Sales", "1", "2", "3", "c");
            Queues.SetCallProperty(queue, "c", "Status", "Callback");
            string page = "/QueueCalls.html?QueueID=" + queue;

            // Starting from 1, 2, 3: Top on call 3 gives 3, 1, 2; Up on call 2 gives 3, 2, 1; Down
            // on call 3 gives 2, 3, 1.
            Post(page + "&Action=Top&CallID=3");
            Post(page + "&Action=Up&CallID=2");
            Post(page + "&Action=Down&CallID=3");
            Assert.Equal(new List<string> { "2", "3", "1" }, Queues.GetCallIDs(queue, Globals.QueueCallType.Queued));

            Post(page + "&Action=Pickup&CallID=1&PickupDestination=205");
            Assert.Equal("205", Queues.GetCallProperty(queue, "1", "PickupDestination", ""));
            // While a pickup is pending, the page offers PickupAbort for that call.
            Assert.Contains("'?Action=PickupAbort&QueueID=" + queue + "&CallID=1&PickupDestination=205'", Get(page + "&PickupDestination=205"));
            Post(page + "&Action=PickupAbort&CallID=1");
            Assert.Equal("", Queues.GetCallProperty(queue, "1", "PickupDestination", ""));
            // A user name given as destination is turned into that user's number, 201.
            Post(page + "&Action=Pickup&CallID=2&PickupDestination=alice");
            Assert.Equal("201", Queues.GetCallProperty(queue, "2", "PickupDestination", ""));

            // Cancel keeps the call in the queue and only marks it Aborting.
            Post(page + "&Action=Cancel&CallID=3");
            Assert.Equal("Aborting", Queues.GetCallProperty(queue, "3", "Status", ""));
            Post(page + "&Action=Remove&CallID=c");
            Assert.Empty(Queues.GetCallIDs(queue, Globals.QueueCallType.Callback));
        }

        [Fact]
        public void MembersPageLogsMembersOnAndOff()
        {
            License.Mode = License.LicenseType.Standard;

            string page = Get("/QueueMembers.html");
            Assert.Contains("Logged on: 2, logged off: 1", page);
            // A user logged off at the phone still appears in the logged-on list as long as it is
            // a logged-on group member.
            Assert.Contains("id=\"carol\"", Table(page, "QueueMembersLoggedOnList"));
            Assert.Contains("'?Action=AddUserToGroup&UserName=bob&GroupName=Hotline&MinMembers=0&MaxMembers=0&Logging=0'", Table(page, "QueueMembersLoggedOffList"));
            Assert.Contains("return false;\" title=\"" + Language.ActionSetUserActive + "\">", page);
            // The log-on button keeps the group's maximum: Hotline has its two members.
            string logOn = Regex.Match(Get("/QueueMembers.html?QueueMembersMax:Hotline=2"), "'(\\?Action=AddUserToGroup[^']*)'").Groups[1].Value;
            Assert.Contains("&MaxMembers=2&", logOn);
            // The group is already at its maximum of two, so this log-on leaves the members
            // unchanged.
            Post("/QueueMembers.html" + logOn);
            Assert.Equal(new List<string> { "alice", "carol" }, Members("Hotline"));

            // Without MaxMembers, the same log-on adds the member.
            Post("/QueueMembers.html?Action=AddUserToGroup&UserName=bob&GroupName=Hotline&MinMembers=0&Logging=0");
            Assert.Equal(new List<string> { "alice", "bob", "carol" }, Members("Hotline"));
            Post("/QueueMembers.html?Action=RemoveUserFromGroup&UserName=alice&GroupName=Hotline&MinMembers=0&Logging=0");
            Assert.Contains("Logged on: 2, logged off: 1", Get("/QueueMembers.html"));
            // Logging a member off Hotline moves it into the "(logged off)" group.
            Assert.Equal(new List<string> { "alice" }, Members("Hotline (logged off)"));

            string folder = Path.Combine(Application.StartupPath, @"Config\Logon groups");
            Directory.CreateDirectory(folder);
            Created.Add(Path.Combine(folder, "carol.ini"));
            // Created[0] is this file because the test wrote no page before it. Its entries name
            // the groups to which the all-groups actions below log the user off and back on.
            File.WriteAllText(Created[0], "[GroupSet1]\r\nState=LoggedOn\r\nHotline=LoggedOn\r\n");
            Post("/QueueMembers.html?Action=RemoveUserFromAllGroups&UserName=carol");
            Assert.Equal(new List<string> { "bob" }, Members("Hotline"));
            Post("/QueueMembers.html?Action=AddUserToAllGroups&UserName=carol");
            Assert.Equal(new List<string> { "bob", "carol" }, Members("Hotline"));

            // 90 s is stored as a per-user global property. The page shows the time left as
            // minutes and seconds, from 1:00 to 1:29 depending on how much time has passed.
            Post("/QueueMembers.html?Action=SetPostProcessingTime&UserName=bob&PostProcessingTime=90");
            Assert.Equal(90, Global.GetGlobalProperty("GroupDelivery:PostProcessingTime:bob", 0));
            Assert.Matches("<td class=\"List\">1:[0-2][0-9]</td>", Get("/QueueMembers.html"));
            Post("/QueueMembers.html?Action=SetPostProcessingTime&UserName=bob&PostProcessingTime=4500");
            // 4500 s is 75 minutes, so the page shows 74 or 75 followed by the seconds.
            Assert.Matches("<td class=\"List\">7[45]:[0-5][0-9]</td>", Get("/QueueMembers.html"));
            Post("/QueueMembers.html?Action=ClearPostProcessingTime&UserName=bob");
            // Clearing stores 0 rather than removing the property, which the -1 default would
            // otherwise reveal.
            Assert.Equal(0, Global.GetGlobalProperty("GroupDelivery:PostProcessingTime:bob", -1));
        }

        [Fact]
        public void ActiveCallsPageListsThePhoneSystemsCalls()
        {
            License.Mode = License.LicenseType.Standard;
            // This refreshes the cached active calls now instead of waiting for a housekeeping
            // pass.
            CachedCalls.UpdateActiveCalls();

            string page = Get("/GlobalAllCalls.html");
            // Each count is that of the list under it: all incoming calls, not the group's.
            Assert.Contains("Incoming (2)", page);
            Assert.Contains("Outgoing (1)", page);
            Assert.Contains("Internal (1)", page);
            string all = Table(page, "GlobalAllCallsList");
            // An external party is shown by name with its number as a callto link in brackets. A
            // number without a name is shown as the link alone.
            Assert.Contains("Extern <a href=\"callto:0301234\">(0301234)</a>", all);
            Assert.Contains("<a href=\"callto:0409876\">0409876</a>", all);
            Assert.Contains("carol <a href=\"callto:203\">(203)</a>", all);
            Assert.Contains("Extern", Table(page, "GlobalAllIncomingCallsList"));
            Assert.Contains("0409876", Table(page, "GlobalAllOutgoingCallsList"));
            Assert.DoesNotContain("Extern", Table(page, "GlobalAllOutgoingCallsList"));
            Assert.Contains("carol", Table(page, "GlobalAllInternalCallsList"));
            // Lists whose id ends in :Group: or :User: plus a name hold only that group's or that
            // user's calls. The Hotline list leaves out call 4, which goes to a user outside the
            // group.
            Assert.Contains("Extern", Table(page, "GlobalAllIncomingCallsList:Group:Hotline"));
            Assert.DoesNotContain("Other", Table(page, "GlobalAllIncomingCallsList:Group:Hotline"));
            string alice = Table(page, "GlobalAllCallsList:User:alice");
            Assert.Contains("Extern", alice);
            Assert.Contains("carol", alice);
            // The user's list holds calls 1 and 3, in which that user takes part, but not call 2.
            Assert.DoesNotContain("0409876", alice);
        }

        [Fact]
        public void PropertyTagsShowTheGlobalQueueCallAndPersistentProperties()
        {
            License.Mode = License.LicenseType.Professional;
            string queue = NewQueue("Sales", "1", "2");
            Queues.SetCallProperty(queue, "1", "CallerNumber", "0301234");
            Queues.SetCallProperty(queue, "1", "Tag", "VIP");
            Queues.SetCallProperty(queue, "2", "CallerName", "Smith & Co <Sales>");
            // Global properties are shown on the start page through property tags, and one that
            // was never set renders empty.
            Global.SetGlobalProperty("Notice", "Lunch at noon");

            string page = Get("/");
            Assert.Contains("Notice: Lunch at noon", page);
            Assert.Contains("Board: </p>", page);
            // The queue's page names its queue also when the query doesn't, as from the details page.
            Assert.Contains("Queue Sales (" + queue + "): Open</h1>", Get("/QueueCalls.html?QueueID=" + queue));
            page = Get("/QueueCallDetails.html?QueueID=" + queue + "&CallID=1");
            // The caller cell combines CallerName and CallerNumber.
            Assert.Contains("<td>Caller 1 0301234</td>", page);
            Assert.Contains("<td>VIP</td>", page);
            // Names and request values are shown as text.
            Assert.Contains("<td>Smith &amp; Co &lt;Sales&gt; </td>", Get("/QueueCallDetails.html?QueueID=" + queue + "&CallID=2"));
            Assert.Contains(">Smith &amp; Co &lt;Sales&gt;</td>", Table(Get("/QueueCalls.html?QueueID=" + queue), "QueueCallsList"));
            // Request values are HTML-encoded as well, with the apostrophe written as &#39;.
            Assert.Contains("<p>Tom&#39;s</p>", Get(Page("<p><%QueueName%></p>") + "?QueueName=Tom's"));
        }

        [Fact]
        public void UserOrGroupStateAnswersARemoteQueueController()
        {
            License.Mode = License.LicenseType.Standard;

            Assert.Equal("2,alice", Get("/UserOrGroupState?UserName=alice"));
            Assert.Equal("0,carol", Get("/UserOrGroupState?UserName=203"));
            Assert.Equal("2,Ambiguous", Get("/UserOrGroupState?UserName=Hotline"));
        }

        [Fact]
        public void ReportPageShowsTheReportFileAsATable()
        {
            License.Mode = License.LicenseType.Standard;
            // The report file goes into the Reports subfolder of a new temporary folder, which the
            // registry value below names as InstallPath.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "Reports"));
            File.WriteAllText(Path.Combine(folder, @"Reports\QueueReport.csv"), "Queue;Calls\r\nSales;12\r\n");
            try
            {
                // Without Reporting Services the page shows its table, empty.
                Assert.Contains("id=\"QueueReport\"", Get("/Report.html"));
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\valdaNo\Reporting Services"))
                    key.SetValue("InstallPath", folder);

                string report = Table(Get("/Report.html"), "QueueReport");
                Assert.Contains(">Queue</td>", report);
                Assert.Contains(">Sales</td>", report);
                Assert.Contains(">12</td>", report);
                // A description with a folder names the report of the reports folder.
                string page = Page("<%Report:QueueReport%>");
                Assert.Contains(">Sales</td>", Table(Get(page + "?ReportDescription=Archive/QueueReport"), "QueueReport"));
                // A missing report shows an error naming its path, with the apostrophe encoded.
                Assert.Contains(@"Reports\Tom&#39;s.csv' cannot be found.", Get(page + "?ReportDescription=Tom's"));
            }
            finally
            {
                // The registry key and the folder are removed even when an assertion fails.
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\valdaNo\Reporting Services", false);
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void CellTitlesStayOnTheirCells()
        {
            using (HtmlBuilder table = new HtmlBuilder())
            {
                table.SetTableName("Titles");
                table.AddTableHeader("A");
                table.AddTableHeader("B");
                table.AddTableHeader("C");
                table.RenderTableHeader();
                // Only cells A and B are given a title. B's title must sit on B's own cell, and C,
                // added without a title, must get none.
                table.AddTableText("A", "ColorSetDefault", string.Empty, "x", string.Empty, "First");
                table.AddTableText("B", string.Empty, string.Empty, "y", string.Empty, "Second");
                table.AddTableText("C", string.Empty, "z");
                table.RenderTableBodyLine();
                table.Render();

                Assert.Contains("<td class=\"List\" title=\"Second\">y</td>", table.Html);
                Assert.Contains("<td class=\"List\">z</td>", table.Html);
            }
        }

        [Fact]
        public void LicencePageShowsTheInvalidLicence()
        {
            License.Mode = License.LicenseType.Invalid;

            string page = Get("/License.html");
            Assert.Contains("<td>Licence</td><td>Invalid</td>", page);
            // Every template tag is filled in even with an invalid licence.
            Assert.DoesNotContain("<%", page);
        }

        [Fact]
        public void ActionsAndListsNeedARunningLicence()
        {
            string queue = NewQueue("Sales", "1");
            Queues.SetCallProperty(queue, "1", "Status", "Lost");

            // In Expired mode the close button does nothing and the list tags stay unreplaced.
            // Switching to Standard makes both work for the same queue.
            License.Mode = License.LicenseType.Expired;
            Post("/QueueList.html?Action=CloseQueue&QueueID=" + queue);
            Assert.Equal("Open", Queues.GetQueueProperty(queue, "State", "Open"));
            Assert.Contains("<%QueueLostCallsList%>", Get("/QueueCalls.html?QueueID=" + queue));

            License.Mode = License.LicenseType.Standard;
            Assert.Contains("Caller 1", Table(Get("/QueueCalls.html?QueueID=" + queue), "QueueLostCallsList"));
            Post("/QueueList.html?Action=CloseQueue&QueueID=" + queue);
            Assert.Equal("Closed", Queues.GetQueueProperty(queue, "State", ""));
        }
    }
}
