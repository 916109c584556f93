/*
 * Exposes a queue of calls as an ASMX SOAP web service by forwarding each web method to the static
 * Queues, Global or License members. Service keeps no fields, and ASMX builds a new instance per
 * request, so all queue, call and global property state lives behind those members. Every method
 * logs an enter/leave pair through SmartInspect's SiAuto.Main session and then delegates,
 * returning the RESULT, object or list it receives unchanged. No argument is checked here, so any
 * validation and its RESULT codes come from Queues and Global.
 */
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using PriviTro;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class Service : WebService
{
    /// <summary>
    /// Runs once per incoming request because ASMX creates a fresh Service for each call, so this
    /// trace pair appears alongside every method's own pair in the log.
    /// </summary>
    public Service()
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::Service:Constructor");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::Service:Constructor");
    }

    [WebMethod]
    public string GetLicense()
    {
        // Both EnterMethod and LeaveMethod run before the real work, so in a trace they mark only
        // that the request arrived, not how long it took or whether it failed.
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetLicense");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetLicense");
        // Maps the license enum to the text sent to the client; changing these strings changes
        // what callers compare against.
        switch (License.Mode)
        {
            case License.LicenseType.Professional:   return "Professional";
            case License.LicenseType.Standard:       return "Standard";
            // Any Mode other than Professional or Standard, including enum members added later, is
            // reported as "Invalid".
            default:                                 return "Invalid";
        }
    }

    [WebMethod]
    public RESULT CreateQueue(string QueueID, string QueueName, int QueueSize)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:CreateQueue");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:CreateQueue");
        // QueueID, QueueName and QueueSize go through untouched, so a null ID or a zero or
        // negative size reaches Queues.CreateQueue as sent.
        return Queues.CreateQueue(QueueID, QueueName, QueueSize);
    }

    [WebMethod]
    public RESULT DeleteQueue(string QueueID)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:DeleteQueue");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:DeleteQueue");
        return Queues.DeleteQueue(QueueID);
    }

    [WebMethod]
    public RESULT AddCallToQueue(string QueueID, string CallID, int Position)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:AddCallToQueue");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:AddCallToQueue");
        return Queues.AddCallToQueue(QueueID, CallID, Position);
    }

    [WebMethod]
    public RESULT RemoveCallFromQueue(string QueueID, string CallID)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:RemoveCallFromQueue");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:RemoveCallFromQueue");
        return Queues.RemoveCallFromQueue(QueueID, CallID);
    }

    [WebMethod]
    public RESULT GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetQueueAttributes");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetQueueAttributes");
        // The three ref parameters are filled by Queues.GetQueueAttributes and, being ref over
        // SOAP, travel back to the client in the response next to the RESULT; their incoming
        // values are whatever the client sent.
        return Queues.GetQueueAttributes(QueueID, ref QueueName, ref QueueSize, ref ActQueueSize);
    }

    [WebMethod]
    public RESULT SetQueueAttributes(string QueueID, string QueueName, int QueueSize)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:SetQueueAttributes");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:SetQueueAttributes");
        return Queues.SetQueueAttributes(QueueID, QueueName, QueueSize);
    }

    [WebMethod]
    public object GetCallProperty(string QueueID, string CallID, string PropertyName, object DefaultValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetCallProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetCallProperty");
        // DefaultValue is handed to Queues unchanged and the object that call returns goes
        // straight back to the client, so its type must be serializable by the ASMX XML
        // serializer.
        return Queues.GetCallProperty(QueueID, CallID, PropertyName, DefaultValue);
    }

    [WebMethod]
    public RESULT SetCallProperty(string QueueID, string CallID, string PropertyName, object PropertyValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:SetCallProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:SetCallProperty");
        // PropertyValue arrives as an untyped object deserialized from the SOAP request and is
        // stored through Queues without conversion here.
        return Queues.SetCallProperty(QueueID, CallID, PropertyName, PropertyValue);
    }

    [WebMethod]
    public object GetQueueProperty(string QueueID, string PropertyName, object DefaultValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetQueueProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetQueueProperty");
        return Queues.GetQueueProperty(QueueID, PropertyName, DefaultValue);
    }

    [WebMethod]
    public RESULT SetQueueProperty(string QueueID, string PropertyName, object PropertyValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:SetQueueProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:SetQueueProperty");
        return Queues.SetQueueProperty(QueueID, PropertyName, PropertyValue);
    }

    [WebMethod]
    public object GetGlobalProperty(string PropertyName, object DefaultValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetGlobalProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetGlobalProperty");
        // Global properties bypass Queues entirely and are read through Global, so they are not
        // tied to any QueueID.
        return Global.GetGlobalProperty(PropertyName, DefaultValue);
    }

    [WebMethod]
    public RESULT SetGlobalProperty(string PropertyName, object PropertyValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:SetGlobalProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:SetGlobalProperty");
        return Global.SetGlobalProperty(PropertyName, PropertyValue);
    }

    [WebMethod]
    public List<string> GetAllQueueIDs()
    {
        // The trace label says GetAllQueues rather than the method name, so search logs for that
        // text when tracing this call.
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetAllQueues");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetAllQueues");
        return Queues.GetAllQueueIDs();
    }

    [WebMethod]
    public List<string> GetCallIDs(string QueueID, int CallType)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetCallIDs");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetCallIDs");
        // CallType is an int forwarded as-is; its meaning and accepted values are decided by
        // Queues.GetCallIDs.
        return Queues.GetCallIDs(QueueID, CallType);
    }

    [WebMethod]
    public RESULT MoveCall(string QueueID, string CallID, int Position)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:MoveCall");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:MoveCall");
        // Position is passed through unchecked, so out-of-range values reach Queues.MoveCall just
        // as they do for AddCallToQueue.
        return Queues.MoveCall(QueueID, CallID, Position);
    }

    [WebMethod]
    public RESULT PickupCall(string QueueID, string CallID, string PickupDestination)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:PickupCall");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:PickupCall");
        // PickupDestination is a free string passed straight to Queues.PickupCall, while
        // PickupAbort below identifies the call only by QueueID and CallID.
        return Queues.PickupCall(QueueID, CallID, PickupDestination);
    }

    [WebMethod]
    public RESULT PickupAbort(string QueueID, string CallID)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:PickupAbort");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:PickupAbort");
        return Queues.PickupAbort(QueueID, CallID);
    }

    [WebMethod]
    public RESULT LogString(string CallID , string LogEntry)
    {
        return RESULT.OK;
    }
}
