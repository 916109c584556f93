using System;
using System.Collections.Generic;
using Gurock.SmartInspect;

namespace PriviTro
{
    /// <summary>
    /// The registry of all queues by QueueID. Each member finds the queue and hands on to the
    /// Queue method of the same job; an unknown QueueID gives NotFound. QueueIDs are compared
    /// without regard to case, as call IDs are in Queue.
    /// </summary>
    internal static class Queues
    {
        private static readonly Dictionary<string, Queue> QueuesCollection = new Dictionary<string, Queue>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards QueuesCollection. AddCallToQueue also holds it while it adds a call and sets
        /// the call's Priority, because Queue.AddQueueCall casts the Priority of every call in
        /// the queue to a string.
        /// </summary>
        private static readonly object LockQueues = new object();

        #region queue
        /// <summary>
        /// A new queue is open: its State is "Open", the value that CloseQueue turns to "Closed".
        /// </summary>
        internal static RESULT CreateQueue(string QueueID, string QueueName, int QueueSize)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queues:CreateQueue");
            Tracing.Controller.LogVerbose("QueueController::Queues:CreateQueue:QueueID=" + QueueID + ", QueueName=" + QueueName + ", QueueSize=" + QueueSize);

            RESULT Result = RESULT.NotCreated;
            try
            {
                lock (LockQueues)
                {
                    if (QueuesCollection.ContainsKey(QueueID))
                    {
                        Result = RESULT.AlreadyExists;
                    }
                    else if (QueueSize > 0)
                    {
                        Queue NewQueue = new Queue(QueueID, QueueName, QueueSize);
                        NewQueue.SetQueueProperty("State", "Open");
                        QueuesCollection.Add(QueueID, NewQueue);
                        Result = RESULT.Created;
                    }
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queues:CreateQueue", e);
            }
            finally
            {
                Tracing.Controller.LogVerbose("QueueController::Queues:CreateQueue:Result=" + Result);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queues:CreateQueue");
            }

            return Result;
        }

        internal static RESULT DeleteQueue(string QueueID)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queues:DeleteQueue");
            Tracing.Controller.LogVerbose("QueueController::Queues:DeleteQueue:QueueID=" + QueueID);

            RESULT Result = RESULT.NotFound;
            try
            {
                lock (LockQueues)
                {
                    if (QueuesCollection.Remove(QueueID))
                        Result = RESULT.OK;
                }
            }
            catch (Exception e)
            {
                Result = RESULT.NotOK;
                Tracing.Controller.LogException("QueueController::Queues:DeleteQueue", e);
            }
            finally
            {
                Tracing.Controller.LogVerbose("QueueController::Queues:DeleteQueue:Result=" + Result);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queues:DeleteQueue");
            }

            return Result;
        }

        internal static RESULT OpenQueue(string QueueID)
        {
            return SetQueueProperty(QueueID, "State", "Open");
        }

        /// <summary>
        /// A closed queue keeps its calls; Queue.AddQueueCall answers QueueClosed for new ones.
        /// </summary>
        internal static RESULT CloseQueue(string QueueID)
        {
            return SetQueueProperty(QueueID, "State", "Closed");
        }

