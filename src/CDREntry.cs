/*
 * Collects the call detail record for one call and writes it to an ODBC target. A case-insensitive
 * dictionary holds the current field values, and a DataTable holds snapshot rows. A snapshot row
 * is added when the call's state or parties change. The SetCDRProperty overloads update the fields
 * and take these snapshots. On disconnect they add a final row, fill the connect and end dates
 * into the rows, and set WriteCDR so the caller knows to call WriteCDREntry. WriteCDREntry turns
 * each row into one parameterized INSERT aimed at a text file or an SQL table, chosen by
 * CDR.CDRType. One ReaderWriterLockSlim guards both the dictionary and the table.
 */
using System; 
using System.Threading; 
using System.Collections.Generic; 
using IpPbxCDSSharedLib.Client; 
using System.Windows.Forms; 
using System.Diagnostics; 
using System.Data; 
using System.Data.Odbc;

namespace PriviTro
{
    /// <summary>
    /// This class holds one CDR entry for one call
    /// </summary>
    internal class CDREntry
    {
        /// <summary>
        /// Current field values keyed by CDR field name, compared ignoring case, so "cdrstate" and
        /// "CDRState" address the same entry.
        /// </summary>
        private readonly Dictionary<string, object> CDRFieldsCollection = new Dictionary<string, object> ( StringComparer.OrdinalIgnoreCase );
        /// <summary>
        /// NoRecursion still lets a thread holding the upgradeable read lock enter the write lock,
        /// which both SetCDRProperty overloads rely on; re-entering a mode the thread already holds
        /// throws instead.
        /// </summary>
        private readonly ReaderWriterLockSlim       CDRLock             = new ReaderWriterLockSlim ( LockRecursionPolicy.NoRecursion );
        /// <summary>
        /// Each row is a frozen copy of CDRFieldsCollection taken at one point in the call, and
        /// WriteCDREntry writes every row as a separate record.
        /// </summary>
        private readonly DataTable                  CDRDataTable        = new DataTable ( );

        /// <summary>
        /// Initializes a new instance of PriviTro.CDREntry.
        /// </summary>
        /// <param name="NewCallID"></param>
        internal CDREntry ( string NewCallID )
        {
            Tracing.Controller.EnterMethod ( Gurock.SmartInspect.Level.Verbose , "QueueController::CDREntry:Constructor" );
            #region Create CDR data table
            // CDR.CDRKeys maps each field name to a type name; the dictionary gets an entry for
            // every key, but only "String", "DateTime" and "Int" keys get a typed column.
            foreach ( KeyValuePair<string , string> Item in CDR.CDRKeys )
            {
                // Fields start as null and are stored as DBNull when copied into a row, which
                // WriteCDREntry then writes as NULL.
                this.CDRFieldsCollection [ Item.Key ] = null;
                if ( Item.Value == "String" )
                {
                    this.CDRDataTable.Columns.Add ( Item.Key , typeof ( string ) );
                }
                else if ( Item.Value == "DateTime" )
                {
                    this.CDRDataTable.Columns.Add ( Item.Key , typeof ( DateTime ) );
                }
                else if ( Item.Value == "Int" )
                {
                    this.CDRDataTable.Columns.Add ( Item.Key , typeof ( int ) );
                }
            }
            Tracing.Controller.LogDataTable ( Gurock.SmartInspect.Level.Verbose , "QueueController::CDREntry:Constructor:Data table" , this.CDRDataTable );
            // NewCallID must be an integer string; otherwise int.Parse throws out of the
            // constructor.
            this.CDRFieldsCollection [ "CDRCallId" ] = int.Parse ( NewCallID );
            // The initial state; the first SetCDRProperty call that sets a different CDRState
            // snapshots a row still showing "Initialized".
            this.CDRFieldsCollection [ "CDRState" ] = "Initialized";
            #endregion
            Tracing.Controller.LeaveMethod ( Gurock.SmartInspect.Level.Verbose , "QueueController::CDREntry:Constructor" );
        }

