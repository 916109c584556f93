/*
 * Exposes the queue controller to COM clients under a fixed ProgId and GUID, logging each call on
 * entry and exit and returning an integer RESULT code. The scripting methods find a
 * ScriptingEngine in the shared Globals.ScriptingEngines list by matching the PBX script object,
 * under a lock on that list, and then delegate to it. The other methods forward to Queues, Global,
 * PersistentData, CDSCache and CachedUsers and cast their results to int. Single-group membership
 * changes retry up to five times, reloading the cache between attempts. ComAPI declares the ole32
 * constants and entry points for COM security and class object registration.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Resources;
using System.Drawing;
using Microsoft.Win32;

using Gurock.SmartInspect;

using IpPbxSrv;

namespace PriviTro
{
    #region IQueueController Class

    /// <summary>
    /// With ClassInterfaceType.None, COM clients see only the IQueueController interface and no
    /// generated class interface, so each member they call must be declared on that interface.
    /// </summary>
    [ProgId("PriviTro.QueueControllerClass"), Guid("55230160-BFF2-4c36-8219-0B078CCC97F3"), ComVisible(true), ClassInterface(ClassInterfaceType.None)]
    public class QueueControllerClass : PriviTro.IQueueController
    {
        #region Constructor / Destructor

        /// <summary>
        /// The constructor creates no state and only writes trace entries. Each instance is a thin
        /// forwarder, and the shared state lives in Globals and the static classes it calls.
        /// </summary>
        public QueueControllerClass()
        {
            Tracing.ScriptingEngine.EnterProcess(Level.Verbose, "QueueScriptingEngine::Constructor");
            Tracing.ScriptingEngine.LeaveProcess(Level.Verbose, "QueueScriptingEngine::Constructor");
        }

        #endregion

        #region Scripting Engine Methods

        /// <summary>
        /// Binds a PBX call to a scripting engine and starts processing. The engine whose PbxScript
        /// equals Script is reused; if none matches, a new one is built from Script, Call and User.
        /// Parameters is passed by ref, so the engine can rewrite the array the COM caller sees.
        /// </summary>
        public int SetPBXObjects([MarshalAs(UnmanagedType.IDispatch)] PBXScript Script, [MarshalAs(UnmanagedType.IDispatch)] PBXScriptCall Call, [MarshalAs(UnmanagedType.IDispatch)] PBXScriptUser User, object[,] Parameters)
        {
            Tracing.ScriptingEngine.EnterThread(Level.Message, Call.CallId + ": QueueScriptingEngine::SetPBXObjects");
            ///
            /// Init
            /// 
            try
            {
                ScriptingEngine ScriptingEngine = null;

                // The loop does not stop at the first match, so if several engines hold the same
                // script, the last one in list order is chosen. The lock is released before any
                // new engine is constructed below.
                lock (Globals.ScriptingEngines)
                    foreach (ScriptingEngine Engine in Globals.ScriptingEngines)
                        if (Script == Engine.PbxScript)
                        {
                            // Engine already exists
                            ScriptingEngine = Engine;
                        }

                if (ScriptingEngine == null)
                {
                    ScriptingEngine     = new ScriptingEngine( Script, Call, User );

                }
                
                // Runs for both reused and new engines. This method passes Call and User only when
                // it constructs a new engine; a reused engine just receives the fresh Parameters.
                ScriptingEngine.StartCallProcessing( ref Parameters );
                
                Tracing.ScriptingEngine.LeaveThread(Level.Message, Call.CallId + ": QueueScriptingEngine::SetPBXObjects");
                // On success the caller gets the engine's own ReturnValue. If an exception is
                // thrown, it is logged and the method falls through to return NotOK.
                return ScriptingEngine.ReturnValue;
            }
            catch (Exception Exception)
            {
                Tracing.ScriptingEngine.LogException(Call.CallId + ": QueueScriptingEngine::SetPBXObjects", Exception);
            }

            Tracing.ScriptingEngine.LeaveThread(Level.Message, Call.CallId + ": QueueScriptingEngine::SetPBXObjects");
            // Reached only after an exception, so every failure inside the try maps to NotOK.
            return (int)RESULT.NotOK;
        }

        /// <summary>
        /// Fills ParameterValue from each engine whose PbxScript matches Script, passing
        /// DefaultValue on as the engine's fallback; if several match, the last one sets the value.
        /// If none matches, ParameterValue keeps whatever the caller passed in. OK is returned in
        /// both cases.
        /// </summary>
        public int GetParameter([MarshalAs(UnmanagedType.IDispatch)] PBXScript Script, string CallID, string ParameterName, ref string ParameterValue, string DefaultValue)
        {
            Tracing.ScriptingEngine.EnterMethod(Level.Verbose, CallID + ": QueueScriptingEngine::GetParameter");
            ///
            /// Init
            /// 
            lock (Globals.ScriptingEngines)
                foreach (ScriptingEngine ScriptingEngine in Globals.ScriptingEngines)
                    if (Script == ScriptingEngine.PbxScript)
                        ParameterValue = ScriptingEngine.GetParameter(ParameterName, DefaultValue);

            Tracing.ScriptingEngine.LeaveMethod(Level.Verbose, CallID + ": QueueScriptingEngine::GetParameter");
            return (int)RESULT.OK;
        }

        /// <summary>
        /// Applies the value to every engine whose PbxScript matches. With no match nothing is
        /// stored, and OK is still returned.
        /// </summary>
        public int SetParameter([MarshalAs(UnmanagedType.IDispatch)] PBXScript Script, string CallID, string ParameterName, string ParameterValue)
        {
            Tracing.ScriptingEngine.EnterMethod(Level.Verbose, CallID + ": QueueScriptingEngine::SetParameter");
            ///
            /// Init
            /// 
            lock (Globals.ScriptingEngines)
                foreach (ScriptingEngine ScriptingEngine in Globals.ScriptingEngines)
                    if (Script == ScriptingEngine.PbxScript)
                        ScriptingEngine.SetParameter(ParameterName, ParameterValue);


            Tracing.ScriptingEngine.LeaveMethod(Level.Verbose, CallID + ": QueueScriptingEngine::SetParameter");
            return (int)RESULT.OK;
        }

        #endregion

        #region Wrapper

        /// <summary>
        /// Hands back License.Mode converted to a string through the ref parameter and always
        /// returns OK.
        /// </summary>
        public int GetLicense(ref string License)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::GetLicense");
            Tracing.ScriptingEngine.LogString(Level.Verbose, "QueueScriptingEngine::GetLicense:Result", PriviTro.License.Mode.ToString());

            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::GetLicense");
            License = (Convert.ToString(PriviTro.License.Mode));
            return (int)RESULT.OK;
        }

        /// <summary>
        /// Reads License.InstalledProductVersion twice, once for the trace and once for the result,
        /// and always returns OK.
        /// </summary>
        public int GetVersion(ref string Version)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::GetVersion");
            Tracing.ScriptingEngine.LogString(Level.Verbose, "QueueScriptingEngine::GetVersion:Version", License.InstalledProductVersion.ToString());

            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::GetVersion");
            Version = License.InstalledProductVersion.ToString();
            return (int)RESULT.OK;
        }

        #endregion Wrapper

        #region Queue Methods

        /// <summary>
        /// Each queue method follows one pattern: trace entry, a call to the static Queues method,
        /// a log of its RESULT, trace exit, and that RESULT returned as int. COM callers therefore
        /// compare against RESULT's numeric values.
        /// </summary>
        public int CreateQueue(string QueueID, string QueueName, int QueueSize)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::CreateQueue");
            
            RESULT Result = Queues.CreateQueue(QueueID, QueueName, QueueSize);
            
            Tracing.ScriptingEngine.LogValue(Level.Verbose, "QueueScriptingEngine::CreateQueue:Result", Result);
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::CreateQueue");
            return (int)Result;
        }

        public int DeleteQueue(string QueueID)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::DeleteQueue");
            
            RESULT Result = Queues.DeleteQueue(QueueID);
            
            Tracing.ScriptingEngine.LogValue(Level.Verbose, "QueueScriptingEngine::DeleteQueue:Result", Result);
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::DeleteQueue");
            return (int)Result;
        }

        public int OpenQueue(string QueueID)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::OpenQueue");
            
            RESULT Result = Queues.OpenQueue(QueueID);
            
            Tracing.ScriptingEngine.LogValue(Level.Verbose, "QueueScriptingEngine::OpenQueue:Result", Result);
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::OpenQueue");
            return (int)Result;
        }

        public int CloseQueue(string QueueID)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::CloseQueue");
            
            RESULT Result = Queues.CloseQueue(QueueID);
            
            Tracing.ScriptingEngine.LogValue(Level.Verbose, "QueueScriptingEngine::CloseQueue:Result", Result);
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::CloseQueue");
            return (int)Result;
        }

        /// <summary>
        /// The three ref parameters are filled by Queues.GetQueueAttributes and flow straight back
        /// to the COM caller. On a non-OK result they hold whatever that call left in them.
        /// </summary>
        public int GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::CreateQueue");
            
            RESULT Result = Queues.GetQueueAttributes(QueueID, ref QueueName, ref QueueSize, ref ActQueueSize);
            
            Tracing.ScriptingEngine.LogValue(Level.Verbose, "QueueScriptingEngine::CreateQueue:Result", Result);
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::CreateQueue");
            return (int)Result;
        }

        public int SetQueueAttributes(string QueueID, string QueueName, int QueueSize)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::SetQueueAttributes");
            
            RESULT Result = Queues.SetQueueAttributes(QueueID, QueueName, QueueSize);
            
            Tracing.ScriptingEngine.LogValue(Level.Verbose, "QueueScriptingEngine::SetQueueAttributes:Result", Result);
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::SetQueueAttributes");
            return (int)Result;
        }

        /// <summary>
        /// Position is passed through unchanged as a string; what it means is decided inside
        /// Queues.AddCallToQueue.
        /// </summary>
        public int AddCallToQueue(string QueueID,  string CallID, string Position)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::AddCallToQueue");
            
            RESULT Result = Queues.AddCallToQueue(QueueID, CallID, Position);
            
            Tracing.ScriptingEngine.LogValue(Level.Verbose, "QueueScriptingEngine::AddCallToQueue:Result", Result);
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::AddCallToQueue");
            return (int)Result;
        }

        public int RemoveCallFromQueue(string QueueID, string CallID)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::RemoveCallFromQueue");
            
            RESULT Result = Queues.RemoveCallFromQueue(QueueID, CallID);
            
            Tracing.ScriptingEngine.LogValue(Level.Verbose, "QueueScriptingEngine::RemoveCallFromQueue:Result", Result);
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::RemoveCallFromQueue");
            return (int)Result;
        }

        /// <summary>
        /// The queue ID and Destination are passed through unchanged; which call is picked up is
        /// decided by Queues.PickupCallFromQueue.
        /// </summary>
        public int PickupCallFromQueue(string QueueID, string Destination)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::PickupCallFromQueue");
            
            RESULT Result = Queues.PickupCallFromQueue(QueueID, Destination);
            
            Tracing.ScriptingEngine.LogValue(Level.Verbose, "QueueScriptingEngine::PickupCallFromQueue:Result", Result);
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::PickupCallFromQueue");
            return (int)Result;
        }

        #endregion

        #region Property Methods

        /// <summary>
        /// The property getters put the looked-up value, or the DefaultValue given to the lookup,
        /// into the ref parameter and always return OK. The setters return the RESULT from the
        /// layer below. A caller can detect a failed read only by comparing the value with its own
        /// default.
        /// </summary>
        public int GetCallProperty(string QueueID, string CallID, string PropertyName, ref object PropertyValue, object DefaultValue)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::GetCallProperty");

            PropertyValue = Queues.GetCallProperty(QueueID, CallID, PropertyName, DefaultValue);

            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::GetCallProperty");
            return (int)RESULT.OK;
        }

        public int SetCallProperty(string QueueID, string CallID, string PropertyName, object PropertyValue)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::SetCallProperty");
            
            RESULT Result = Queues.SetCallProperty(QueueID, CallID, PropertyName, PropertyValue);
            
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::SetCallProperty");
            return (int)Result;
        }

        public int GetQueueProperty(string QueueID, string PropertyName, ref object PropertyValue, object DefaultValue)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::GetQueueProperty");

            PropertyValue = Queues.GetQueueProperty(QueueID, PropertyName, DefaultValue);

            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::GetQueueProperty");
            return (int)RESULT.OK;
        }

        public int SetQueueProperty(string QueueID, string PropertyName, object PropertyValue)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::SetQueueProperty");
            
            RESULT Result = Queues.SetQueueProperty(QueueID, PropertyName, PropertyValue);
            
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::SetQueueProperty");
            return (int)Result;
        }

        /// <summary>
        /// These use the Global class, not Globals, and follow the same read and write pattern: a
        /// read always returns OK.
        /// </summary>
        public int GetGlobalProperty(string PropertyName, ref object PropertyValue, object DefaultValue)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::GetGlobalProperty");

            PropertyValue = Global.GetGlobalProperty(PropertyName, DefaultValue);

            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::GetGlobalProperty");
            return (int)RESULT.OK;
        }

        public int SetGlobalProperty(string PropertyName, object PropertyValue)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::SetGlobalProperty");
            
            RESULT Result = Global.SetGlobalProperty(PropertyName, PropertyValue);
            
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::SetGlobalProperty");
            return (int)Result;
        }

        /// <summary>
        /// The lookup result is cast to string, so it must be a string or null. Any other type
        /// throws InvalidCastException, which is not caught here and propagates out of the method.
        /// </summary>
        public int GetPersistentProperty(string DataGroup, string DataKey, ref string DataValue, string AssociatedGroup, string AssociatedUser, string AssociatedQueueID, string AssociatedCallID)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::GetPersistentProperty");
            
            DataValue = (string)PersistentData.GetPersistentProperty(DataGroup, DataKey, AssociatedGroup, AssociatedUser, AssociatedQueueID, AssociatedCallID);
            
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::GetPersistentProperty");
            return (int)RESULT.OK;
        }

        /// <summary>
        /// LifeTime and the four association keys are passed through unchanged; how they are
        /// applied is decided by PersistentData.
        /// </summary>
        public int SetPersistentProperty(string DataGroup, string DataKey, string DataValue, string AssociatedGroup, string AssociatedUser, string AssociatedQueueID, string AssociatedCallID, int LifeTime)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::SetPersistentProperty");
            
            RESULT Result = PersistentData.SetPersistentProperty(DataGroup, DataKey, DataValue, AssociatedGroup, AssociatedUser, AssociatedQueueID, AssociatedCallID, LifeTime);
            
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::SetPersistentProperty");
            return (int)Result;
        }

        #endregion

        #region Group Methods

        /// <summary>
        /// Adds the user by passing a minimum of 0, the caller's MaxMembers, and false to select
        /// adding. Only a NotSuccessful result triggers a retry. After each one, including the
        /// fifth, the cache configuration is reloaded, for up to five attempts in all. Any other
        /// result ends the loop and is returned as is.
        /// </summary>
        public int AddUserToGroup(string UserName, string GroupName, int MaxMembers, int Logging)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::AddRemoveUserToOrFromGroup");

            RESULT Result = RESULT.NotOK;
            // Example: NotSuccessful, NotSuccessful, then OK gives three calls and two reloads and
            // returns OK. Five NotSuccessful results give five calls and five reloads, and NotOK
            // is returned.
            for (int i = 0; i < 5; i++)
            {
                Result = CDSCache.AddRemoveUserToOrFromGroup(UserName, GroupName, 0, MaxMembers, false, Logging);
                if (Result != RESULT.NotSuccessful)
                    break;

                Tracing.Controller.LogMessage("QueueController::Globals:AddRemoveUserToOrFromGroup:Operation not successful, retrying...");
                CDSCache.ReloadConfiguration();
            }

            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::AddRemoveUserToOrFromGroup");
            if (Result != RESULT.NotSuccessful)
                return (int)Result;
            
            // If all 5 attempts still returned NotSuccessful, NotOK is returned instead, because
            // scripts compare against this older result.
            return (int)RESULT.NotOK; // overrite result to pre 7.12 constant
        }

        /// <summary>
        /// The removal counterpart of AddUserToGroup. It passes MinMembers, a maximum of 0, and
        /// true to select removal, and uses the same five-attempt retry and NotOK mapping.
        /// </summary>
        public int RemoveUserFromGroup(string UserName, string GroupName, int MinMembers, int Logging)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::AddRemoveUserToOrFromGroup");

            RESULT Result = RESULT.NotOK;
            for (int i = 0; i < 5; i++)
            {
                Result = CDSCache.AddRemoveUserToOrFromGroup(UserName, GroupName, MinMembers, 0, true, Logging);
                if (Result != RESULT.NotSuccessful)
                    break;

                Tracing.Controller.LogMessage("QueueController::Globals:AddRemoveUserToOrFromGroup:Operation not successful, retrying...");
                CDSCache.ReloadConfiguration();
            }
                
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::AddRemoveUserToOrFromGroup");
            if (Result != RESULT.NotSuccessful)
                return (int)Result;

            // After 5 NotSuccessful attempts, the older result NotOK is returned instead.
            return (int)RESULT.NotOK; // overrite result to pre 7.12 constant
        }

        /// <summary>
        /// Unlike the single-group methods, the all-groups calls make one attempt with no retry and
        /// return CDSCache's result unchanged, including NotSuccessful. Set is passed through as
        /// given.
        /// </summary>
        public int AddUserToAllGroups(string UserName, string Set, int Logging)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::AddRemoveUserToOrFromAllGroups");

            RESULT Result = RESULT.NotOK;
            Result = CDSCache.AddRemoveUserToOrFromAllGroups(UserName, Set, false, Logging);
            
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::AddRemoveUserToOrFromGroup");
            return (int)Result;
        }

        /// <summary>
        /// Same single attempt as AddUserToAllGroups, with true selecting removal.
        /// </summary>
        public int RemoveUserFromAllGroups(string UserName, string Set, int Logging)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::AddRemoveUserToOrFromAllGroups");

            RESULT Result = RESULT.NotOK;
            Result = CDSCache.AddRemoveUserToOrFromAllGroups(UserName, Set, true, Logging);

            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::AddRemoveUserToOrFromGroup");
            return (int)Result;
        }

        #endregion

        #region User Methods

        /// <summary>
        /// Forwards to CDSCache and returns its RESULT without any retry.
        /// </summary>
        public int SetPostProcessingTime(string UserName, int PostProcessingTime, int Logging)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::SetPostProcessingTime");
            
            RESULT Result = CDSCache.SetPostProcessingTime(UserName, PostProcessingTime, Logging);
            
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::SetPostProcessingTime");
            return (int)Result;
        }

        public int ClearPostProcessingTime(string UserName, int Logging)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::ClearPostProcessingTime");
            
            RESULT Result = CDSCache.ClearPostProcessingTime(UserName, Logging);
            
            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::ClearPostProcessingTime");
            return (int)Result;
        }

        /// <summary>
        /// Sets Members to the group's members joined by semicolons; for example, members a and b
        /// give a;b. When the list comes back empty, Members is set to GroupNameOrNumber itself
        /// rather than an empty string. The int from CachedUsers.UpdateUsers is returned as is. If
        /// that call throws, the exception is logged, Members keeps the value passed in, and 0 is
        /// returned.
        /// </summary>
        public int GetGroupMembers(string GroupNameOrNumber, ref string Members)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::GetGroupMembers");
            
            List<String>    MemberList = new List<String>();
            int             Result  = 0;
            
            try
            {
                Result              = CachedUsers.UpdateUsers(GroupNameOrNumber, ref MemberList);
                Members             = (MemberList.Count==0)?GroupNameOrNumber:String.Join(";", MemberList.ToArray());
            }
            catch (Exception Exception)
            {
                Tracing.ScriptingEngine.LogException("QueueScriptingEngine::GetGroupMembers", Exception);
            }

            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::GetGroupMembers");
            return Result;
        }

        /// <summary>
        /// Uses the same lookup as GetGroupMembers but reports the count. An empty list gives 0
        /// rather than a fallback value. On an exception, MembersCount is left unchanged and 0 is
        /// returned.
        /// </summary>
        public int GetGroupMembersCount(string GroupNameOrNumber, ref int MembersCount)
        {
            ///
            /// INIT
            /// 
            Tracing.ScriptingEngine.EnterThread(Level.Message, "QueueScriptingEngine::GetGroupMembersCount");

            List<String>    MemberList = new List<String>();
            int             Result  = 0;

            try
            {
                Result          = CachedUsers.UpdateUsers(GroupNameOrNumber, ref MemberList);
                MembersCount    = MemberList.Count;
            }
            catch (Exception Exception)
            {
                Tracing.ScriptingEngine.LogException("QueueScriptingEngine::GetGroupMembersCount", Exception);
            }

            Tracing.ScriptingEngine.LeaveThread(Level.Message, "QueueScriptingEngine::GetGroupMembersCount");
            return Result;
        }

        #endregion

        #region Debug Log

        /// <summary>
        /// Entries starting with three spaces are logged in light sky blue and all others in dark
        /// blue, so indented lines show in a lighter color. The color is set on the shared logger
        /// just before each message. Always returns OK.
        /// </summary>
        public int LogString(string CallID, string LogEntry)
        {
            Tracing.Scripting.Color = LogEntry.StartsWith("   ") ? Color.LightSkyBlue : Color.DarkBlue;
            Tracing.Scripting.LogMessage(CallID + " " + LogEntry);
            return (int)RESULT.OK;
        }

        #endregion
    }

    #endregion

    #region COM Interop / API

	/// <summary>
	/// The constants follow the Windows COM API. The RPC_C_AUTHN and RPC_C_IMP values are
	/// authentication and impersonation levels for CoInitializeSecurity. CLSCTX_LOCAL_SERVER with
	/// REGCLS_MULTIPLEUSE registers an out-of-process class object that serves many clients. The
	/// two negative values are the HRESULTs a class factory returns for unsupported aggregation and
	/// for an unsupported interface.
	/// </summary>
	internal class ComAPI
	{
		public const Int32 RPC_C_AUTHN_LEVEL_DEFAULT	= 0;
		public const Int32 RPC_C_AUTHN_LEVEL_NONE	    = 1;
		public const Int32 RPC_C_AUTHN_LEVEL_PKT_PRIVACY	    = 6;
		
		public const Int32 RPC_C_IMP_LEVEL_DEFAULT	= 0;
		public const Int32 RPC_C_IMP_LEVEL_IDENTIFY	= 2;
		public const Int32 RPC_C_IMP_LEVEL_IMPERSONATE	= 3;
		
		public const Int32 CLSCTX_LOCAL_SERVER	= 4;
		
		public const Int32 REGCLS_MULTIPLEUSE = 1;
		
		public const Int32 EOAC_NONE = 0;
		public const Int32 EOAC_DISABLE_AAA = 0x1000;
		public const Int32 EOAC_NO_CUSTOM_MARSHAL	= 0x2000;
		public const Int32 EOAC_SECURE_REFS = 0x02;
		
		public const Int32 CLASS_E_NOAGGREGATION = unchecked((Int32)0x80040110);
		
		public const Int32 E_NOINTERFACE = unchecked((Int32)0x80004002);
		
		/// <summary>
		/// The standard interface IDs of IClassFactory and IUnknown.
		/// </summary>
		public const string guidIClassFactory = "00000001-0000-0000-C000-000000000046";
		public const string guidIUnknown = "00000000-0000-0000-C000-000000000046";

		#region CoInitializeSecurity
		
		/// <summary>
		/// Must be called once per process, before any interface is marshalled. It returns an
		/// HRESULT, so 0 means success.
		/// </summary>
		[DllImport("OLE32.DLL")]
        public static extern UInt32 CoInitializeSecurity(IntPtr securityDescriptor, Int32 cAuth, IntPtr asAuthSvc, IntPtr reserved, UInt32	 AuthLevel, UInt32 ImpLevel, IntPtr pAuthList, UInt32 Capabilities, IntPtr reserved3);

		#endregion
	
		#region CoRegisterClassObject

		/// <summary>
		/// Registers a class factory so that COM can create objects from it. lpdwRegister receives
		/// the cookie that CoRevokeClassObject needs later, so it must be kept for as long as the
		/// registration lasts.
		/// </summary>
		[DllImport("ole32.dll")]
		public static extern UInt32 CoRegisterClassObject(
			ref Guid rclsid,
			[MarshalAs(UnmanagedType.Interface)]IClassFactory pUnkn,
			Int32 dwClsContext,
			Int32 flags,
			out Int32 lpdwRegister);
	
		#endregion
	
		#region CoRevokeClassObject

		/// <summary>
		/// Takes the cookie returned by CoRegisterClassObject; after revocation, COM no longer
		/// creates new objects from that factory.
		/// </summary>
		[DllImport("ole32.dll")]
		public static extern UInt32 CoRevokeClassObject( Int32 dwRegister );

		#endregion
	}
    #endregion

}
