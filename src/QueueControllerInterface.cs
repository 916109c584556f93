using System;
using System.Collections.Generic;

namespace PriviTro
{
    //Interface für alle Remoting-Zugriffe
    public interface QueueControllerInterface
    {
        //Abfragen des Licensetypen
        string GetLicense();
        //Abfragen der Licenseversion
        string GetVersion();
        //Abfragen des Systemtypen
        string GetSystemType();
        //Abfragen des License-Versionstypen
        string GetVersionType();
        //Neue Queue anlegen
        //return 0 if queue created, -1 queue already exists, -2 queue size not valid
        int CreateQueue(string QueueID, string QueueName, int QueueSize);

        //Bestehende Queue löschen
        //return 0 if queue deleted, -1 no such queue
        int DeleteQueue(string QueueID);

        //Einen anruf an die gewünschte Position einer Queue anhängen
        //return 0 if call added to queue,
        //-1 no such queue,
        //-2 no space left in queue,
        //-3 call already assigned to queue
        int AddCallToQueue(string QueueID, string CallID, int Position);

        //Einen anruf an die gewünschte Position einer Queue anhängen mit parametern
        //return 0 if call added to queue,
        //-1 no such queue,
        //-2 no space left in queue,
        //-3 call already assigned to queue
        int AddCallToQueue(string QueueID, string CallID, int Position, object[,] Parameters);

        //Entfernen eines Anrufs aus der Queue
        //return 0 if call removed from queue,
        //-1 no such queue,
        //-4 no such call in queue
        int RemoveCallFromQueue(string QueueID, string CallID);

        //Attribute einer bestehenden Queue erfragen
        //return 0 if attributes could be read,
        //-1 no such queue
        //OUT-Parameter-: QueueName, QueueSize und ActQueueSize
        int GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize);

        //Attribute einer bestehenden Queue setzen
        //return 0 if attributes could be set,
        //-1 no such queue,
        //-2 queue size not valid: QueueSize is less than number of actual calls queued
        int SetQueueAttributes(string QueueID, string QueueName, int QueueSize);

        //Eine Property eines Anrufs holen.
        //Dafür werden als Parameter die CallID, der Name der Property,
        //sowie ein Default-Wert mitgegeben. Caller (Webserver, CCE) kann optional
        //den zurückgegebenen Wert interpretieren.
        //Ist PropertyName nicht im Dictionary enthalten, so wird PropertyName ins Dictionary eingetragen
        //und als Inhalt DefaultValue gespeichert.
        //In beiden Fällen wird PropertyValue vom Callee im Dictionary zurückgeliefert.
        object GetCallProperty(string QueueID, string CallID, string PropertyName, object DefaultValue);

        //Eine Property eines Anrufs setzen
        //Dafür werden als Parameter die CallID, der Name der Property,
        //sowie der Inhalt mitgegeben. Es wird die Property mit dem übergebenen Namen mit dem
        //übergebenen Inhalt überschrieben.
        int SetCallProperty(string QueueID, string CallID, string PropertyName, object PropertyValue);

        //Eine Property einer Queue holen.
        object GetQueueProperty(string QueueID, string PropertyName, object DefaultValue);

        //Eine Property einer Queue setzen.
        int SetQueueProperty(string QueueID, string PropertyName, object PropertyValue);

        //Eine globale Property holen.
        object GetGlobalProperty(string PropertyName, object DefaultValue);

        //Eine globale Property setzen.
        int SetGlobalProperty(string PropertyName, object PropertyValue);

        //Alle bekannten QueueIDs holen
        List<string> GetAllQueueIDs();

        //Alle bekannten CallIDs einer Queue holen
        List<string> GetCallIDs(string QueueID, int CallType);

        //Einen Anruf eines Kunden an eine gewünschte Position verschieben.
        int MoveCall(string QueueID, string CallID, int Position);

        //Startet das Zurückholen eines Kunden durch einen Agenten
        int PickupCall(string QueueID, string CallID, string PickupDestination);

        //Bricht einen PickupCall ab.
        //Wenn der Webserver das externe PickupCall beendet, will er auch
        //nicht immer warten bis wir bemerken, daß der Anruf beendet wurde und melden
        //das dann ab.
        int PickupAbort(string QueueID, string CallID);

        //Sendet eine text-message
        int SendMessage(string Message, string UserName);

        /// <summary>
        /// Adds a user to a group or removes one from it, depending on Remove; the result comes
        /// back as an int code.
        /// </summary>
        int AddRemoveUserToOrFromGroup(string UserName, string GroupName, int MinMembers, int MaxMembers, bool Remove, int Logging);
    }
}