        /// <summary>
        /// Sets a CDR property
        /// </summary>
        /// <param name="PropertyName">The name of the property, e.g. OriginationName</param>
        /// <param name="PropertyValue">The value of the property</param>
        /// <param name="WriteCDR">Indicates if CDR should be written.</param>
        /// <returns></returns>
        public RESULT SetCDRProperty ( string PropertyName , object PropertyValue , ref bool WriteCDR )
        {
            Tracing.Controller.EnterThread ( Gurock.SmartInspect.Level.Message , "QueueController::CDREntry:SetCDRProperty" );
            Tracing.Controller.LogVerbose ( "QueueController::CDREntry:SetCDRProperty:PropertyName=" + PropertyName + ", PropertyValue=" + PropertyValue );
            // Stays NotOK if anything below throws, because the exception is only logged.
            RESULT Result = RESULT.NotOK;
            try
            {
                // Order of locks is essential!!!! Upgradeable lock before end write lock. Otherwise deadlock is possible!
                this.CDRLock.EnterUpgradeableReadLock ( );
                // Rows and fields change below, so the write lock keeps WriteCDREntry and GetCDRProperty out.
                this.CDRLock.EnterWriteLock ( );
                #region Handle transition (save current CDR line/row before setting new)
                // Is a transition between two states happening?
                if ( (PropertyName.ToLower ( ) == "cdrstate") && (this.CDRFieldsCollection [ "CDRState" ].ToString ( ) != PropertyValue.ToString ( )) )
                {
                    #region a) Changing peer by call? Add old data to log (this), so no information gets lost
                    // Snapshot the values as they were before the change, so the old state and
                    // peer are kept as their own row.
                    DataRow NewRow = this.CDRDataTable.NewRow ( );
                    foreach ( KeyValuePair<string , object> Item in this.CDRFieldsCollection )
                    {
                        // Every dictionary key must exist as a table column; null values become
                        // DBNull.
                        NewRow [ Item.Key ] = Item.Value ?? DBNull.Value;
                    }
                    // The stored timestamp is overwritten with the moment the snapshot was taken.
                    NewRow [ "CDRTimeStamp" ] = DateTime.Now;
                    this.CDRDataTable.Rows.Add ( NewRow );
                    #endregion
                }
                // Is the call disconnected?
                if ( (PropertyName.ToLower ( ) == "cdrstate") && (PropertyValue.ToString ( ) == "Disconnected") )
                {
                    #region b) Add column since call is disconnected - so we have an entry for original peer
                    // Holds new/changed peer
                    this.CDRFieldsCollection [ PropertyName ] = PropertyValue;
                    // Also add a new row with same information since it is missing now at all
                    DataRow NewRow = this.CDRDataTable.NewRow ( );
                    // Unlike the earlier snapshot, this row already carries CDRState
                    // "Disconnected" because the field was set just above.
                    foreach ( KeyValuePair<string , object> Item in this.CDRFieldsCollection )
                    {
                        NewRow [ Item.Key ] = Item.Value ?? DBNull.Value;
                    }
                    NewRow [ "CDRTimeStamp" ] = DateTime.Now;
                    // Example: state "Connected" set to "Disconnected" adds two rows, one showing
                    // Connected and one showing Disconnected. A repeated "Disconnected" call skips
                    // the first snapshot but still adds this row and sets WriteCDR again.
                    this.CDRDataTable.Rows.Add ( NewRow );
                    #endregion
                    #region c) Enrich ALL lines since these information are only now available 
                    // Connect and end dates are only final at disconnect, so they are copied back
                    // into every earlier row too.
                    foreach ( DataRow Row in this.CDRDataTable.Rows )
                    {
                        // These come from the fields as already set by earlier calls; missing
                        // values become DBNull.
                        Row [ "CDRConnectDate" ] = this.CDRFieldsCollection [ "CDRConnectDate" ] ?? DBNull.Value;
                        Row [ "CDREndDate" ] = this.CDRFieldsCollection [ "CDREndDate" ] ?? DBNull.Value;
                    }
                    #endregion
                    #region d) Flag to indicate that write is required NOW!
                    // Tells the caller to write the record now; this method never resets the flag
                    // to false.
                    WriteCDR = true;
                    #endregion
                }
                #endregion
                // Releases only the write lock; the upgradeable read lock is kept, so no other
                // writer can get in before the field update, while readers briefly can.
                this.CDRLock.ExitWriteLock ( );
                #region Add as new property/entry
                try
                {
                    // Upgrades again from the still-held upgradeable lock.
                    this.CDRLock.EnterWriteLock ( );
                    // Applied after the snapshots, so the next transition's snapshot row carries
                    // this value.
                    this.CDRFieldsCollection [ PropertyName ] = PropertyValue;
                }
                finally
                {
                    this.CDRLock.ExitWriteLock ( );
                }
                #endregion
                Result = RESULT.OK;
            }
            catch ( Exception ex )
            {
                Tracing.Controller.LogException ( "QueueController::CDREntry:SetCDRProperty" , ex );
            }
            finally
            {
                // When an exception left the write lock held, it is released here before the
                // upgradeable lock; exiting in the other order is not allowed.
                if ( this.CDRLock.IsWriteLockHeld )
                    this.CDRLock.ExitWriteLock ( );
                this.CDRLock.ExitUpgradeableReadLock ( );
                Tracing.Controller.LeaveThread ( Gurock.SmartInspect.Level.Message , "QueueController::CDREntry:SetCDRProperty" );
            }
            // OK only when snapshot and update both completed.
            return Result;
        }