        internal static RESULT GetQueueAttributes(string QueueID, ref string QueueName, ref int QueueSize, ref int ActQueueSize)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "GetQueueAttributes", out Queue))
                return RESULT.NotFound;

            return Queue.GetQueueAttributes(ref QueueName, ref QueueSize, ref ActQueueSize);
        }

        internal static RESULT SetQueueAttributes(string QueueID, string QueueName, int QueueSize)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "SetQueueAttributes", out Queue))
                return RESULT.NotFound;

            return Queue.SetQueueAttributes(QueueName, QueueSize);
        }

        /// <summary>
        /// Returns a copy of the IDs, so callers can iterate over it without holding the lock.
        /// </summary>
        internal static List<string> GetAllQueueIDs()
        {
            lock (LockQueues)
            {
                return new List<string>(QueuesCollection.Keys);
            }
        }
        #endregion queue

        #region call
        /// <summary>
        /// Position is the priority Queue.AddQueueCall takes: "1" top, "2" bottom, "3" before the
        /// first call of priority "2". It is kept as the call's "Priority" property, which later
        /// inserts of priority "3" read. The result is that of AddQueueCall, so QueueClosed and
        /// SizeExceeded leave the call in the queue for the caller to remove.
        /// </summary>
        internal static RESULT AddCallToQueue(string QueueID, string CallID, string Position)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queues:AddCallToQueue");
            Tracing.Controller.LogVerbose("QueueController::Queues:AddCallToQueue:QueueID=" + QueueID + ", CallID=" + CallID + ", Position=" + Position);

            RESULT Result = RESULT.NotFound;
            try
            {
                lock (LockQueues)
                {
                    Queue Queue;
                    if (QueueID != null && QueuesCollection.TryGetValue(QueueID, out Queue))
                    {
                        Result = Queue.AddQueueCall(CallID, Position);
                        Queue.SetCallProperty(CallID, "Priority", Position);
                    }
                }
            }
            catch (Exception e)
            {
                Result = RESULT.NotOK;
                Tracing.Controller.LogException("QueueController::Queues:AddCallToQueue", e);
            }
            finally
            {
                Tracing.Controller.LogVerbose("QueueController::Queues:AddCallToQueue:Result=" + Result);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queues:AddCallToQueue");
            }

            return Result;
        }

        internal static RESULT AddCallToQueue(string QueueID, string CallID, int Position)
        {
            return AddCallToQueue(QueueID, CallID, Position.ToString());
        }

        /// <summary>
        /// Each row of Parameters is a pair: [i, 0] the property name, [i, 1] its value. They are
        /// set on the call after it has been added, whatever the result of the add.
        /// </summary>
        internal static RESULT AddCallToQueue(string QueueID, string CallID, int Position, object[,] Parameters)
        {
            RESULT Result = AddCallToQueue(QueueID, CallID, Position);
            if (Result == RESULT.NotFound || Parameters == null)
                return Result;

            for (int i = 0; i < Parameters.GetLength(0); i++)
                SetCallProperty(QueueID, CallID, Convert.ToString(Parameters[i, 0]), Parameters[i, 1]);

            return Result;
        }

        internal static RESULT RemoveCallFromQueue(string QueueID, string CallID)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "RemoveCallFromQueue", out Queue))
                return RESULT.NotFound;

            return Queue.RemoveQueueCall(CallID);
        }

        /// <summary>
        /// Direction as Queue.MoveCall takes it: -2 to the top, -1 one up, any other value one
        /// down.
        /// </summary>
        internal static RESULT MoveCall(string QueueID, string CallID, int Direction)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "MoveCall", out Queue))
                return RESULT.NotFound;

            return Queue.MoveCall(CallID, Direction);
        }

        /// <summary>
        /// CallType selects calls by state; a call is listed when any of the given types fits.
        /// Queued takes calls that are queued or have a callback requested, the active calls that
        /// Queue counts for size and position. The IDs come in queue order; an unknown queue
        /// gives an empty list.
        /// </summary>
        internal static List<string> GetCallIDs(string QueueID, Globals.QueueCallType CallType)
        {
            List<string> CallIDs = new List<string>();
            Queue Queue;
            if (!TryGetQueue(QueueID, "GetCallIDs", out Queue))
                return CallIDs;

            foreach (string CallID in Queue.GetAllCallsIDs())
            {
                if (((CallType & Globals.QueueCallType.Queued) != 0 && ((bool)Queue.GetCallProperty(CallID, "IsQueued", false) || (bool)Queue.GetCallProperty(CallID, "IsCallbackRequested", false))) ||
                    ((CallType & Globals.QueueCallType.Connected) != 0 && (bool)Queue.GetCallProperty(CallID, "IsConnected", false)) ||
                    ((CallType & Globals.QueueCallType.Disconnected) != 0 && (bool)Queue.GetCallProperty(CallID, "IsDisconnected", false)) ||
                    ((CallType & Globals.QueueCallType.Lost) != 0 && (bool)Queue.GetCallProperty(CallID, "IsLost", false)) ||
                    ((CallType & Globals.QueueCallType.Aborted) != 0 && (bool)Queue.GetCallProperty(CallID, "IsAborted", false)) ||
                    ((CallType & Globals.QueueCallType.Voicemail) != 0 && (bool)Queue.GetCallProperty(CallID, "IsVoicemail", false)) ||
                    ((CallType & Globals.QueueCallType.VoicemailFinished) != 0 && (bool)Queue.GetCallProperty(CallID, "IsVoicemailFinished", false)) ||
                    ((CallType & Globals.QueueCallType.Callback) != 0 && (bool)Queue.GetCallProperty(CallID, "IsCallback", false)))
                {
                    CallIDs.Add(CallID);
                }
            }

            return CallIDs;
        }

        internal static List<string> GetCallIDs(string QueueID, int CallType)
        {
            return GetCallIDs(QueueID, (Globals.QueueCallType)CallType);
        }
        #endregion call

        #region pickup
        internal static RESULT PickupCallFromQueue(string QueueID, string Destination)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "PickupCallFromQueue", out Queue))
                return RESULT.NotFound;

            return Queue.PickupQueueCall(Destination);
        }

        internal static RESULT PickupCall(string QueueID, string CallID, string PickupDestination)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "PickupCall", out Queue))
                return RESULT.NotFound;

            return Queue.PickupCall(CallID, PickupDestination);
        }

        internal static RESULT PickupAbort(string QueueID, string CallID)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "PickupAbort", out Queue))
                return RESULT.NotFound;

            return Queue.AbortPickup(CallID);
        }
        #endregion pickup

        #region control
        /// <summary>
        /// Runs one housekeeping pass of Queue.CheckCalls; an unknown queue is skipped.
        /// </summary>
        internal static void CheckCalls(string QueueID)
        {
            Queue Queue;
            if (TryGetQueue(QueueID, "CheckCalls", out Queue))
                Queue.CheckCalls();
        }
        #endregion control

        #region attributes
        /// <summary>
        /// An unknown queue gives the default as an unknown call does in Queue, with null
        /// replaced by an empty string.
        /// </summary>
        internal static object GetCallProperty(string QueueID, string CallID, string PropertyName, object DefaultValue)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "GetCallProperty", out Queue))
                return DefaultValue ?? string.Empty;

            return Queue.GetCallProperty(CallID, PropertyName, DefaultValue);
        }

        internal static RESULT SetCallProperty(string QueueID, string CallID, string PropertyName, object PropertyValue)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "SetCallProperty", out Queue))
                return RESULT.NotFound;

            return Queue.SetCallProperty(CallID, PropertyName, PropertyValue);
        }

        /// <summary>
        /// An unknown queue gives the default as it was given, as a missing property does in
        /// Queue.
        /// </summary>
        internal static object GetQueueProperty(string QueueID, string PropertyName, object DefaultValue)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "GetQueueProperty", out Queue))
                return DefaultValue;

            return Queue.GetQueueProperty(PropertyName, DefaultValue);
        }

        internal static RESULT SetQueueProperty(string QueueID, string PropertyName, object PropertyValue)
        {
            Queue Queue;
            if (!TryGetQueue(QueueID, "SetQueueProperty", out Queue))
                return RESULT.NotFound;

            return Queue.SetQueueProperty(PropertyName, PropertyValue);
        }
        #endregion attributes

        #region queuesInterna
        /// <summary>
        /// Looks the queue up under the lock; the caller then works on the queue outside it, as
        /// Queue guards itself. A null QueueID counts as unknown.
        /// </summary>
        private static bool TryGetQueue(string QueueID, string MethodName, out Queue Queue)
        {
            Queue = null;
            bool Found;
            lock (LockQueues)
            {
                Found = QueueID != null && QueuesCollection.TryGetValue(QueueID, out Queue);
            }
            if (!Found)
                Tracing.Controller.LogVerbose("QueueController::Queues:" + MethodName + ":Queue not found, QueueID=" + QueueID);

            return Found;
        }
        #endregion queuesInterna
    }
}
