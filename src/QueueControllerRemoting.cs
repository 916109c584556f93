/*
 * Exposes the queue controller to remote callers. The class derives from MarshalByRefObject, so a
 * remoting client calls this instance by reference and each call runs in this process. Every
 * traced method follows the same path: it enters a block on ControllerTracing.ControllerSession at
 * Message level and forwards its arguments unchanged to License, Queues, Global or CDSCache. Some
 * methods then log the result at Verbose level. Each one leaves the block and returns, with RESULT
 * values cast to int. The class has no fields of its own, so all state lives behind the classes it
 * forwards to.
 */
using System;
using System.Collections.Generic;
using Gurock.SmartInspect;

namespace PriviTro
{
    //Diese Klasse kann von Webserver aus aufgerufen werden.
    //Sie gibt die anfragen an Queue und Global weiter
    public class QueueControllerRemoting : MarshalByRefObject, QueueControllerInterface
    {
        //LicenseType abfragen
        public string GetLicense()
        {
            // EnterThread and the matching LeaveThread bracket the call at Message level. That is
            // the level ControllerTracing chooses when LogLevel is 4, its default, so with default
            // tracing each remote call appears as a block in the log.
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:GetLicense");
            string licenseMode;
            // Maps the license enum to a fixed string. A value with no case of its own falls to
            // the default and yields "Invalid", the same text as an explicit Invalid, so the two
            // cannot be told apart. For example, Mode Standard returns "Standard".
            switch (License.Mode)
            {
                case License.LicenseType.Professional:
                    licenseMode = "Professional";
                    break;
                case License.LicenseType.Standard:
                    licenseMode = "Standard";
                    break;
                case License.LicenseType.InvalidVolumeId:
                    licenseMode = "InvalidVolumeId";
                    break;
                case License.LicenseType.WrongVersion:
                    licenseMode = "WrongVersion";
                    break;
                case License.LicenseType.Expired:
                    licenseMode = "Expired";
                    break;
                case License.LicenseType.Invalid:
                    licenseMode = "Invalid";
                    break;
                default:
                    licenseMode = "Invalid";
                    break;
            }
            // Verbose ranks below Message in SmartInspect, so this result line only reaches the
            // log when LogLevel is 5 (Verbose) or 6 (Debug). The same holds for every Verbose
            // result line in this class.
            ControllerTracing.ControllerSession.LogString(Level.Verbose,
                               "QueueController::Remoting:GetLicense:Result",
                               licenseMode);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:GetLicense");
            return licenseMode;
        }

        //LicenseVersion abfragen
        public string GetVersion()
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:GetVersion");
            // InstalledProductVersion is converted with ToString twice, once for the trace and
            // once for the return value, so the client receives the same text form that the log
            // shows.
            ControllerTracing.ControllerSession.LogString(Level.Verbose,
                               "QueueController::Remoting:GetVersion:Version",
                               License.InstalledProductVersion.ToString());
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:GetVersion");
            return License.InstalledProductVersion.ToString();
        }