        /// <summary>
        /// Sets a CDR property
        /// </summary>
        /// <param name="CallEntry"></param>
        /// <param name="WriteCDR">Indicates if CDR should be written.</param>
        /// <returns></returns>
        public RESULT SetCDRProperty ( SWConfigDataClientLib.Proxies.Admin.ActiveCallEntry CallEntry , bool Disconnected , ref bool WriteCDR )
        {
            Tracing.Controller.EnterThread ( Gurock.SmartInspect.Level.Message , "QueueController::CDREntry:SetCDRProperty" );
            Tracing.Controller.LogObject ( Gurock.SmartInspect.Level.Verbose , "QueueController::CDREntry:SetCDRProperty:Call entry" , CallEntry );
            // Stays NotOK if any step throws; the exception is only logged.
            RESULT Result = RESULT.NotOK;
            try
            {
                // Order of locks is essential!!!! Upgradeable lock before end write lock. Otherwise deadlock is possible!
                this.CDRLock.EnterUpgradeableReadLock ( );
                // Rows and fields change below, so the write lock keeps WriteCDREntry and GetCDRProperty out.
                this.CDRLock.EnterWriteLock ( );
                #region Handle transition (save current CDR line/row before setting new)

                // Is a transition between two states happening?
                if ((Disconnected) ||
                    // Inform may come more then once, only add if something really changed
                    (CallEntry.CallStatus.ToString ( ) != (string) this.CDRFieldsCollection [ "CDRState" ]) ||
                    (CallEntry.CalledName != (string) this.CDRFieldsCollection [ "CDRCalledName" ]) ||
                    (CallEntry.CalledNumber != (string) this.CDRFieldsCollection [ "CDRCalledNumber" ]) ||
                    (CallEntry.DestinationName != (string) this.CDRFieldsCollection [ "CDRDestinationName" ]) ||
                    (CallEntry.DestinationNumber != (string) this.CDRFieldsCollection [ "CDRDestinationNumber" ]) ||
                    (CallEntry.OriginationName != (string) this.CDRFieldsCollection [ "CDROriginationName" ]) ||
                    (CallEntry.OriginationNumber != (string) this.CDRFieldsCollection [ "CDROriginationNumber" ]))
                {
                    #region a) Changing peer by call? Add old data to log (this), so no information gets lost
                    // Reached when the call is disconnected or when the status or any name or
                    // number differs from the stored fields, so repeated identical updates add no
                    // rows. The stored values are cast to string for the comparison.
                    DataRow NewRow = this.CDRDataTable.NewRow ( );
                    foreach ( KeyValuePair<string , object> Item in this.CDRFieldsCollection )
                    {
                        NewRow [ Item.Key ] = Item.Value ?? DBNull.Value;
                    }
                    NewRow [ "CDRTimeStamp" ] = DateTime.Now;
                    this.CDRDataTable.Rows.Add ( NewRow );
                    #endregion


                    #region b) Add line/row to store destination information
                    // Compares against the stored state before it is overwritten further down, so
                    // the connect fields are set only on the transition into "Connected".
                    if ((CallEntry.CallStatus.ToString ( ) != (string) this.CDRFieldsCollection [ "CDRState" ]) && (CallEntry.CallStatus.ToString ( ) == "Connected"))
                    {
                        // The connected party is taken from the destination fields at that moment.
                        this.CDRFieldsCollection [ "CDRConnectedName" ] = CallEntry.DestinationName;
                        this.CDRFieldsCollection [ "CDRConnectedNumber" ] = CallEntry.DestinationNumber;
                        // The connect time is the local clock when the change is seen, not a time
                        // from CallEntry.
                        this.CDRFieldsCollection [ "CDRConnectDate" ] = DateTime.Now;
                    } 
                    #endregion


                    // Is the call disconnected?
                    if ( Disconnected )
                    {
                        // Set before the final row so that row carries "Disconnected".
                        this.CDRFieldsCollection [ "CDRState" ] = "Disconnected";

                        #region c) Add line/row in case call is disconnected - this line gets written
                        // Also add a new row with same information since it is potentially missing now at all
                        NewRow = this.CDRDataTable.NewRow ( );
                        // Copies all current fields, including connect data set just above, into
                        // the row that marks the end of the call.
                        foreach ( KeyValuePair<string , object> Item in this.CDRFieldsCollection )
                        {
                            NewRow [ Item.Key ] = Item.Value ?? DBNull.Value;
                        }
                        NewRow [ "CDRTimeStamp" ] = DateTime.Now;
                        this.CDRDataTable.Rows.Add ( NewRow );
                        #endregion

                        #region d) Enrich ALL not written lines since some additional information are only now available 
                        // Fills connect and end dates into every row, including rows snapshotted
                        // before the connect happened.
                        foreach ( DataRow Row in this.CDRDataTable.Rows )
                        {
                            Row [ "CDRConnectDate" ] = this.CDRFieldsCollection [ "CDRConnectDate" ] ?? DBNull.Value;
                            // Unlike the string overload, the end date here is the clock at
                            // disconnect rather than a stored CDREndDate field.
                            Row [ "CDREndDate" ] = DateTime.Now;
                        }
                        #endregion                     

                        #region e) Flag to indicate that write is required NOW!
                        // Only set on disconnect; the caller then writes the record with
                        // WriteCDREntry.
                        WriteCDR = true;
                        #endregion
                    }
                }
                #endregion

                // Keeps the upgradeable read lock so no other writer can change the fields between
                // the snapshot and the update below.
                this.CDRLock.ExitWriteLock ( );
                #region Add as new property/entry
                try
                {
                    this.CDRLock.EnterWriteLock ( );

                    // Once Disconnected is passed, the stored state stays "Disconnected" whatever
                    // CallStatus reports.
                    this.CDRFieldsCollection [ "CDRState" ] = Disconnected ? "Disconnected" : CallEntry.CallStatus.ToString ( );
                    // These values become the baseline for the next call's change check and are
                    // snapshotted on the next change.
                    this.CDRFieldsCollection [ "CDROriginationName" ] = CallEntry.OriginationName;
                    this.CDRFieldsCollection [ "CDROriginationNumber" ] = CallEntry.OriginationNumber;
                    this.CDRFieldsCollection [ "CDRCalledName" ] = CallEntry.CalledName;
                    this.CDRFieldsCollection [ "CDRCalledNumber" ] = CallEntry.CalledNumber;
                    this.CDRFieldsCollection [ "CDRDestinationName" ] = CallEntry.DestinationName;
                    this.CDRFieldsCollection [ "CDRDestinationNumber" ] = CallEntry.DestinationNumber;
                    this.CDRFieldsCollection [ "CDRStartDate" ] = CallEntry.Start.DateTime;
                    // The charges reported by the call entry are stored as CDRCosts.
                    this.CDRFieldsCollection [ "CDRCosts" ] = CallEntry.Charges;
                    this.CDRFieldsCollection [ "CDRDestinationDevice" ] = CallEntry.DestinationDeviceName;
                    this.CDRFieldsCollection [ "CDROriginationDevice" ] = CallEntry.OriginationDeviceName; 
                    this.CDRFieldsCollection [ "CDRProjectNumber" ] = CallEntry.ProjectNumber;
                }
                finally
                {
                    // Released in a nested finally so the upgradeable lock is still exited in the
                    // outer finally.
                    this.CDRLock.ExitWriteLock ( );
                }
                #endregion

                // OK only when the snapshot and the field update both completed.
                Result = RESULT.OK;
            }
            catch ( Exception ex )
            {
                Tracing.Controller.LogException ( "QueueController::CDREntry:SetCDRProperty" , ex );
            }
            finally
            {
                // Releases a write lock left held by an exception before the upgradeable lock, the
                // required exit order.
                if ( this.CDRLock.IsWriteLockHeld )
                    this.CDRLock.ExitWriteLock ( );
                this.CDRLock.ExitUpgradeableReadLock ( );
                Tracing.Controller.LeaveThread ( Gurock.SmartInspect.Level.Message , "QueueController::CDREntry:SetCDRProperty" );
            }
            return Result;
        }

