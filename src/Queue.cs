/*
 * Keeps one call queue: a case-insensitive map from call IDs to Call objects, plus a bag of queue
 * properties, both guarded by one ReaderWriterLockSlim. Queue order is the enumeration order of
 * CallsCollection, which AddQueueCall and MoveCall rebuild by copying, clearing and re-adding
 * entries. Only calls flagged IsQueued or IsCallbackRequested count as waiting, and those flags
 * drive the reported size, a call's Position and the capacity check. CheckCalls is the periodic
 * sweep: it counts call states, drops calls whose timeouts expired, marks the first waiting
 * callback request and publishes the counts to global counters. Most entry points take the lock
 * themselves, then log any exception and return NotOK or the fallback value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Gurock.SmartInspect;

namespace PriviTro
{

    /// <summary>
    /// The class does no scheduling of its own and changes state only when one of its methods is
    /// called, so timeouts take effect only when CheckCalls runs.
    /// </summary>
    internal class Queue
    {
        /// <summary>
        /// Public and unlocked; the constructor writes it, and CheckCalls reads it as the counter
        /// instance name.
        /// </summary>
        public string QueueID;
        /// <summary>
        /// Queue-level settings with case-insensitive keys. The constructor stores QueueName
        /// (string) and QueueSize (int). Other keys, such as State, exist only after
        /// SetQueueProperty stores them, and readers cast the stored object to the type they
        /// expect.
        /// </summary>
        private readonly Dictionary<string, object> PropertiesCollection = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Waiting and finished calls, keyed case-insensitively by call ID. Its enumeration order
        /// is treated as queue order, position 1 first. It is rebuilt by copy, Clear and re-add
        /// whenever a call is inserted other than at the end, or moved.
        /// </summary>
        private readonly Dictionary<string, Call> CallsCollection = new Dictionary<string, Call>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards both dictionaries. Under NoRecursion, a thread that already holds it must not
        /// call another locking method of this class, or LockRecursionException is thrown. For that
        /// reason GetQueueSize, GetCallPosition, ContainsCall and TryGetCall take no lock and rely
        /// on the caller's.
        /// </summary>
        private readonly ReaderWriterLockSlim LockQueue = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        #region constructor
        /// <summary>
        /// Seeds the two properties that other methods read with hard casts. No State is stored
        /// here, so the State lookup in AddQueueCall throws until SetQueueProperty has stored it.
        /// </summary>
        internal Queue(string NewQueueID, string NewQueueName, int NewQueueSize)
        {
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::Queue:Constructor");

            this.QueueID = NewQueueID;
            PropertiesCollection["QueueName"] = NewQueueName;
            PropertiesCollection["QueueSize"] = NewQueueSize;

            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::Queue:Constructor");
        }
        #endregion constructor

        #region queue
        /// <summary>
        /// Reports the name, the configured capacity and the current number of waiting calls
        /// through ref parameters. A missing name reads as empty and a missing size as -1. The
        /// return inside the try still runs the finally, so the lock is released and the values are
        /// logged before OK leaves. Only an exception reaches the NotOK return at the end, with the
        /// ref values left as far as they were assigned.
        /// </summary>
        internal RESULT GetQueueAttributes(ref string QueueName, ref int QueueSize, ref int ActQueueSize)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:GetQueueAttributes");

            try
            {
                LockQueue.EnterReadLock();

                QueueName = PropertiesCollection.ContainsKey("QueueName") ? (string)PropertiesCollection["QueueName"] : string.Empty;
                QueueSize = PropertiesCollection.ContainsKey("QueueSize") ? (int)PropertiesCollection["QueueSize"] : -1;

                // Runs under this method's read lock; GetQueueSize takes none, because re-entering
                // the lock would throw.
                ActQueueSize = GetQueueSize();

                return RESULT.OK;
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Call:GetQueueAttributes", e);
            }
            finally
            {
                LockQueue.ExitReadLock();
                Tracing.Controller.LogVerbose("QueueController::Queue:GetQueueAttributes:QueueName=" + QueueName + ", QueueSize=" + QueueSize + ", ActQueueSize=" + ActQueueSize);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Call:GetQueueAttributes");
            }

            return RESULT.NotOK;
        }

        /// <summary>
        /// Partial update: an empty name, or a size of zero or less, leaves that stored value
        /// unchanged. For example, ("", 10) changes only QueueSize, and ("Sales", 0) changes only
        /// the name. A null name is not equal to string.Empty, so it is stored as null.
        /// </summary>
        internal RESULT SetQueueAttributes(string QueueName, int QueueSize)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:SetQueueAttributes");
            Tracing.Controller.LogVerbose("QueueController::Call:SetQueueAttributes:QueueName=" + QueueName + ", QueueSize=" + QueueSize);

            RESULT Result = RESULT.NotOK;
            try
            {
                LockQueue.EnterWriteLock();

                if (QueueName != string.Empty)
                    PropertiesCollection["QueueName"] = QueueName;

                if (QueueSize > 0)
                    PropertiesCollection["QueueSize"] = QueueSize;

                Result = RESULT.OK;
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Call:SetQueueAttributes", e);
            }
            finally
            {
                LockQueue.ExitWriteLock();
                Tracing.Controller.LogVerbose("QueueController::Queue:SetQueueAttributes:Result=" + Result);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Call:SetQueueAttributes");
            }

            return Result;
        }

        /// <summary>
        /// Counts waiting calls, meaning IsQueued or IsCallbackRequested is true; other calls still
        /// held in the dictionary are not counted. The caller must hold LockQueue. Example: A
        /// (IsQueued), B (IsConnected only) and C (IsCallbackRequested) give 2. On an exception,
        /// the count reached so far is returned.
        /// </summary>
        private int GetQueueSize()
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:GetQueueSize");
            int QueueSize = 0;
            try
            {
                foreach (KeyValuePair<string, Call> Call in CallsCollection)
                {
                    // The hard (bool) casts expect these properties to hold booleans; any other
                    // stored type throws and ends the count early.
                    if ((bool)Call.Value.GetCallProperty("IsQueued", false) || (bool)Call.Value.GetCallProperty("IsCallbackRequested", false))
                        QueueSize++;
                }
                return QueueSize;

            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:GetQueueSize", e);
            }
            finally
            {
                Tracing.Controller.LogVerbose("QueueController::Queue:GetQueueSize:Result=" + QueueSize);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:GetQueueSize");
            }
            return QueueSize;
        }
        #endregion queue

        #region call
        /// <summary>
        /// Adds a new call at a position chosen by Priority, or re-arms an existing one. For a new
        /// call the result is QueueClosed when State is "Closed", SizeExceeded when waiting calls
        /// now exceed QueueSize, and OK otherwise. In all three cases the call stays in the
        /// collection, so the caller decides whether to remove it. A Priority other than "1", "2"
        /// or "3" matches no case: the new Call is created but not stored.
        /// </summary>
        internal RESULT AddQueueCall(string CallID, string Priority)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:AddQueueCall");
            Tracing.Controller.LogVerbose("QueueController::Queue:AddQueueCall:CallID=" + CallID + ", Priority=" + Priority);

            RESULT Result = RESULT.NotOK;
            try
            {
                LockQueue.EnterWriteLock();
                // Relies on QueueSize holding an int, as the constructor stores it.
                Tracing.Controller.LogInt(Level.Verbose, "QueueController::Queue:AddQueueCall:QueueSize", (int)PropertiesCollection["QueueSize"]);

                if (!ContainsCall(CallID))
                {
                    Call Call = new Call(CallID);
                    switch (Priority)
                    {
                        // Priority 1 puts the new call before every existing call. The entries are
                        // copied, the collection cleared, the new call added first and the copies
                        // re-added in their old order; for example, [A, B] plus X gives [X, A, B].
                        case "1":
                            Tracing.Controller.LogVerbose("QueueController::Queue:AddQueueCall:Adding call at top of queue");
                            Dictionary<string, Call> CallsAfter = new Dictionary<string, Call>(CallsCollection);
                            CallsCollection.Clear();
                            CallsCollection.Add(CallID, Call);
                            foreach (var element in CallsAfter) CallsCollection.Add(element.Key, element.Value);
                            break;
                        // Priority 2 rebuilds the collection in its existing order and appends the
                        // new call at the end; for example, [A, B] plus X gives [A, B, X].
                        case "2":
                            Tracing.Controller.LogVerbose("QueueController::Queue:AddQueueCall:Adding call to bottom of queue");
                            Dictionary<string, Call> CallsBefore = new Dictionary<string, Call>(CallsCollection);
                            CallsCollection.Clear();
                            foreach (var element in CallsBefore) CallsCollection.Add(element.Key, element.Value);
                            CallsCollection.Add(CallID, Call);
                            break;
                        // Priority 3 puts the new call directly before the first existing call
                        // whose own stored Priority property is "2", or at the end when there is
                        // none. Example: A ("1"), B ("2") and C ("2") plus X give [A, X, B, C].
                        case "3":
                            Tracing.Controller.LogVerbose("QueueController::Queue:AddQueueCall:Adding call at top of queue (after other prio 1 calls)");
                            Dictionary<string, Call> ExistingCalls = new Dictionary<string, Call>(CallsCollection);
                            bool Added = false;
                            CallsCollection.Clear();
                            foreach (var ExistingCall in ExistingCalls)
                            {
                                // Added makes the insert happen only once, before the first
                                // priority-2 call rather than before each one.
                                if (Added == false && ((string)ExistingCall.Value.GetCallProperty("Priority", string.Empty)) == "2")
                                {
                                    CallsCollection.Add(CallID, Call);
                                    Added = true;
                                }
                                CallsCollection.Add(ExistingCall.Key, ExistingCall.Value);
                            }
                            if (Added == false)
                                CallsCollection.Add(CallID, Call);
                            break;
                    }

                    Tracing.Controller.LogDictionary(Level.Verbose, "QueueController::Queue:AddQueueCall:Calls in queue", CallsCollection);

                    // Reached after the insert, so the call is stored even when the queue is
                    // closed. State has no default: if SetQueueProperty never stored it, this
                    // lookup throws KeyNotFoundException. The catch then logs it, and the result
                    // stays NotOK with the call already added.
                    if((string)PropertiesCollection["State"] == "Closed")
                    {
                        Result = RESULT.QueueClosed;
                    }
                    else
                    {
                        // Counted after insertion with a strict comparison, so the new call counts
                        // whenever its IsQueued or IsCallbackRequested flag is already true.
                        // Example: with QueueSize 5, five calls already waiting and a counted new
                        // one give 6 > 5, so SizeExceeded. With four waiting, 5 > 5 is false and
                        // the result is OK.
                        if (GetQueueSize() > (int)PropertiesCollection["QueueSize"])
                            Result = RESULT.SizeExceeded;
                        else
                            Result = RESULT.OK;
                    }                    
                }
                else
                {

                    // A re-added call keeps its place in the order, and the Priority argument is
                    // ignored. Only its flags, times and timeouts are reset. Neither State nor
                    // capacity is checked, so this branch returns OK whenever the call is found.
                    Tracing.Controller.LogVerbose("QueueController::Queue:AddQueueCall:Call already exists in queue, resetting parameters");
                    Call CurrentCall;
                    if (TryGetCall(CallID, out CurrentCall))
                    {
                        // Marks the call waiting again and clears each end-state flag, so
                        // CheckCalls counts it as queued and GetQueueSize and GetCallPosition
                        // include it.
                        CurrentCall.SetCallProperty("IsQueued", true);                        
                        CurrentCall.SetCallProperty("IsConnected", false);
                        CurrentCall.SetCallProperty("IsVoicemail", false);
                        CurrentCall.SetCallProperty("IsVoicemailFinished", false);
                        CurrentCall.SetCallProperty("IsDisconnected", false);
                        CurrentCall.SetCallProperty("IsAborted", false);
                        CurrentCall.SetCallProperty("IsAborting", false);
                        CurrentCall.SetCallProperty("IsSimpleCallbackRequested", false);
                        CurrentCall.SetCallProperty("IsCallbackRequested", false);
                        CurrentCall.SetCallProperty("IsCallback", false);
                        CurrentCall.SetCallProperty("IsLost", false);
                        CurrentCall.SetCallProperty("Status", "Starting");
                        // These time fields restart at now, so the CheckCalls timeouts measured
                        // from them start over; TriggerTime in particular restarts the dead-call
                        // window. The two callback times are set to DateTime.MinValue instead.
                        CurrentCall.SetCallProperty("StartTime", DateTime.Now);
                        CurrentCall.SetCallProperty("QueuedTime", DateTime.Now);
                        CurrentCall.SetCallProperty("ConnectedTime", DateTime.Now);
                        CurrentCall.SetCallProperty("DisconnectedTime", DateTime.Now);
                        CurrentCall.SetCallProperty("CallbackRequestedTime", DateTime.MinValue);
                        CurrentCall.SetCallProperty("CallbackTime", DateTime.MinValue);
                        CurrentCall.SetCallProperty("VoicemailFinishedTime", DateTime.Now);
                        CurrentCall.SetCallProperty("LostTime", DateTime.Now);
                        CurrentCall.SetCallProperty("TriggerTime", DateTime.Now);

                        // Timeouts in seconds, restored to these values. CheckCalls compares
                        // elapsed time against the dead-call trigger, disconnect, abort, lost and
                        // voicemail timeouts.
                        CurrentCall.SetCallProperty("DisconnectTimeOut", 20);
                        CurrentCall.SetCallProperty("AbortTimeOut", 10);
                        CurrentCall.SetCallProperty("VoicemailTimeOut", 60);
                        CurrentCall.SetCallProperty("LostTimeOut", 600);
                        CurrentCall.SetCallProperty("DeadCallTriggerTimeout", 60);

                        Result = RESULT.OK;
                    }

                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:AddQueueCall", e);
            }
            finally
            {
                LockQueue.ExitWriteLock();
                Tracing.Controller.LogVerbose("QueueController::Queue:AddQueueCall:Result=" + Result);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:AddQueueCall");
            }

            return Result;
        }

        /// <summary>
        /// Removes a call by ID and returns NotOK when no such call exists. It takes the write
        /// lock, which CheckCalls can also do from inside its upgradeable read lock; that upgrade
        /// is allowed under NoRecursion.
        /// </summary>
        internal RESULT RemoveQueueCall(string CallID)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:RemoveQueueCall");
            Tracing.Controller.LogVerbose("QueueController::Queue:RemoveQueueCall:CallID=" + CallID);

            RESULT Result = RESULT.NotOK;
            try
            {
                LockQueue.EnterWriteLock();
                if (ContainsCall(CallID))
                {
                    CallsCollection.Remove(CallID);
                    Result = RESULT.OK;
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:RemoveQueueCall", e);
            }
            finally
            {
                LockQueue.ExitWriteLock();
                Tracing.Controller.LogVerbose("QueueController::Queue:RemoveQueueCall:Result=" + Result);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:RemoveQueueCall");
            }

            return Result;
        }

        /// <summary>
        /// Gives Destination to the first call in queue order whose PickupDestination is empty,
        /// whatever that call's waiting state, and stops there. Returns NotOK when every call
        /// already has a destination or the queue is empty.
        /// </summary>
        internal RESULT PickupQueueCall(string Destination)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:PickupQueueCall");
            Tracing.Controller.LogVerbose("QueueController::Queue:PickupQueueCall:Destination=" + Destination);

            RESULT Result = RESULT.NotOK;
            try
            {
                LockQueue.EnterWriteLock();
                foreach (KeyValuePair<string, Call> Call in CallsCollection)
                {
                    if ((string)Call.Value.GetCallProperty("PickupDestination", string.Empty) == string.Empty)
                    {
                        Call.Value.SetCallProperty("PickupDestination", Destination);
                        Result = RESULT.OK;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:PickupQueueCall", e);
            }
            finally
            {
                LockQueue.ExitWriteLock();
                Tracing.Controller.LogVerbose("QueueController::Queue:PickupQueueCall:Result=" + Result);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:PickupQueueCall");
            }

            return Result;
        }
        #endregion call

        #region attributes
        /// <summary>
        /// Reads one property of one call under the read lock. "Position" is not stored but
        /// computed, and for it the call need not exist. For an unknown call the result is
        /// DefaultValue, or string.Empty when that is null. For a known call, DefaultValue is
        /// passed to Call.GetCallProperty unchanged, null included.
        /// </summary>
        internal object GetCallProperty(string CallID, string PropertyName, object DefaultValue)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:GetCallProperty");
            Tracing.Controller.LogVerbose("QueueController::Queue:GetCallProperty:CallID=" + CallID + ", PropertyName=" + PropertyName + ", DefaultValue=" + DefaultValue);
            object PropertyValue = DefaultValue ?? string.Empty;

            try
            {
                LockQueue.EnterReadLock();
                if (PropertyName == "Position")
                {
                    // 1-based position among waiting calls. An ID that is absent or not waiting
                    // yields the total number of waiting calls, for example 3 when three calls
                    // wait; 0 means none is waiting.
                    PropertyValue = GetCallPosition(CallID);
                }
                else
                {
                    Call CurrentCall;
                    if (TryGetCall(CallID, out CurrentCall))
                    {
                        PropertyValue = CurrentCall.GetCallProperty(PropertyName, DefaultValue);
                    }
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:GetCallProperty", e);
            }
            finally
            {
                LockQueue.ExitReadLock();
                Tracing.Controller.LogVerbose("QueueController::Queue:GetCallProperty:Result=" + PropertyValue);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:GetCallProperty");
            }

            return PropertyValue;
        }

        /// <summary>
        /// Writes one property of one call, and also writes it to the call's detail record when the
        /// name is one of CDR.CDRKeys. The result is whatever Call.SetCallProperty returns, or
        /// NotOK for an unknown call or an exception.
        /// </summary>
        internal RESULT SetCallProperty(string CallID, string PropertyName, object PropertyValue)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:SetCallProperty");
            Tracing.Controller.LogVerbose("QueueController::Queue:SetCallProperty:CallID=" + CallID + ", PropertyName=" + PropertyName + ", PropertyValue=" + PropertyValue);

            RESULT Result = RESULT.NotOK;
            try
            {
                LockQueue.EnterReadLock();

                Call CurrentCall;
                if (TryGetCall(CallID, out CurrentCall))
                {
                    Result = CurrentCall.SetCallProperty(PropertyName, PropertyValue);
                    // The call's CDR fields are handed on to its call detail record.
                    if (CDR.CDRKeys.ContainsKey(PropertyName))
                    {
                        // This write happens whatever Result the call returned, NotAllowed
                        // included.
                        CDR.SetCDRProperty(CallID, PropertyName, PropertyValue);
                    }
                    if (Result == RESULT.NotAllowed)
                    {
                        Tracing.Controller.LogMessage("QueueController::Queue:SetCallProperty:Property not allowed, only standard version licensed, removing call from queue");
                        
                    }
                }

            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:SetCallProperty", e);
            }
            finally
            {
                LockQueue.ExitReadLock();
                Tracing.Controller.LogVerbose("QueueController::Queue:SetCallProperty:Result=" + Result);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:SetCallProperty");
            }

            return Result;
        }

        /// <summary>
        /// Looks up a queue property by case-insensitive name. On a miss, DefaultValue itself is
        /// returned, so a null default yields null here, unlike the string.Empty used as the
        /// initial value.
        /// </summary>
        public object GetQueueProperty(string PropertyName, object DefaultValue)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:GetQueueProperty");
            Tracing.Controller.LogVerbose("QueueController::Queue:GetQueueProperty:PropertyName=" + PropertyName + ", DefaultValue=" + DefaultValue);
            object PropertyValue = DefaultValue ?? string.Empty;

            try
            {
                LockQueue.EnterReadLock();
                if (!PropertiesCollection.TryGetValue(PropertyName, out PropertyValue))
                {
                    PropertyValue = DefaultValue;
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:GetQueueProperty", e);
            }
            finally
            {
                LockQueue.ExitReadLock();
                Tracing.Controller.LogVerbose("QueueController::Queue:GetQueueProperty:Result=" + PropertyValue);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:GetQueueProperty");
            }

            return PropertyValue;
        }

        /// <summary>
        /// Stores or overwrites any queue property, QueueName and QueueSize included, with no type
        /// check; a null value is stored as string.Empty. Other methods cast QueueSize to int and
        /// compare State against "Closed", so values written under those names must fit those uses.
        /// </summary>
        public RESULT SetQueueProperty(string PropertyName, object PropertyValue)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:SetQueueProperty");
            Tracing.Controller.LogVerbose("QueueController::Queue:SetQueueProperty:PropertyName=" + PropertyName + ", PropertyValue=" + PropertyValue);

            RESULT Result = RESULT.NotOK;
            try
            {
                LockQueue.EnterWriteLock();
                PropertiesCollection[PropertyName] = PropertyValue ?? string.Empty;
                Result = RESULT.OK;
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:SetQueueProperty", e);
            }
            finally
            {
                LockQueue.ExitWriteLock();
                Tracing.Controller.LogVerbose("QueueController::Queue:SetQueueProperty:Result=" + Result);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:SetQueueProperty");
            }

            return Result;
        }
        #endregion attributes

        #region  pickup
        /// <summary>
        /// Moves a call past the next waiting call in one direction, or to the front. Directions -1
        /// and -2 scan the reversed list: -1 moves the call one waiting call nearer the front, and
        /// -2 moves it to the very front. Any other value scans forward and moves it one waiting
        /// call nearer the end, passing any non-waiting calls in between. Returns NotOK when the
        /// call is absent or no waiting call lies beyond it in that direction.
        /// </summary>
        internal RESULT MoveCall(string CallID, int Direction)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:MoveCall");
            Tracing.Controller.LogVerbose("QueueController::Queue:MoveCall:CallID=" + CallID + ", Direction=" + Direction);

            RESULT Result = RESULT.NotOK;

            try
            {
                LockQueue.EnterWriteLock();
                bool IdSeen = false;
                int CurrentIndex = -1;
                int NewIndex = -1;
                string CurrentId = null;
                // Works on a list of keys in the current queue order; the dictionary is rebuilt
                // from this list at the end.
                List<string> Ids = new List<string>(CallsCollection.Keys);
                if (Direction == -1 || Direction == -2)
                {
                    // Reversing lets the same forward scan handle upward moves; the list is
                    // reversed back afterwards.
                    Ids.Reverse();
                }
                foreach (string Id in Ids)
                {
                    // The first waiting call found after the target decides the move. Removing the
                    // target from its lower index shifts that call down by one, so inserting at
                    // its old index places the target right after it. Example, forward with [A, B,
                    // C] all waiting and A moved: CurrentIndex is 0 and NewIndex 1, removing gives
                    // [B, C], and inserting gives [B, A, C]. With -2, NewIndex is the last index,
                    // which becomes the front once the list is reversed back.
                    if (IdSeen == true && ((bool)CallsCollection[Id].GetCallProperty("IsQueued", false) || (bool)CallsCollection[Id].GetCallProperty("IsCallbackRequested", false)))
                    {
                        NewIndex = (Direction != -2) ? (Ids.IndexOf(Id)) : (Ids.Count - 1);
                        Ids.RemoveAt(CurrentIndex);
                        Ids.Insert(NewIndex, CurrentId);
                        Result = RESULT.OK;
                        // Leaving right after changing Ids is required: the foreach is enumerating
                        // that list, and advancing it after a change would throw
                        // InvalidOperationException.
                        break;
                    }

                    // Exact, case-sensitive match against CallID; only the first match is taken.
                    if (Id == CallID && IdSeen == false)
                    {
                        CurrentIndex = Ids.IndexOf(Id);
                        CurrentId = Id;
                        IdSeen = true;
                    }
                }
                if (Direction == -1 || Direction == -2)
                {
                    Ids.Reverse();
                }
                // Rebuilt even when nothing moved, in which case the order stays the same.
                Dictionary<string, Call> tempCalls = new Dictionary<string, Call>(CallsCollection);
                CallsCollection.Clear();
                foreach (string id in Ids)
                {
                    CallsCollection.Add(id, tempCalls[id]);
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:MoveCall", e);
            }
            finally
            {
                LockQueue.ExitWriteLock();
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:MoveCall");
            }

            return Result;

        }

        /// <summary>
        /// Assigns a destination to one named call, whatever its state or any destination it
        /// already has, and returns the Call's own result; NotOK for an unknown ID.
        /// </summary>
        internal RESULT PickupCall(string CallID, string PickupDestination)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:PickupCall");
            Tracing.Controller.LogVerbose("QueueController::Queue:PickupCall:CallID=" + CallID + ", PickupDestination=" + PickupDestination);

            RESULT Result = RESULT.NotOK;
            try
            {
                LockQueue.EnterReadLock();
                Call pickupCall;
                if (TryGetCall(CallID, out pickupCall))
                {
                    Result = pickupCall.SetCallProperty("PickupDestination", PickupDestination);
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:PickupCall", e);
            }
            finally
            {
                LockQueue.ExitReadLock();
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:PickupCall");
            }

            return Result;
        }

        /// <summary>
        /// Clears the call's PickupDestination, so PickupQueueCall can give the call out again.
        /// </summary>
        internal RESULT AbortPickup(string CallID)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:AbortPickup");
            Tracing.Controller.LogVerbose("QueueController::Queue:AbortPickup:CallID=" + CallID);

            RESULT Result = RESULT.NotOK;
            try
            {
                LockQueue.EnterReadLock();
                Call pickupCall;
                if (TryGetCall(CallID, out pickupCall))
                {
                    Result = CallsCollection[CallID].SetCallProperty("PickupDestination", string.Empty);
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:AbortPickup", e);
            }
            finally
            {
                LockQueue.ExitReadLock();
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:AbortPickup");
            }

            return Result;
        }
        #endregion pickup

        #region control
        /// <summary>
        /// Returns the 1-based position of CallID among waiting calls, counting in queue order and
        /// stopping at the match. A call that is absent or not waiting is never matched, so the
        /// total number of waiting calls comes back. Example: with A (waiting), B (not waiting) and
        /// C (waiting), both C and B give 2. The caller must hold LockQueue. Unlike MoveCall, the
        /// ID comparison here ignores case.
        /// </summary>
        private int GetCallPosition(string CallID)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:GetCallPosition");
            Tracing.Controller.LogVerbose("QueueController::Queue:GetCallPosition:CallID=" + CallID);

            int CallPosition = 0;
            try
            {
                foreach (KeyValuePair<string, Call> Call in CallsCollection)
                {
                    if ((bool)Call.Value.GetCallProperty("IsQueued", false) || (bool)Call.Value.GetCallProperty("IsCallbackRequested", false))
                    {
                        CallPosition++;
                        if (Call.Key.Equals(CallID, StringComparison.OrdinalIgnoreCase))
                            break;
                    }

                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:GetCallPosition", e);
            }
            finally
            {
                Tracing.Controller.LogVerbose("QueueController::Queue:GetCallPosition:Result=" + CallPosition);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:GetCallPosition");
            }

            return CallPosition;
        }

        /// <summary>
        /// Returns a copy of the call IDs in queue order, so the caller can iterate it after the
        /// lock is released. There is no catch: an exception reaches the caller after the finally
        /// releases the lock.
        /// </summary>
        internal List<string> GetAllCallsIDs()
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:GetAllCallsIDs");

            try
            {
                LockQueue.EnterReadLock();
                return new List<string>(CallsCollection.Keys);
            }
            finally
            {
                LockQueue.ExitReadLock();
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:GetAllCallsIDs");
            }
        }

        /// <summary>
        /// Periodic maintenance pass. Under an upgradeable read lock it counts calls by state,
        /// collects calls whose timeout expired and marks the first waiting callback request.
        /// Collected calls are removed after the scan, because removing inside the foreach would
        /// break the enumeration. The counters are published after the lock is released, using this
        /// pass's local counts.
        /// </summary>
        internal void CheckCalls()
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Queue:CheckCalls");

            int QueuedCalls = 0;
            int ConnectedCalls = 0;
            int LostCalls = 0;
            int CallbackCalls = 0;
            int VoicemailCalls = 0;

            List<string> CallsToRemove = new List<string>();
            try
            {
                // Upgradeable, so RemoveQueueCall can take the write lock later in this same pass.
                // Only one thread at a time may hold this mode, while plain readers can still
                // enter.
                LockQueue.EnterUpgradeableReadLock();

                // Get timeout for deleting dead calls, 60 (sec) per default
                int TriggerTimeout = 60;
                Tracing.Controller.LogInt(Level.Verbose, "QueueController::Queue:CheckCalls:Calls", CallsCollection.Count);

                foreach (KeyValuePair<string, Call> Call in CallsCollection)
                {
                    Tracing.Controller.LogObject(Level.Message, "QueueController::Queue:CheckCalls", Call.Value);
                    // The previous call's timeout serves as the default, so a call without
                    // DeadCallTriggerTimeout inherits the value of the call before it (60 for the
                    // first call). int.Parse throws on a non-numeric value, and the catch then
                    // ends the pass before any removal.
                    TriggerTimeout = int.Parse(Call.Value.GetCallProperty("DeadCallTriggerTimeout", TriggerTimeout).ToString());

                    // Count for performance counters
                    if ((bool)Call.Value.GetCallProperty("IsQueued", false))
                        QueuedCalls++;
                    if ((bool)Call.Value.GetCallProperty("IsConnected", false))
                        ConnectedCalls++;
                    if ((bool)Call.Value.GetCallProperty("IsLost", false))
                        LostCalls++;
                    if ((bool)Call.Value.GetCallProperty("IsVoicemail", false))
                        VoicemailCalls++;
                    if ((bool)Call.Value.GetCallProperty("IsCallback", false))
                        CallbackCalls++;

                    // Remove all calls that are not triggered for at least timeout
                    if ((bool)Call.Value.GetCallProperty("IsQueued", false))
                    {
                        DateTime TriggerTime = (DateTime)Call.Value.GetCallProperty("TriggerTime", DateTime.Now);
                        // Example: with TriggerTime 90 seconds ago and a timeout of 60, 90 > 60
                        // and the call is collected; at exactly 60 it stays. The continue means a
                        // call is collected at most once and skips the later checks.
                        if (DateTime.Now.Subtract(TriggerTime).TotalSeconds > TriggerTimeout)
                        {
                            Tracing.Controller.LogString(Level.Message, "QueueController::Queue:CheckCalls:Remove dead call (dead call trigger timeout expired)", Call.Key);
                            CallsToRemove.Add(Call.Key);
                            continue;
                        }
                    }

                    // Remove all calls that do not came back after disconnect
                    if ((bool)Call.Value.GetCallProperty("IsDisconnected", false))
                    {
                        DateTime DisconnectedTime = (DateTime)Call.Value.GetCallProperty("DisconnectedTime", DateTime.Now);
                        int DisconnectTimeout = int.Parse(Call.Value.GetCallProperty("DisconnectTimeout", 20).ToString());
                        // A timeout of 0 lets any positive elapsed time exceed it, so the call is
                        // collected on the first pass after its disconnect time.
                        if (DateTime.Now.Subtract(DisconnectedTime).TotalSeconds > DisconnectTimeout)
                        {
                            Tracing.Controller.LogString(Level.Message, "QueueController::Queue:CheckCalls:Remove disconnected call", Call.Key);
                            CallsToRemove.Add(Call.Key);
                            continue;
                        }
                    }

                    // Remove all calls for that route query did not came back
                    if ((bool)Call.Value.GetCallProperty("IsAborted", false))
                    {
                        DateTime AbortedTime = (DateTime)Call.Value.GetCallProperty("AbortedTime", DateTime.Now);
                        int AbortTimeout = int.Parse(Call.Value.GetCallProperty("AbortTimeout", 10).ToString());
                        // Same rule as for disconnected calls, measured from AbortedTime, which
                        // the reset in AddQueueCall does not set.
                        if (DateTime.Now.Subtract(AbortedTime).TotalSeconds > AbortTimeout)
                        {
                            Tracing.Controller.LogString(Level.Message, "QueueController::Queue:CheckCalls:Remove aborted call", Call.Key);
                            CallsToRemove.Add(Call.Key);
                            continue;
                        }
                    }

                    // Remove all lost calls after given interval
                    if ((bool)Call.Value.GetCallProperty("IsLost", false))
                    {
                        DateTime LostTime = (DateTime)Call.Value.GetCallProperty("LostTime", DateTime.Now);
                        int LostTimeout = int.Parse(Call.Value.GetCallProperty("LostTimeout", 600).ToString());
                        // A LostTimeout of 0 turns removal off, so lost calls then stay until
                        // RemoveQueueCall is called. Example: a call lost 700 seconds ago with a
                        // timeout of 600 is collected; with 0 it never is.
                        if (DateTime.Now.Subtract(LostTime).TotalSeconds > LostTimeout && LostTimeout != 0)
                        {
                            Tracing.Controller.LogString(Level.Message, "QueueController::Queue:CheckCalls:Remove lost call", Call.Key);
                            CallsToRemove.Add(Call.Key);
                            continue;
                        }
                    }

                    // Remove all finished voicemail calls after given interval
                    if ((bool)Call.Value.GetCallProperty("IsVoicemailFinished", false))
                    {
                        DateTime VoicemailFinishedTime = (DateTime)Call.Value.GetCallProperty("VoicemailFinishedTime", DateTime.Now);
                        int VoicemailTimeout = int.Parse(Call.Value.GetCallProperty("VoicemailTimeout", 60).ToString());
                        // Same scheme for finished voicemail: 0 keeps the call, otherwise it is
                        // collected once VoicemailFinishedTime is older than the timeout.
                        if (DateTime.Now.Subtract(VoicemailFinishedTime).TotalSeconds > VoicemailTimeout && VoicemailTimeout != 0)
                        {
                            Tracing.Controller.LogString(Level.Message, "QueueController::Queue:CheckCalls:Remove voicemail call", Call.Key);
                            CallsToRemove.Add(Call.Key);
                            continue;
                        }
                    }

                    // set first callback request to callback
                    if ((bool)Call.Value.GetCallProperty("IsCallbackRequested", false) && GetCallPosition(Call.Key) == 1)
                    {
                        // Only a callback request at position 1 among all waiting calls qualifies,
                        // so it must be ahead of every IsQueued call too. GetCallPosition
                        // enumerates the same dictionary again under the lock already held; no
                        // keys change inside this loop.
                        Tracing.Controller.LogString(Level.Message, "QueueController::Queue:CheckCalls:Move callback request in callback list", Call.Key);
                        // Only Status is written here; this method leaves IsCallbackRequested as
                        // it is.
                        Call.Value.SetCallProperty("Status", "Callback");
                    }
                }

                // Each RemoveQueueCall upgrades to the write lock in turn, while this thread still
                // holds the upgradeable lock.
                foreach (string Id in CallsToRemove)
                {
                    RemoveQueueCall(Id);
                }
            }
            catch (Exception e)
            {
                // An exception thrown before the removal loop also skips the pending removals. The
                // counters below still run, using the counts reached so far.
                Tracing.Controller.LogException("QueueController::Queue:CheckCalls", e);
            }
            finally
            {
                LockQueue.ExitUpgradeableReadLock();
            }

            try
            {
                // Performance counters
                Globals.PerfCounterAllCallsCount += QueuedCalls + ConnectedCalls + VoicemailCalls;
                // Like the line before, each All total is increased by this pass's count rather
                // than set. Totals therefore grow with every pass and every queue, counting the
                // same call again each time it is seen. The all-calls sum leaves out lost and
                // callback calls.
                Globals.PerfCounterAllCallsQueuedCount += QueuedCalls;
                Globals.PerfCounterAllCallsConnectedCount += ConnectedCalls;
                Globals.PerfCounterAllCallsLostCount += LostCalls;
                Globals.PerfCounterAllCallsCallbackCount += CallbackCalls;
                Globals.PerfCounterAllCallsVoicemailCount += VoicemailCalls;

                // Each per-queue counter object is optional. When one is present, its InstanceName
                // is switched to this QueueID before RawValue is set to this pass's count, because
                // every queue running CheckCalls shares the same static object.
                if (Globals.PerfCounterCallsCount != null)
                {
                    Globals.PerfCounterCallsCount.InstanceName = this.QueueID;
                    // Uses the same sum as the all-calls total above, without lost and callback
                    // calls.
                    Globals.PerfCounterCallsCount.RawValue = QueuedCalls + ConnectedCalls + VoicemailCalls;
                }
                if (Globals.PerfCounterCallsQueuedCount != null)
                {
                    Globals.PerfCounterCallsQueuedCount.InstanceName = this.QueueID;
                    Globals.PerfCounterCallsQueuedCount.RawValue = QueuedCalls;
                }
                if (Globals.PerfCounterCallsConnectedCount != null)
                {
                    Globals.PerfCounterCallsConnectedCount.InstanceName = this.QueueID;
                    Globals.PerfCounterCallsConnectedCount.RawValue = ConnectedCalls;
                }
                if (Globals.PerfCounterCallsLostCount != null)
                {
                    Globals.PerfCounterCallsLostCount.InstanceName = this.QueueID;
                    Globals.PerfCounterCallsLostCount.RawValue = LostCalls;
                }
                if (Globals.PerfCounterCallsCallbackCount != null)
                {
                    Globals.PerfCounterCallsCallbackCount.InstanceName = this.QueueID;
                    Globals.PerfCounterCallsCallbackCount.RawValue = CallbackCalls;
                }
                if (Globals.PerfCounterCallsVoicemailCount != null)
                {
                    Globals.PerfCounterCallsVoicemailCount.InstanceName = this.QueueID;
                    Globals.PerfCounterCallsVoicemailCount.RawValue = VoicemailCalls;
                }
            }
            catch (Exception e)
            {
                Tracing.Controller.LogException("QueueController::Queue:CheckCalls", e);
            }
            finally
            {
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Queue:CheckCalls");
            }
        }
        #endregion control

        #region queueInterna
        /// <summary>
        /// Dictionary lookup without locking; each use inside this class happens while LockQueue is
        /// held. Key matching ignores case.
        /// </summary>
        internal bool ContainsCall(string CallID)
        {
            return CallsCollection.ContainsKey(CallID);
        }

        /// <summary>
        /// Unlocked like ContainsCall; when the ID is unknown it returns false, with Call set to
        /// its default value.
        /// </summary>
        internal bool TryGetCall(string CallID, out Call Call)
        {
            return CallsCollection.TryGetValue(CallID, out Call);
        }
        #endregion queueinterna 
    }
}