        //Systemtyp abfragen
        public string GetSystemType()
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:GetSystemType");
            // The installed version type is returned as the string License holds, with no mapping
            // or fallback, unlike GetLicense.
            ControllerTracing.ControllerSession.LogString(Level.Verbose,
                               "QueueController::Remoting:GetSystemType:Type",
                               License.InstalledVersionType);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:GetSystemType");
            return License.InstalledVersionType;
        }

        //License-Versionstyp abfragen
        public string GetVersionType()
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:GetVersionType");
            // Reads LicensedVersionType, a different member from the InstalledVersionType that
            // GetSystemType returns, so these two calls are not interchangeable.
            ControllerTracing.ControllerSession.LogString(Level.Verbose,
                               "QueueController::Remoting:GetVersionType:Type",
                               License.LicensedVersionType);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:GetVersionType");
            return License.LicensedVersionType;
        }

        //Neue Queue anlegen
        public int CreateQueue(string QueueID, string QueueName, int QueueSize)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:CreateQueue");
            // All checks on QueueID, QueueName and QueueSize happen in Queues. This layer adds no
            // validation, so a null or empty ID reaches Queues unchanged.
            RESULT result = Queues.CreateQueue(QueueID, QueueName, QueueSize);
            ControllerTracing.ControllerSession.LogValue(Level.Verbose,
                               "QueueController::Remoting:CreateQueue:Result",
                               result);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:CreateQueue");
            // The cast hands RESULT's numeric value to the client. Renumbering RESULT members
            // changes what every remote caller receives, because the interface documents its
            // outcomes as plain ints.
            return (int)result;
        }

        //Bestehnede Queue löschen
        public int DeleteQueue(string QueueID)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:DeleteQueue");
            // No check for calls still waiting in the queue is made here; the outcome depends
            // entirely on Queues.DeleteQueue.
            RESULT result = Queues.DeleteQueue(QueueID);
            ControllerTracing.ControllerSession.LogValue(Level.Verbose,
                  "QueueController::Remoting:DeleteQueue:Result",
                  result);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:DeleteQueue");
            return (int)result;
        }

        //Einen Anruf an die gewünschte Position in eine Queue legen
        public int AddCallToQueue(string QueueID, string CallID, int Position)
        {
            // Both AddCallToQueue overloads trace under the same label, so the log alone does not
            // show whether parameters were sent.
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:AddCallToQueue");
            // Position is passed through without a range check; how negative or too large
            // positions are treated is decided in Queues.
            RESULT result = Queues.AddCallToQueue(QueueID, CallID, Position);
            ControllerTracing.ControllerSession.LogValue(Level.Verbose,
                               "QueueController::Remoting:AddCallToQueue:Result",
                               result);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:AddCallToQueue");
            return (int)result;
        }

        //Einen Anruf an die gewünschte Position in eine Queue legen und dabei
        //Parameter für den Anruf gleich anhängen
        public int AddCallToQueue(string QueueID, string CallID, int Position, object[,] Parameters)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:AddCallToQueue");
            // Parameters is not read, copied or checked here; its layout, and a null array, are
            // handled by Queues alone.
            RESULT result = Queues.AddCallToQueue(QueueID, CallID, Position, Parameters);
            ControllerTracing.ControllerSession.LogValue(Level.Verbose,
                               "QueueController::Remoting:AddCallToQueue:Result",
                               result);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:AddCallToQueue");
            return (int)result;
        }

        //Entfernen eines Anrufs aus der Queue
        public int RemoveCallFromQueue(string QueueID, string CallID)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:RemoveCallFromQueue");
            // The result is logged at Verbose, so failed removals can be traced when LogLevel is 5
            // or higher.
            RESULT result = Queues.RemoveCallFromQueue(QueueID, CallID);
            ControllerTracing.ControllerSession.LogValue(Level.Verbose,
                               "QueueController::Remoting:RemoveCallFromQueue:Result",
                               result);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:RemoveCallFromQueue");
            return (int)result;
        }

        //Attribute einer bestehnden Queue holen
        public int GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:CreateQueue");
            // The three ref parameters go straight to Queues. Remoting marshals ref arguments back
            // to the caller, so whatever Queues writes into QueueName, QueueSize and ActQueueSize
            // reaches the remote client.
            RESULT result = Queues.GetQueueAttributes(QueueID, ref QueueName, ref QueueSize, ref ActQueueSize);
            ControllerTracing.ControllerSession.LogValue(Level.Verbose,
                               "QueueController::Remoting:CreateQueue:Result",
                               result);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:CreateQueue");
            return (int)result;
        }

        //Attribute einer bestehnden Queue setzen
        public int SetQueueAttributes(string QueueID, string QueueName, int QueueSize)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:SetQueueAttributes");
            // Unlike GetQueueAttributes there is no ActQueueSize argument; only the name and the
            // size are sent to Queues.
            RESULT result = Queues.SetQueueAttributes(QueueID, QueueName, QueueSize);
            ControllerTracing.ControllerSession.LogValue(Level.Verbose,
                               "QueueController::Remoting:SetQueueAttributes:Result",
                               result);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:SetQueueAttributes");
            return (int)result;
        }

        //Eine Property eines Anrufs holen.
        //Dafür werden als Parameter die QueueID, CallID, der Name der Property,
        //sowie ein Default-Wert mitgegeben. Caller (Webserver, CCE) kann optional
        //den zurückgegebenen Wert interpretieren.
        //Ist PropertyName nicht im Dictionary enthalten, so wird PropertyName ins Dictionary eingetragen
        //und als Inhalt DefaultValue gespeichert.
        //In beiden Fällen wird PropertyValue vom Callee im Dictionary zurückgeliefert.
        public object GetCallProperty(string QueueID, string CallID, string PropertyName, object DefaultValue)
        {
            // The property getters and setters log no result line, only the Enter and Leave block,
            // so the values passed through them never appear in the trace.
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:GetCallProperty");
            // DefaultValue is forwarded to Queues together with the key. The object returned is
            // whatever Queues gives back, and under remoting it must be serializable or
            // MarshalByRefObject to cross back to the client.
            object PropertyValue = Queues.GetCallProperty(QueueID, CallID, PropertyName, DefaultValue);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:GetCallProperty");
            return PropertyValue;
        }

        //Eine Property eines Anrufs setzen
        //Dafür werden als Parameter die CallID, der Name der Property,
        //sowie der Inhalt mitgegeben. Es wird die Property mit dem übergebenen Namen mit dem
        //übergebenen Inhalt überschrieben.
        public int SetCallProperty(string QueueID, string CallID, string PropertyName, object PropertyValue)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:SetCallProperty");
            // PropertyValue is an arbitrary object from the remote client and is handed to Queues
            // with no type check here, so code that reads it later must cope with whatever type
            // was set.
            RESULT result = Queues.SetCallProperty(QueueID, CallID, PropertyName, PropertyValue);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:SetCallProperty");
            return (int)result;
        }

        //Eine Property einer Queue holen.
        public object GetQueueProperty(string QueueID, string PropertyName, object DefaultValue)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:GetQueueProperty");
            // Queue-level properties take the same argument pattern as call properties, keyed by
            // QueueID alone instead of QueueID plus CallID.
            object PropertyValue = Queues.GetQueueProperty(QueueID, PropertyName, DefaultValue);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:GetQueueProperty");
            return PropertyValue;
        }

        //Eine Property einer Queue setzen.
        public int SetQueueProperty(string QueueID, string PropertyName, object PropertyValue)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:SetQueueProperty");
            RESULT result = Queues.SetQueueProperty(QueueID, PropertyName, PropertyValue);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:SetQueueProperty");
            return (int)result;
        }

        //Eine globale Property holen.
        public object GetGlobalProperty(string PropertyName, object DefaultValue)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:GetGlobalProperty");
            // Global properties go to Global rather than Queues and take no queue or call ID.
            object PropertyValue = Global.GetGlobalProperty(PropertyName, DefaultValue);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:GetGlobalProperty");
            return PropertyValue;
        }

        //Eine globale Property setzen.
        public int SetGlobalProperty(string PropertyName, object PropertyValue)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:SetGlobalProperty");
            // As with the other setters, the RESULT is cast to int without being logged, so a
            // failed set is visible only to the caller.
            RESULT result = Global.SetGlobalProperty(PropertyName, PropertyValue);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:SetGlobalProperty");
            return (int)result;
        }

        //Alle bekannten QueueIDs holen
        public List<string> GetAllQueueIDs()
        {
            // The trace label is GetAllQueues rather than the method name, so search the log for
            // that label.
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:GetAllQueues");
            // The list from Queues is returned as is. List<string> is serializable, so remoting
            // sends the client a copy rather than a live view of the queues.
            List<string> queueIDs = Queues.GetAllQueueIDs();
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:GetAllQueues");
            return queueIDs;
        }

        //Alle bekannten Anruf-IDs holen
        public List<string> GetCallIDs(string QueueID, int CallType)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:GetCallIDs");
            // CallType is an int filter passed to Queues without checking; its meaning is defined
            // there.
            List<string> callIDs = Queues.GetCallIDs(QueueID, CallType);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:GetCallIDs");
            return callIDs;
        }

        //Einen Anruf eines Kunden an eine gewünschte Position verschieben.
        public int MoveCall(string QueueID, string CallID, int Position)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:MoveCall");
            // MoveCall neither logs its result nor checks Position, and like the other status
            // methods it returns the RESULT as an int.
            RESULT result = Queues.MoveCall(QueueID, CallID, Position);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:MoveCall");
            return (int)result;
        }

        //Startet das Zurückholen eines Kunden durch einen Agenten
        public int PickupCall(string QueueID, string CallID, string PickupDestination)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:PickupCall");
            // PickupDestination is passed unchanged to Queues. PickupAbort with the same QueueID
            // and CallID is the call that cancels this pickup.
            RESULT result = Queues.PickupCall(QueueID, CallID, PickupDestination);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:PickupCall");
            return (int)result;
        }

        //Bricht einen PickupCall ab.
        //Wenn der Webserver das externe PickupCall beendet, will er auch
        //nicht immer warten bis wir bemerken, daß der Anruf beendet wurde und melden
        //das dann ab.
        public int PickupAbort(string QueueID, string CallID)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:PickupAbort");
            // Identifies the pickup to cancel by the same QueueID and CallID pair that was given
            // to PickupCall.
            RESULT result = Queues.PickupAbort(QueueID, CallID);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:PickupAbort");
            return (int)result;
        }

        //Senden einer text-message wird nicht unterstützt
        public int SendMessage(string Message, string UserName)
        {
            // Always returns NotOK and does nothing, so callers can tell that text messages are
            // not supported.
            return (int)RESULT.NotOK;
        }

        //Einen Benutzer einer Gruppe hinzufügen oder aus ihr entfernen
        public int AddRemoveUserToOrFromGroup(string UserName, string GroupName, int MinMembers, int MaxMembers, bool Remove, int Logging)
        {
            ControllerTracing.ControllerSession.EnterThread(Level.Message,
                              "QueueController::Remoting:AddRemoveUserToOrFromGroup");
            // MinMembers, MaxMembers, Remove and Logging are all passed through to CDSCache
            // unchanged.
            RESULT result = CDSCache.AddRemoveUserToOrFromGroup(UserName, GroupName, MinMembers, MaxMembers, Remove, Logging);
            ControllerTracing.ControllerSession.LeaveThread(Level.Message,
                              "QueueController::Remoting:AddRemoveUserToOrFromGroup");
            // Like the other status methods, the int returned is RESULT's numeric value.
            return (int)result;
        }
    }
}