        /// <summary>
        /// Gets a Call Data Record (CDR) property
        /// </summary>
        /// <param name="PropertyName">The property name</param>
        /// <param name="DefaultValue">The default value</param>
        /// <returns></returns>
        public Object GetCDRProperty ( string PropertyName , object DefaultValue )
        {
            Tracing.Controller.EnterThread ( Gurock.SmartInspect.Level.Message , "QueueController::CDREntry:GetCDRProperty" );
            Tracing.Controller.LogVerbose ( "QueueController::CDREntry:GetCDRProperty:PropertyName=" + PropertyName + ", DefaultValue=" + DefaultValue );

            // Preset to the default so that value is returned when the lookup throws.
            Object PropertyValue = DefaultValue;

            try
            {
                // A shared lock: many readers can read at once, but they wait while SetCDRProperty
                // holds the write lock.
                this.CDRLock.EnterReadLock ( );
                // TryGetValue sets PropertyValue to null on a miss, so the default is restored. A
                // key that exists with a null value returns null, not the default.
                if ( !this.CDRFieldsCollection.TryGetValue ( PropertyName , out PropertyValue ) )
                {
                    PropertyValue = DefaultValue;
                }
            }
            catch ( Exception ex )
            {
                Tracing.Controller.LogException ( "QueueController::CDREntry:GetCDRProperty" , ex );
            }
            finally
            {
                this.CDRLock.ExitReadLock ( );
                Tracing.Controller.LogVerbose ( "QueueController::CDREntry:GetCDRProperty:Result=" + PropertyValue );
                Tracing.Controller.LeaveThread ( Gurock.SmartInspect.Level.Message , "QueueController::CDREntry:GetCDRProperty" );
            }

            return PropertyValue;
        }

