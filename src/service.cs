using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using PriviTro;

[WebService(Namespace = "http://tempuri.org/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class Service : WebService
{
    private readonly Queues QueueInstance = Queues.Instance;
    private readonly Global GlobalInstance = Global.Instance;
    private readonly License LicenseMode = License.Instance;

    public Service()
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::Service:Constructor");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::Service:Constructor");
    }

    [WebMethod]
    public string GetLicense()
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetLicense");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetLicense");
        switch (LicenseMode.Mode)
        {
            case License.LicenseType.Professional:   return "Professional";
            case License.LicenseType.Standard:       return "Standard";
            default:                                 return "Invalid";
        }
    }

    [WebMethod]
    public RESULT CreateQueue(string QueueID, string QueueName, int QueueSize)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:CreateQueue");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:CreateQueue");
        return QueueInstance.CreateQueue(QueueID, QueueName, QueueSize);
    }

    [WebMethod]
    public RESULT DeleteQueue(string QueueID)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:DeleteQueue");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:DeleteQueue");
        return QueueInstance.DeleteQueue(QueueID);
    }

    [WebMethod]
    public RESULT AddCallToQueue(string QueueID, int CallID, int Position)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:AddCallToQueue");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:AddCallToQueue");
        return QueueInstance.AddCallToQueue(QueueID, CallID, Position);
    }

    [WebMethod]
    public RESULT RemoveCallFromQueue(string QueueID, int CallID)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:RemoveCallFromQueue");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:RemoveCallFromQueue");
        return QueueInstance.RemoveCallFromQueue(QueueID, CallID);
    }

    [WebMethod]
    public RESULT GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetQueueAttributes");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetQueueAttributes");
        return QueueInstance.GetQueueAttributes(QueueID, ref QueueName, ref QueueSize, ref ActQueueSize);
    }

    [WebMethod]
    public RESULT SetQueueAttributes(string QueueID, string QueueName, int QueueSize)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:SetQueueAttributes");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:SetQueueAttributes");
        return QueueInstance.SetQueueAttributes(QueueID, QueueName, QueueSize);
    }

    [WebMethod]
    public object GetCallProperty(string QueueID, int CallID, string PropertyName, object DefaultValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetCallProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetCallProperty");
        return QueueInstance.GetCallProperty(QueueID, CallID, PropertyName, DefaultValue);
    }

    [WebMethod]
    public RESULT SetCallProperty(string QueueID, int CallID, string PropertyName, object PropertyValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:SetCallProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:SetCallProperty");
        return QueueInstance.SetCallProperty(QueueID, CallID, PropertyName, PropertyValue);
    }

    [WebMethod]
    public object GetQueueProperty(string QueueID, string PropertyName, object DefaultValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetQueueProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetQueueProperty");
        return QueueInstance.GetQueueProperty(QueueID, PropertyName, DefaultValue);
    }

    [WebMethod]
    public RESULT SetQueueProperty(string QueueID, string PropertyName, object PropertyValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:SetQueueProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:SetQueueProperty");
        return QueueInstance.SetQueueProperty(QueueID, PropertyName, PropertyValue);
    }

    [WebMethod]
    public object GetGlobalProperty(string PropertyName, object DefaultValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetGlobalProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetGlobalProperty");
        return GlobalInstance.GetGlobalProperty(PropertyName, DefaultValue);
    }

    [WebMethod]
    public RESULT SetGlobalProperty(string PropertyName, object PropertyValue)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:SetGlobalProperty");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:SetGlobalProperty");
        return GlobalInstance.SetGlobalProperty(PropertyName, PropertyValue);
    }

    [WebMethod]
    public List<string> GetAllQueueIDs()
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetAllQueues");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetAllQueues");
        return QueueInstance.GetAllQueuesIDs();
    }

    [WebMethod]
    public List<int> GetCallIDs(string QueueID, int CallType)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:GetCallIDs");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:GetCallIDs");
        return QueueInstance.GetCallIDs(QueueID, CallType);
    }

    [WebMethod]
    public RESULT MoveCall(string QueueID, int CallID, int Position)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:MoveCall");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:MoveCall");
        return QueueInstance.MoveCall(QueueID, CallID, Position);
    }

    [WebMethod]
    public RESULT PickupCall(string QueueID, int CallID, string PickupDestination)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:PickupCall");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:PickupCall");
        return QueueInstance.PickupCall(QueueID, CallID, PickupDestination);
    }

    [WebMethod]
    public RESULT PickupAbort(string QueueID, int CallID)
    {
        Gurock.SmartInspect.SiAuto.Main.EnterMethod("QueueController::WebService:PickupAbort");
        Gurock.SmartInspect.SiAuto.Main.LeaveMethod("QueueController::WebService:PickupAbort");
        return QueueInstance.PickupAbort(QueueID, CallID);
    }

    [WebMethod]
    public RESULT LogString(string CallID , string LogEntry)
    {
        return RESULT.OK;
    }
}
