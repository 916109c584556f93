/*
 * Keeps the state of a single call as a case-insensitive dictionary of named values, guarded by
 * one reader-writer lock so several threads can read while a single writer changes it. The
 * constructor seeds the status flags, timestamps and timeouts. GetCallProperty reads a value or
 * computes the call duration, and SetCallProperty stores a value after a licence check. Setting
 * "Status" also switches the flags so that one state flag is true, and stamps the time the call
 * entered that state. Failures inside either method are logged and swallowed; the caller sees only
 * the returned value or RESULT.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

using Gurock.SmartInspect;
using PriviTro;

namespace PriviTro
{
    class Call
    {
        #region public members
        /// <summary>
        /// Set once by the constructor and read or written without taking LockCall.
        /// </summary>
        public string CallID;
        #endregion
        #region private members
        /// <summary>
        /// Values are boxed objects. Flags are stored as bool, times as DateTime and timeouts as
        /// int. SetCallProperty casts these back without checks, so storing another type under one
        /// of these names makes later status changes throw. That exception is caught and reported
        /// as NotOK.
        /// </summary>
        readonly Dictionary<string, object> PropertiesCollection = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// With NoRecursion, a thread that already holds this lock cannot take it again. Neither
        /// method calls the other while the lock is held.
        /// </summary>
        readonly ReaderWriterLockSlim LockCall = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        #endregion

        #region construction
        /// <summary>
        /// Runs without the lock, since the object is not yet shared. Every flag read by the Status
        /// switch is given a bool here, so its unboxing casts find a value from the first call on.
        /// </summary>
        internal Call(string NewCallID)
        {
            Tracing.Controller.EnterMethod(Level.Verbose, "QueueController::Call:Constructor");
            this.CallID = NewCallID;

            // A new call starts as queued with every other state flag false, while "Status" itself
            // reads "Starting", which no switch case maps.
            PropertiesCollection["IsQueued"] = true;
            PropertiesCollection["IsConnected"] = false;
            PropertiesCollection["IsVoicemail"] = false;
            PropertiesCollection["IsVoicemailFinished"] = false;
            PropertiesCollection["IsDisconnected"] = false;
            PropertiesCollection["IsAborted"] = false;
            PropertiesCollection["IsAborting"] = false;
            PropertiesCollection["IsSimpleCallbackRequested"] = false;
            PropertiesCollection["IsCallbackRequested"] = false;
            PropertiesCollection["IsCallback"] = false;
            PropertiesCollection["IsLost"] = false;
            PropertiesCollection["Status"] = "Starting";
            // Each DateTime.Now is read separately, so these start times can differ by a few
            // ticks.
            PropertiesCollection["StartTime"] = DateTime.Now;
            PropertiesCollection["QueuedTime"] = DateTime.Now;
            PropertiesCollection["ConnectedTime"] = DateTime.Now;
            PropertiesCollection["DisconnectedTime"] = DateTime.Now;
            // MinValue marks "never requested"; the "Callback" status case tests for exactly this
            // value before stamping a request time.
            PropertiesCollection["CallbackRequestedTime"] = DateTime.MinValue;
            PropertiesCollection["CallbackTime"] = DateTime.MinValue;
            PropertiesCollection["VoicemailFinishedTime"] = DateTime.Now;
            PropertiesCollection["LostTime"] = DateTime.Now;
            PropertiesCollection["TriggerTime"] = DateTime.Now;
            // The timeout values are stored for callers to read through GetCallProperty; nothing
            // in this class reads them.
            PropertiesCollection["DisconnectTimeout"] = 20;
            PropertiesCollection["AbortTimeout"] = 10;
            PropertiesCollection["LostTimeout"] = 600;
            PropertiesCollection["VoicemailTimeout"] = 60;
            PropertiesCollection["DeadCallTriggerTimeout"] = 60;

            Tracing.Controller.LeaveMethod(Level.Verbose, "QueueController::Call:Constructor");
        }
        #endregion
        #region internal members
        /// <summary>
        /// Takes the read lock, so readers run in parallel but wait for any writer in
        /// SetCallProperty.
        /// </summary>
        public object GetCallProperty(string PropertyName, object DefaultValue)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Call:GetCallProperty");
            Tracing.Controller.LogVerbose("QueueController::Call:GetCallProperty:PropertyName=" + PropertyName + ", DefaultValue=" + DefaultValue);
            // This starting value is returned only if an exception stops the lookup. Otherwise it
            // is overwritten. When the name is missing, DefaultValue is returned as given, so a
            // null default comes back as null, not as an empty string.
            object RetVal = DefaultValue ?? string.Empty;
            try
            {
                LockCall.EnterReadLock();

                // The test is case-sensitive, unlike the dictionary keys. "Duration" is computed
                // on each read and never stored. Another casing such as "duration" falls through
                // to a normal lookup.
                if (PropertyName == "Duration")
                {
                    // The cast truncates, so a StartTime 90.7 seconds ago yields 90. If a caller
                    // has stored a non-DateTime under "StartTime", the cast throws and the
                    // starting value from above is returned.
                    RetVal = (int)DateTime.Now.Subtract((DateTime)PropertiesCollection["StartTime"]).TotalSeconds;
                }
                else if (!PropertiesCollection.TryGetValue(PropertyName, out RetVal))
                {
                    // TryGetValue writes null into RetVal when the key is absent, so the default
                    // must be restored here.
                    RetVal = DefaultValue;
                }
            }
            catch (Exception e)
            {
                // Errors are only logged. The caller gets whatever RetVal held at the time of the
                // failure.
                Tracing.Controller.LogException("QueueController::Call:GetCallProperty", e);
            }
            finally
            {
                // The lock is released in finally, so a failed cast or lookup cannot leave it held
                // and block later writers.
                LockCall.ExitReadLock();
                Tracing.Controller.LogVerbose("QueueController::Call:GetCallProperty:Result=" + RetVal);
                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Call:GetCallProperty");
            }
            return RetVal;
        }

        /// <summary>
        /// Returns OK when the value was stored. NotAllowed means a Standard licence refused it,
        /// and NotOK means an exception occurred. In both of those cases the value is not written.
        /// </summary>
        public RESULT SetCallProperty(string PropertyName, object PropertyValue)
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Call:SetCallProperty");
            Tracing.Controller.LogVerbose("QueueController::Call:SetCallProperty:PropertyName=" + PropertyName + ", PropertyValue=" + PropertyValue);
            // The licence checks below can only downgrade this to NotAllowed; it becomes OK only
            // after the value is stored.
            RESULT RetVal = RESULT.NotOK;
            try
            {
                LockCall.EnterWriteLock();

                // #license
                if (License.Mode == License.LicenseType.Standard)
                {
                    // These checks apply only in Standard mode; other modes skip straight to
                    // storing. A null PropertyValue for any name listed here throws on ToString,
                    // which is caught and returns NotOK.
                    switch (PropertyName)
                    {
                        // The destination must start with "Simple" and contain none of | [ ] or a
                        // comma. "Simple 12" passes, while "Simple 1,2" and "Group 12" are
                        // refused.
                        case "ForwardingDestination":
                            if (PropertyValue.ToString().Contains("|")) RetVal = RESULT.NotAllowed;
                            if (PropertyValue.ToString().Contains("[")) RetVal = RESULT.NotAllowed;
                            if (PropertyValue.ToString().Contains("]")) RetVal = RESULT.NotAllowed;
                            if (PropertyValue.ToString().Contains(",")) RetVal = RESULT.NotAllowed;
                            if (!PropertyValue.ToString().StartsWith("Simple")) RetVal = RESULT.NotAllowed;
                            break;
                        // Refuses a pipe or the sequences ",0" and ",1". For example,
                        // "hello.wav,1" is refused, but "hello.wav" passes.
                        case "AnnouncementWelcome":
                            if (PropertyValue.ToString().Contains("|")) RetVal = RESULT.NotAllowed;
                            if (PropertyValue.ToString().Contains(",0")) RetVal = RESULT.NotAllowed;
                            if (PropertyValue.ToString().Contains(",1")) RetVal = RESULT.NotAllowed;
                            break;
                        case "AnnouncementFile":
                            if (PropertyValue.ToString().Contains("|")) RetVal = RESULT.NotAllowed;
                            break;
                        // This and the following cases compare the string form exactly with "0".
                        // Values such as "00", " 0" or "1" are refused, so Standard mode can only
                        // switch these features off.
                        case "EscalationTimeout":
                            if (PropertyValue.ToString() != "0") RetVal = RESULT.NotAllowed;
                            break;
                        case "SelectionTimeout":
                            if (PropertyValue.ToString() != "0") RetVal = RESULT.NotAllowed;
                            break;
                        case "NotConnectedMailNotification":
                            if (PropertyValue.ToString() != "0") RetVal = RESULT.NotAllowed;
                            break;
                        case "ClosedMailNotification":
                            if (PropertyValue.ToString() != "0") RetVal = RESULT.NotAllowed;
                            break;
                        case "DisconnectMailNotification":
                            if (PropertyValue.ToString() != "0") RetVal = RESULT.NotAllowed;
                            break;
                        case "InstantDelivery":
                            if (PropertyValue.ToString() != "0") RetVal = RESULT.NotAllowed;
                            break;
                        case "CustomDelivery":
                            if (PropertyValue.ToString() != "0") RetVal = RESULT.NotAllowed;
                            break;
                        case "LastAgentDelivery":
                            if (PropertyValue.ToString() != "0") RetVal = RESULT.NotAllowed;
                            break;
                        default:
                            break;
                    }
                }

                // NotAllowed leaves the dictionary untouched, including the status flags.
                if ( RetVal != RESULT.NotAllowed ) {
                    if (PropertyName == "Status")
                    {
                        // A non-string value throws here, before any flag is changed, so the call
                        // is unchanged and NotOK is returned. A null Status matches no case and is
                        // stored as an empty string. Unknown names change no flags but are still
                        // stored.
                        switch ((string)PropertyValue)
                        {
                            case "Queued":
                                // Each state's timestamp is taken only on entry from another
                                // state. Setting "Queued" twice keeps the first QueuedTime. This
                                // case leaves IsVoicemailFinished as it was.
                                if (!(Boolean)PropertiesCollection["IsQueued"])
                                {
                                    PropertiesCollection["QueuedTime"] = DateTime.Now;
                                }
                                PropertiesCollection["IsQueued"] = true;
                                PropertiesCollection["IsConnected"] = false;
                                PropertiesCollection["IsVoicemail"] = false;
                                PropertiesCollection["IsDisconnected"] = false;
                                PropertiesCollection["IsAborted"] = false;
                                PropertiesCollection["IsCallback"] = false;
                                PropertiesCollection["IsCallbackRequested"] = false;
                                PropertiesCollection["IsLost"] = false;
                                break;
                            case "Connected":
                                if (!(Boolean)PropertiesCollection["IsConnected"])
                                {
                                    PropertiesCollection["ConnectedTime"] = DateTime.Now;
                                }
                                PropertiesCollection["IsQueued"] = false;
                                PropertiesCollection["IsConnected"] = true;
                                PropertiesCollection["IsVoicemail"] = false;
                                PropertiesCollection["IsVoicemailFinished"] = false;
                                PropertiesCollection["IsDisconnected"] = false;
                                PropertiesCollection["IsAborted"] = false;
                                PropertiesCollection["IsCallback"] = false;
                                PropertiesCollection["IsCallbackRequested"] = false;
                                PropertiesCollection["IsLost"] = false;
                                break;
                            // Entering voicemail stamps ConnectedTime, not a separate voicemail
                            // time, so ConnectedTime records whichever came first of connect and
                            // voicemail since the last state change.
                            case "Voicemail":
                                if (!(Boolean)PropertiesCollection["IsVoicemail"])
                                {
                                    PropertiesCollection["ConnectedTime"] = DateTime.Now;
                                }
                                PropertiesCollection["IsQueued"] = false;
                                PropertiesCollection["IsConnected"] = false;
                                PropertiesCollection["IsVoicemail"] = true;
                                PropertiesCollection["IsVoicemailFinished"] = false;
                                PropertiesCollection["IsDisconnected"] = false;
                                PropertiesCollection["IsAborted"] = false;
                                PropertiesCollection["IsCallback"] = false;
                                PropertiesCollection["IsCallbackRequested"] = false;
                                PropertiesCollection["IsLost"] = false;
                                break;
                            case "VoicemailFinished":
                                if (!(Boolean)PropertiesCollection["IsVoicemailFinished"])
                                {
                                    PropertiesCollection["VoicemailFinishedTime"] = DateTime.Now;
                                }
                                PropertiesCollection["IsQueued"] = false;
                                PropertiesCollection["IsConnected"] = false;
                                PropertiesCollection["IsVoicemail"] = false;
                                PropertiesCollection["IsVoicemailFinished"] = true;
                                PropertiesCollection["IsDisconnected"] = false;
                                PropertiesCollection["IsAborted"] = false;
                                PropertiesCollection["IsCallback"] = false;
                                PropertiesCollection["IsCallbackRequested"] = false;
                                PropertiesCollection["IsLost"] = false;
                                break;
                            case "Disconnected":
                                if (!(Boolean)PropertiesCollection["IsDisconnected"])
                                {
                                    PropertiesCollection["DisconnectedTime"] = DateTime.Now;
                                }
                                PropertiesCollection["IsQueued"] = false;
                                PropertiesCollection["IsConnected"] = false;
                                PropertiesCollection["IsVoicemail"] = false;
                                PropertiesCollection["IsVoicemailFinished"] = false;
                                PropertiesCollection["IsDisconnected"] = true;
                                PropertiesCollection["IsAborted"] = false;
                                PropertiesCollection["IsCallback"] = false;
                                PropertiesCollection["IsCallbackRequested"] = false;
                                PropertiesCollection["IsLost"] = false;
                                break;
                            // The abort time goes under "AbortedTime", which the constructor does
                            // not seed. Until the first abort, reading it returns the caller's
                            // default.
                            case "Aborted":
                                if (!(Boolean)PropertiesCollection["IsAborted"])
                                {
                                    PropertiesCollection["AbortedTime"] = DateTime.Now;
                                }
                                PropertiesCollection["IsQueued"] = false;
                                PropertiesCollection["IsConnected"] = false;
                                PropertiesCollection["IsVoicemail"] = false;
                                PropertiesCollection["IsVoicemailFinished"] = false;
                                PropertiesCollection["IsDisconnected"] = false;
                                PropertiesCollection["IsAborted"] = true;
                                PropertiesCollection["IsCallback"] = false;
                                PropertiesCollection["IsCallbackRequested"] = false;
                                PropertiesCollection["IsLost"] = false;
                                break;
                            case "Lost":
                                if (!(Boolean)PropertiesCollection["IsLost"])
                                {
                                    PropertiesCollection["LostTime"] = DateTime.Now;
                                }
                                PropertiesCollection["IsQueued"] = false;
                                PropertiesCollection["IsConnected"] = false;
                                PropertiesCollection["IsVoicemail"] = false;
                                PropertiesCollection["IsVoicemailFinished"] = false;
                                PropertiesCollection["IsDisconnected"] = false;
                                PropertiesCollection["IsAborted"] = false;
                                PropertiesCollection["IsCallback"] = false;
                                PropertiesCollection["IsCallbackRequested"] = false;
                                PropertiesCollection["IsLost"] = true;
                                break;
                            // CallbackTime is written before CallbackRequestedTime is checked. If
                            // "Callback requested" came first, its earlier time is kept; otherwise
                            // both times end up almost equal.
                            case "Callback":
                                if (!(Boolean)PropertiesCollection["IsCallback"])
                                {
                                    PropertiesCollection["CallbackTime"] = DateTime.Now;
                                }
                                // in some cases (after Wakeup, IPpbx callback) PropertiesCollection["CallbackRequestedTime"] is not reset
                                if ((DateTime)PropertiesCollection["CallbackRequestedTime"] == DateTime.MinValue)
                                {
                                    PropertiesCollection["CallbackRequestedTime"] = DateTime.Now;
                                }
                                PropertiesCollection["IsQueued"] = false;
                                PropertiesCollection["IsConnected"] = false;
                                PropertiesCollection["IsVoicemail"] = false;
                                PropertiesCollection["IsVoicemailFinished"] = false;
                                PropertiesCollection["IsDisconnected"] = false;
                                PropertiesCollection["IsAborted"] = false;
                                PropertiesCollection["IsCallback"] = true;
                                PropertiesCollection["IsCallbackRequested"] = false;
                                PropertiesCollection["IsLost"] = false;
                                break;
                            // IsCallbackRequested is cleared again by every other status case, but
                            // CallbackRequestedTime is not reset by any of them.
                            case "Callback requested":
                                if (!(Boolean)PropertiesCollection["IsCallbackRequested"])
                                {
                                    PropertiesCollection["CallbackRequestedTime"] = DateTime.Now;
                                }
                                PropertiesCollection["IsQueued"] = false;
                                PropertiesCollection["IsConnected"] = false;
                                PropertiesCollection["IsVoicemail"] = false;
                                PropertiesCollection["IsVoicemailFinished"] = false;
                                PropertiesCollection["IsDisconnected"] = false;
                                PropertiesCollection["IsAborted"] = false;
                                PropertiesCollection["IsCallback"] = false;
                                PropertiesCollection["IsCallbackRequested"] = true;
                                PropertiesCollection["IsLost"] = false;
                                break;
                            // "Aborting" sets only IsAborting and leaves every other flag as it
                            // was. No other case here clears IsAborting.
                            case "Aborting":
                                PropertiesCollection["IsAborting"] = true;
                                break;
                        }
                    }

                    // The raw value is stored after the bookkeeping, so "Status" holds the name
                    // just set, and null is stored as an empty string.
                    PropertiesCollection[PropertyName] = PropertyValue ?? string.Empty;
                    RetVal = RESULT.OK;
                }
            }
            catch (Exception e)
            {
                // After an exception, earlier flag changes in the same call stay in place, but the
                // property itself is not stored.
                Tracing.Controller.LogException("QueueController::Call:SetCallProperty", e);
            }
            finally
            {
                // Released in finally even after an exception, so one failed write does not block
                // all later reads and writes to this call.
                LockCall.ExitWriteLock();

                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Call:SetCallProperty");
            }
            return RetVal;
        }
        #endregion
    }
}
