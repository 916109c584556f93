using System;
using System.Runtime.InteropServices;

namespace PriviTro
{
    /// <summary>
    /// As a dual interface, it is called through IDispatch by scripts and through the vtable by
    /// compiled clients. The GUID, method order and signatures form the contract, so inserting or
    /// reordering members breaks existing clients.
    /// </summary>
    [Guid("F5B47F77-468B-45c7-A80C-6F41C99B7944")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IQueueController
    {
        // To get license of Queue Controller
        int GetLicense(
            ref string License
            );

        // To get version of Queue Controller
        int GetVersion(
            ref string Version
            );

        // Set pointers to PBXScript and PBXScriptCall instance if new call notification arrives
        // If pointer is set to NULL, pointer remains unchanged otherwise pointer is updated 
        int SetPBXObjects(
            [MarshalAs(UnmanagedType.IDispatch)] IpPbxSrv.PBXScript Script,
            [MarshalAs(UnmanagedType.IDispatch)] IpPbxSrv.PBXScriptCall Call,
            [MarshalAs(UnmanagedType.IDispatch)] IpPbxSrv.PBXScriptUser User,
            object[,] Parameters
            );

        // Gets parameter configured wiht IPPBXManager
        int GetParameter(
            [MarshalAs(UnmanagedType.IDispatch)] IpPbxSrv.PBXScript Script,
            string CallID,
            string PropertyName,
            ref string PropertyValue,
            string DefaultValue
            );

        // Sets parameter configured wiht IPPBXManager
        int SetParameter(
            [MarshalAs(UnmanagedType.IDispatch)] IpPbxSrv.PBXScript Script,
            string CallID,
            string PropertyName,
            string PropertyValue
            );

        // To Create a Queue
        int CreateQueue(
            string QueueID,
            string QueueName,
            int QueueSize
            );

        // To delete a Queue
        int DeleteQueue(
            string QueueID
            );

        // To open a queue
        int OpenQueue(
            string QueueID
            );

        // To close a queue
        int CloseQueue(
            string QueueID
            );

        // To get the attributes of a Queue
        int GetQueueAttributes(
            string QueueID,
            ref string QueueName,
            ref int QueueSize,
            ref int ActQueueSize
            );

        // To set the attributes of a Queue
        int SetQueueAttributes(
            string QueueID,
            string QueueName,
            int QueueSize
            );

        // To add a Call to a Queue
        int AddCallToQueue(
            string QueueID,
            string CallID,
            string Position
            );

        // To remove a call from a Queue
        int RemoveCallFromQueue(
            string QueueID,
            string CallID
            );

        // To pickup a new call from a Queue
        int PickupCallFromQueue(
            string QueueID,
            string Destination
            );

        // To get a property value of a call
        int GetCallProperty(
            string QueueID,
            string CallID,
            string PropertyName,
            ref object PropertyValue,
            object DefaultValue
            );

        // To set a property value of a call
        int SetCallProperty(
            string QueueID,
            string CallID,
            string PropertyName,
            object PropertyValue
            );

        // To get a property value of a queue with the key PropertyName
        int GetQueueProperty(
            string QueueID,
            string PropertyName,
            ref object PropertyValue,
            object DefaultValue
            );

        // To set a property value of a queue with the key PropertyName
        int SetQueueProperty(
            string QueueID,
            string PropertyName,
            object PropertyValue
            );

        // To get a property value of a global with the key PropertyName
        int GetGlobalProperty(
            string PropertyName,
            ref object PropertyValue,
            object DefaultValue
            );

        // To set a property value of a global with the key PropertyName
        int SetGlobalProperty(
            string PropertyName,
            object PropertyValue
            );

        // To get a persistent property
        int GetPersistentProperty(
            string DataGroup, //Data group
            string DataKey, //Data Key
            ref string DataValue, //Data value (return)
            string AssociatedGroup, //Associated group (if "", no group)
            string AssociatedUser, //Associated user (if "", no user)
            string AssociatedQueueID, //Associated Queue (if "", no Queue)
            string AssociatedCallID //Associated Call (if "", no call)
            );


        // To set a persistent property
        int SetPersistentProperty(
            string DataGroup, //Data group
            string DataKey, //Data Key
            string DataValue, //Data value
            string AssociatedGroup, //Associated group, if "" no group)
            string AssociatedUser, //Associated user (if "", no user)
            string AssociatedQueueID, //Associated Queue (if "", no Queue)
            string AssociatedCallID, //Associated Call (if "", no call)
            int LifeTime // Seconds
            );

        // To add a user to a group
        int AddUserToGroup(
            string UserName,
            string GroupName,
            int MaxMembers,
            int Logging
            );

        // To remove a user from a group
        int RemoveUserFromGroup(
            string UserName,
            string GroupName,
            int MinMembers,
            int Logging
            );

        // To add a user to all queues in a set
        int AddUserToAllGroups(
            string UserName,
            string Set,
            int Logging
            );

        // To remove a user from all queues in a set
        int RemoveUserFromAllGroups(
            string UserName,
            string Set,
            int Logging
            );

        // Register User for PostProcessing Time
        int SetPostProcessingTime(
            string UserName,
            int PostProcessingTime,
            int Logging
            );

        // Unregister User for PostProcessing Time
        int ClearPostProcessingTime(
            string UserName,
            int Logging
            );

        // Method to determine the members of a group-queue as comma separated fields
        int GetGroupMembers(
            string GroupName,
            ref string Members
            );

        // Method to determine the number of members of a group-queue as integer value
        int GetGroupMembersCount(
            string GroupName,
            ref int MembersCount
            );

        // Method to add a log entry to the user defined log file
        int LogString(
            string CallId,
            string LogEntry
            );
    }
}
