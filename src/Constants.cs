using System.Text.RegularExpressions;
using System.Web;

namespace PriviTro
{
    /// <summary>
    /// These are pattern strings that callers turn into Regex objects, and callers read the named
    /// groups. "(/Body)*" also accepts repeats such as "/Body/Body", captured as group 1. In the
    /// General and Set patterns "^" inside a class is literal, so names cannot contain '^', '%',
    /// '&lt;' or '&gt;'. For example, "&lt;%Set Color=red%&gt;" gives key "Color" and value "red".
    /// </summary>
    public static class Constants
    {
        // general pattern
        public static string Pattern_General = "(?:[<]{1}[%]{1})(?<parameter>[^%^>^<]*)(?:[%]{1}[>]{1})";

        // set pattern; <%Set [Parameter]=[Value]%>
        public static string Pattern_Set = "(?:[<]{1}[%]{1})(?:Set )(?<key>[^=]*)(?:[=]{1})(?<value>[^=^%^>]*)(?:[%]{1}[>]{1})";
        // include pattern: <%Include:[File]%>
        public static string Pattern_Include = "<%Include:(?<file>.*)%>";
        // queue list pattern: <%QueueList%> or <%QueueList/Body%>
        public static string Pattern_QueueList = "<%QueueList(/Body)*%>";
        // queue calls list pattern: <%QueueCallsList%> or <%QueueCallsList/Body%>
        public static string Pattern_QueueCallsList = "<%QueueCallsList(/Body)*%>";
        // queue active calls list pattern: <%QueueActiveCallsList%> or <%QueueActiveCallsList/Body%>
        public static string Pattern_QueueActiveCallsList = "<%QueueActiveCallsList(/Body)*%>";
        // queue lost calls list pattern: <%QueueLostCallsList%> or <%QueueLostCallsList/Body%>
        public static string Pattern_QueueLostCallsList = "<%QueueLostCallsList(/Body)*%>";
        // queue call backs list pattern: <%QueueCallbackCallsList%> or <%QueueCallbackCallsList/Body%>
        public static string Pattern_QueueCallbackCallsList = "<%QueueCallbackCallsList(/Body)*%>";
        // all queue call backs list pattern: <%QueueAllCallbackCallsList%> or <%QueueAllCallbackCallsList/Body%>
        public static string Pattern_QueueAllCallbackCallsList = "<%QueueAllCallbackCallsList(/Body)*%>";
        // all queue calls list pattern: <%QueueAllCallsList%> or <%QueueAllCallsList/Body%>
        public static string Pattern_QueueAllCallsList = "<%QueueAllCallsList(/Body)*%>";
        // all queue active calls list pattern: <%QueueAllActiveCallsList%> or <%QueueAllActiveCallsList/Body%>
        public static string Pattern_QueueAllActiveCallsList = "<%QueueAllActiveCallsList(/Body)*%>";
        // all queue lost calls list pattern: <%QueueAllLostCallsList%> or <%QueueAllLostCallsList/Body%>
        public static string Pattern_QueueAllLostCallsList = "<%QueueAllLostCallsList(/Body)*%>";
        // queue members logged on list pattern: <%QueueMembersLoggedOnList%> or 
        // <%QueueMembersLoggedOnList/Body%> or <%QueueMembersLoggedOnList:[Group]%> or 
        // <%QueueMembersLoggedOnList/Body:[Group]%>
        public static string Pattern_QueueMembersLoggedOnList_Group = "<%QueueMembersLoggedOnList(/Body)*:(?<group>.*)%>";
        // queue members logged off list pattern: <%QueueMembersLoggedOffList%> or 
        // <%QueueMembersLoggedOffList/Body%> or <%QueueMembersLoggedOffList:[Group]%> or 
        // <%QueueMembersLoggedOffList/Body:[Group]%>
        public static string Pattern_QueueMembersLoggedOffList_Group = "<%QueueMembersLoggedOffList(/Body)*:(?<group>.*)%>";
        // queue members logged on/off group list pattern: <%QueueMembersLoggedOnOffList%> or 
        // <%QueueMembersLoggedOnOffList/Body%> or <%QueueMembersLoggedOnOffList:[Group]%> or 
        // <%QueueMembersLoggedOnOffList/Body:[Group]%>
        public static string Pattern_QueueMembersLoggedOnOffList_Group = "<%QueueMembersLoggedOnOffList(/Body)*:(?<group>.*)%>";
        // queue members logged group list pattern: <%QueueMembersList%> or <%QueueMembersList/Body%> 
        // or <%QueueMembersList:[Group]%> or <%QueueMembersList/Body:[Group]%>
        public static string Pattern_QueueMembersList_Group = "<%QueueMembersList(/Body)*:(?<group>.*)%>";
        // queue members logged on count pattern: <%QueueMembersLoggedOnCount%> or <%QueueMembersLoggedOnCount:[Group]%>
        public static string Pattern_QueueMembersLoggedOnCount_Group = "<%QueueMembersLoggedOnCount:(?<group>.*)%>";
        // queue members logged off count pattern: <%QueueMembersLoggedOffCount%> or <%QueueMembersLoggedOffCount:[Group]%>
        public static string Pattern_QueueMembersLoggedOffCount_Group = "<%QueueMembersLoggedOffCount:(?<group>.*)%>";
        // user or group state pattern: <%UserOrGroupState%>
        public static string Pattern_UserOrGroupState = "<%UserOrGroupState%>";
        // global all incoming calls list pattern: <%GlobalAllIncomingCallsList%> or <%GlobalAllIncomingCallsList/Body%> 
        // or <%GlobalAllIncomingCallsList:<type>:[Group]%> or <%GlobalAllIncomingCallsList/Body:<type>:[Group]%>
        public static string Pattern_GlobalAllIncomingCallsList = "<%GlobalAllIncomingCallsList(/Body)*%>";
        /// <summary>
        /// Colons split the same way as the outgoing pattern: the value is whatever follows the
        /// last colon.
        /// </summary>
        public static string Pattern_GlobalAllIncomingCallsList_Type = "<%GlobalAllIncomingCallsList(/Body)*:(?<type>.*):(?<value>.*)%>";
        // global all outgoing calls list pattern: <%GlobalAllOutgoingCallsList%> or <%GlobalAllOutgoingCallsList/Body%> 
        // or <%GlobalAllOutgoingCallsList:<type>:[value]%> or <%GlobalAllOutgoingCallsList/Body:<type>:[value]%>
        public static string Pattern_GlobalAllOutgoingCallsList = "<%GlobalAllOutgoingCallsList(/Body)*%>";
        /// <summary>
        /// The type group is greedy, so it runs up to the last colon.
        /// "&lt;%GlobalAllOutgoingCallsList:a:b:c%&gt;" gives type "a:b" and value "c".
        /// </summary>
        public static string Pattern_GlobalAllOutgoingCallsList_Type = "<%GlobalAllOutgoingCallsList(/Body)*:(?<type>.*):(?<value>.*)%>";
        // global all internal calls list pattern: <%GlobalAllInternalCallsList%> or 
        // <%GlobalAllInternalCallsList/Body%> or <%GlobalAllInternalCallsList:<type>:[value]%> or 
        // <%GlobalAllInternalCallsList/Body:<type>:[value]%>
        public static string Pattern_GlobalAllInternalCallsList = "<%GlobalAllInternalCallsList(/Body)*%>";
        /// <summary>
        /// Colons split the same way as the outgoing pattern: the value is whatever follows the
        /// last colon.
        /// </summary>
        public static string Pattern_GlobalAllInternalCallsList_Type = "<%GlobalAllInternalCallsList(/Body)*:(?<type>.*):(?<value>.*)%>";
        // global all calls list pattern: <%GlobalAllCallsList%> or 
        // <%GlobalAllCallsList/Body%> or <%GlobalAllCallsList:<type>:[value]%> or 
        // <%GlobalAllCallsList/Body:<type>:[value]%>
        public static string Pattern_GlobalAllCallsList = "<%GlobalAllCallsList(/Body)*%>";
        /// <summary>
        /// Colons split the same way as the outgoing pattern: the value is whatever follows the
        /// last colon.
        /// </summary>
        public static string Pattern_GlobalAllCallsList_Type = "<%GlobalAllCallsList(/Body)*:(?<type>.*):(?<value>.*)%>";
        // persistent property pattern: <%PersistentProperty:[Property1]:[Property2]:[Property3]:[Property4]:[Property5]:[Property6]%>
        public static string Pattern_PersistentProperty = "<%PersistentProperty:(?<property1>.*):(?<property2>.*):(?<property3>.*):(?<property4>.*):(?<property5>.*):(?<property6>.*)%>";
        // global property pattern: <%GlobalProperty:[Property]%>
        public static string Pattern_GlobalProperty = "<%GlobalProperty:(?<property>.*)%>";
        // queue property pattern: <%QueueProperty:[Property]%>
        public static string Pattern_QueueProperty = "<%QueueProperty:(?<property>.*)%>";
        // call property pattern: <%CallProperty:[Property]%>
        public static string Pattern_CallProperty = "<%CallProperty:(?<property>.*)%>";
        // report pattern: <%Report%>
        public static string Pattern_Report = "<%Report(/Body)*:(?<name>.*)%>";
    }
}