        /// <summary>
        /// Writes content of current CDR entry to the database (long text version)
        /// </summary>
        /// <returns>RESULT enumeration</returns>
        public RESULT WriteCDREntry ( OdbcConnection Connection , OdbcCommand Command , string TableName , int FileIndex )
        {
            Tracing.Controller.EnterThread ( Gurock.SmartInspect.Level.Message , "QueueController::CDR:WriteCDREntry" );

            // Declared outside the loop so the OdbcException handler can put the failing statement
            // into the event log.
            string SQLString = string.Empty;

            try
            {
                try
                {
                    // Keeps SetCDRProperty from adding or changing rows while they are being
                    // written; readers can still run.
                    this.CDRLock.EnterReadLock ( );
                    Tracing.Controller.LogDataTable ( Gurock.SmartInspect.Level.Message , "QueueController::CDREntry:WriteCDREntry:CDR entries data table" , this.CDRDataTable );
                    // One INSERT per snapshot row, in the order the rows were added.
                    foreach ( DataRow Row in this.CDRDataTable.Rows )
                    {
                        SQLString = string.Empty;
                        string Keys = string.Empty;
                        string Values = string.Empty;
                        // The same Command is reused for every row, so the previous row's
                        // parameters must be cleared.
                        Command.Parameters.Clear ( );
                        // Columns and parameters follow CDR.CDRKeys order. ODBC matches "?"
                        // markers by position, so the AddWithValue order must match the order of
                        // the Values markers.
                        foreach ( KeyValuePair<string , string> Item in CDR.CDRKeys )
                        {
                            Keys = Keys + "[" + Item.Key + "]";
                            // The cell's runtime type picks the encoding; DBNull matches none of
                            // the cases and becomes a literal NULL with no parameter.
                            if ( Row [ Item.Key ] is string )
                            {
                                Values = Values + "[?]";
                                Command.Parameters.AddWithValue ( "@" + Item.Key , Row [ Item.Key ] );
                            }
                            else if ( Row [ Item.Key ] is DateTime && CDR.CDRType == "Text" )
                            {
                                Values = Values + "[?]";
                                // Text target: the date is written with the current culture's
                                // default string form.
                                Command.Parameters.AddWithValue ( "@" + Item.Key , Row [ Item.Key ].ToString ( ) );
                            }
                            else if ( Row [ Item.Key ] is DateTime && CDR.CDRType == "SQL" )
                            {
                                Values = Values + "[?]";
                                // SQL target: the date is written in the sortable "s" pattern
                                // yyyy-MM-ddTHH:mm:ss.
                                Command.Parameters.AddWithValue ( "@" + Item.Key , DateTime.Parse ( Row [ Item.Key ].ToString ( ) ).ToString ( "s" ) );
                            }
                            else if ( Row [ Item.Key ] is int )
                            {
                                Values = Values + "[?]";
                                Command.Parameters.AddWithValue ( "@" + Item.Key , Row [ Item.Key ] );
                            }
                            else
                            {
                                Values = Values + "[NULL]";
                            }
                        }
                        // Example with keys A, B, C: "[A][B][C]" becomes "[A], [B], [C]".
                        Keys = Keys.Replace ( "][" , "], [" );
                        // Example: "[?][NULL][?]" becomes "[?, NULL, ?]", and the two trims below
                        // turn it into "?, NULL, ?".
                        Values = Values.Replace ( "][" , ", " );
                        Values = Values.TrimStart ( '[' );
                        Values = Values.TrimEnd ( ']' );
                        if ( CDR.CDRType == "Text" )
                        {
                            // Text target: TableName plus FileIndex names a .txt file, e.g. "cdr"
                            // and 3 give [cdr3.txt].
                            SQLString = string.Format ( "INSERT INTO [{0}{3}.txt] ({1}) VALUES({2})" , TableName , Keys , Values, FileIndex );
                        }
                        if ( CDR.CDRType == "SQL" )
                        {
                            SQLString = string.Format ( "INSERT INTO [{0}] ({1}) VALUES({2})" , TableName , Keys , Values );
                        }
                        // With a CDRType other than "Text" or "SQL" no statement is built, the row
                        // is skipped and the method still returns OK.
                        if ( !string.IsNullOrEmpty ( SQLString ) )
                        {
                            Command.CommandType = CommandType.Text;
                            Command.CommandText = SQLString;
                            Tracing.Controller.LogSql ( Gurock.SmartInspect.Level.Message , "QueueController::CDREntry:WriteCDREntry:SQL update string" , Command.CommandText );
                            int RowsAffected = Command.ExecuteNonQuery ( );
                            Tracing.Controller.LogInt ( Gurock.SmartInspect.Level.Verbose , "QueueController::CDREntry:WriteCDREntry:SQL update rows affected" , RowsAffected );
                        }
                    }
                    // Rows inserted before a failure stay written; there is no transaction here.
                    return RESULT.OK;
                }
                catch ( OdbcException ex )
                {
                    Tracing.Controller.LogException ( "QueueController::CDREntry:WriteCDREntry" , ex );
                    // ODBC failures also go to the Windows event log under the product name, with
                    // the failing SQL text.
                    EventLog.WriteEntry ( Application.ProductName , SQLString + Environment.NewLine + ex , EventLogEntryType.Warning , 0 );
                    return RESULT.NotSuccessful;
                }
                catch ( Exception ex )
                {
                    // Other exceptions are only logged and fall through to NotOK below.
                    Tracing.Controller.LogException ( "QueueController::CDREntry:WriteCDREntry" , ex );
                }
            }
            finally
            {
                // Runs on every path, including the early returns inside the try.
                this.CDRLock.ExitReadLock ( );
                Tracing.Controller.LeaveThread ( Gurock.SmartInspect.Level.Message , "QueueController::CDREntry:WriteCDREntry" );
            }
            // Reached only after a non-ODBC exception.
            return RESULT.NotOK;
        }
    }
}
