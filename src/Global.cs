/*
 * Keeps a process-wide, case-insensitive property bag of named objects that many threads share
 * behind one reader/writer lock. Reads take the read lock, writes take the write lock, and both
 * return RESULT.NotOK without touching the bag when the licence mode is below Standard.
 * CheckGlobalProperties is a sweep over the bag: it removes each GroupDelivery agent or employee
 * mapping whose paired expiration entry holds a time already passed, together with that expiration
 * entry.
 */
namespace PriviTro
{
    using Gurock.SmartInspect;
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public static class Global
    {
        /// <summary>
        /// Keys compare with OrdinalIgnoreCase, so "Foo" and "FOO" name the same entry, and a later
        /// set of either spelling overwrites the earlier value.
        /// </summary>
        private static readonly Dictionary<string, object> PropertiesCollection = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// NoRecursion means a thread that already holds this lock must not enter it again in the
        /// same mode; the only nested use is CheckGlobalProperties upgrading its upgradeable read
        /// lock to a write lock, which is allowed.
        /// </summary>
        private static readonly ReaderWriterLockSlim GlobalLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);

        /// <summary>
        /// Returns the stored value or DefaultValue when the key is absent. Below the Standard
        /// licence level it returns RESULT.NotOK instead of a property value.
        /// </summary>
        public static Object GetGlobalProperty(string PropertyName, object DefaultValue)
        {
            if (License.Mode >= License.LicenseType.Standard)
            {
                Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Global:GetGlobalProperty");
                Tracing.Controller.LogVerbose("QueueController::Global:GetGlobalProperty:PropertyName=" + PropertyName + ", DefaultValue=" + DefaultValue);
                object PropertyValue = DefaultValue == null ? String.Empty : DefaultValue;

                try
                {
                    // Several threads can read at once, and each reader waits only while a writer
                    // holds the lock.
                    GlobalLock.EnterReadLock();

                    if (PropertiesCollection.TryGetValue(PropertyName, out PropertyValue) == false)
                    {
                        PropertyValue = DefaultValue;
                    }
                }
                catch (Exception ex)
                {
                    Tracing.Controller.LogException("QueueController::Global:GetGlobalProperty", ex);
                }
                finally
                {
                    GlobalLock.ExitReadLock();

                    Tracing.Controller.LogVerbose("QueueController::Global:GetGlobalProperty:Result=" + PropertyValue);
                    Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Global:GetGlobalProperty");
                }

                return PropertyValue;
            }
            return RESULT.NotOK;
        }

        public static RESULT SetGlobalProperty(string PropertyName, object PropertyValue)
        {
            if (License.Mode >= License.LicenseType.Standard)
            {
                Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Global:SetGlobalProperty");
                Tracing.Controller.LogVerbose("QueueController::Global:SetGlobalProperty:PropertyName=" + PropertyName + ", PropertyValue=" + PropertyValue);
                RESULT ResultValue = RESULT.NotOK;

                try
                {
                    GlobalLock.EnterWriteLock();

                    // The indexer adds a new key or replaces an existing one, so a duplicate set
                    // never throws; null is stored as String.Empty.
                    PropertiesCollection[PropertyName] = PropertyValue == null ? String.Empty : PropertyValue;
                    ResultValue = RESULT.OK;
                }
                catch (Exception ex)
                {
                    Tracing.Controller.LogException("QueueController::Global:SetGlobalProperty", ex);
                }
                finally
                {
                    GlobalLock.ExitWriteLock();

                    Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Global:SetGlobalProperty");
                }

                return ResultValue;
            }
            return RESULT.NotOK;
        }

        /// <summary>
        /// No licence check is made here. Both passes run under one upgradeable read lock, so no
        /// writer can change the bag between finding the expired keys and removing them.
        /// </summary>
        public static void CheckGlobalProperties()
        {
            Tracing.Controller.EnterThread(Level.Verbose, "QueueController::Global:CheckGlobalProperties");

            try
            {
                // Only one thread at a time can hold the upgradeable lock, but plain readers can
                // still run during the scan.
                GlobalLock.EnterUpgradeableReadLock();
                List<string> EligibleItems = new List<string>();

                foreach (KeyValuePair<string, object> item in PropertiesCollection)
                {
                    string MappingName = String.Empty;
                    string CallerNumber = String.Empty;
                    // For "GroupDelivery:DeliveryMappingAgent:1001", MappingName becomes "Agent",
                    // CallerNumber becomes "1001", and the expiry key looked up is
                    // "GroupDelivery:DeliveryMappingAgentExpirationTime:1001".
                    if (item.Key.StartsWith("GroupDelivery:DeliveryMappingAgent:"))
                    {
                        MappingName = "Agent";
                    }

                    if (item.Key.StartsWith("GroupDelivery:DeliveryMappingEmployee:"))
                    {
                        MappingName = "Employee";
                    }

                    CallerNumber = item.Key.Replace(String.Format("GroupDelivery:DeliveryMapping{0}:", MappingName), "");
                    object ExpirationObject;
                    // The expiry value is cast to DateTime; a value of any other type throws
                    // InvalidCastException, which the outer catch logs, and the sweep removes
                    // nothing.
                    if (PropertiesCollection.TryGetValue(String.Format("GroupDelivery:DeliveryMapping{0}ExpirationTime:{1}", MappingName, CallerNumber), out ExpirationObject) && DateTime.Now > (DateTime)ExpirationObject)
                    {
                        EligibleItems.Add(item.Key);
                    }
                }

                // Returning here still runs the outer finally, which releases the upgradeable
                // lock.
                if (EligibleItems.Count == 0) return;

                try
                {
                    // Keys are gathered first and removed only after the foreach ends, because a
                    // Dictionary throws if it is changed while being enumerated.
                    GlobalLock.EnterWriteLock();
                    foreach (string Key in EligibleItems)
                    {
                        string MappingName = String.Empty;
                        if (Key.StartsWith("GroupDelivery:DeliveryMappingAgent:"))
                        {
                            MappingName = "Agent";
                        }

                        if (Key.StartsWith("GroupDelivery:DeliveryMappingEmployee:"))
                        {
                            MappingName = "Employee";
                        }

                        PropertiesCollection.Remove(Key);
                        // The expiry key is rebuilt from the mapping key, so
                        // "GroupDelivery:DeliveryMappingAgent:1001" also removes
                        // "GroupDelivery:DeliveryMappingAgentExpirationTime:1001".
                        PropertiesCollection.Remove(Key.Replace(String.Format("GroupDelivery:DeliveryMapping{0}:", MappingName), String.Format("GroupDelivery:DeliveryMapping{0}ExpirationTime:", MappingName)));
                    }
                }
                finally
                {
                    GlobalLock.ExitWriteLock();
                }
            }
            catch (Exception ex)
            {
                Tracing.Controller.LogException("QueueController::Global:CheckGlobalProperties", ex);
            }
            finally
            {
                GlobalLock.ExitUpgradeableReadLock();

                Tracing.Controller.LeaveThread(Level.Verbose, "QueueController::Global:CheckGlobalProperties");
            }
        }
    }
}
