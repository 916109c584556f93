/*
 * Keeps a shared table of active error and warning records, keyed by error code. AddError turns a
 * code into a record with a category, title, description, background text and solution steps, then
 * stores it, replacing any earlier record with that code. RemoveError deletes the record once the
 * condition is gone, and NumberOfErrors reports how many codes are present. Both writers lock on
 * the table itself before changing it, so an add and a remove never modify the dictionary at the
 * same moment.
 */
using System;
using System.Collections.Generic;

namespace PriviTro
{
    /// <summary>
    /// Static and stateless apart from ErrorList, so every caller in the process shares one set of
    /// active errors.
    /// </summary>
    public static class Errors
    {
        #region Member variables
        
        /// <summary>
        /// Holds at most one ErrorInfo per error number, because AddError assigns through the
        /// indexer. Reporting "ERR:00021" twice leaves one entry, holding the second call's
        /// exception. The entry stays until RemoveError is called with the same number.
        /// </summary>
        public static Dictionary<string, ErrorInfo> ErrorList = new Dictionary<string, ErrorInfo>();
        #endregion
        #region Methods        
        /// <summary>
        /// Get error description from an errorcode and add an error to error notification mechanism.
        /// </summary>
        public static void AddError(string ErrorNumber)
        {
            // Passes a null exception, so the stored record has no exception attached and only the
            // template text describes the problem.
            AddError(ErrorNumber, null);
        }
        /// <summary>
        /// Get error description from an errorcode and add an error to error notification mechanism.
        /// </summary>
        /// <param name="Exception">If error occurs in combination with an exception the exception is added to error information</param>
        public static void AddError(string ErrorNumber, Exception Exception)
        {            
            // Everything from building the record to storing it is inside this try. If anything
            // throws, it is logged and not rethrown, the table is left unchanged, and any earlier
            // record for the same number stays as it was.
            try
            {
                #region Add error description

                // error templates
                ErrorInfo ErrorInfo = new ErrorInfo
                {
                    Number = ErrorNumber,
                    Exception = Exception
                };

                // Picks the text template by exact, case-sensitive match on the code string. There
                // is no default branch, so an unknown code, or a known one written in other case,
                // is still stored. Its record then has only Number and Exception set, with
                // Category at its default value and the text fields null. A null ErrorNumber
                // matches no case and then fails at the dictionary indexer, which lands in the
                // catch below.
                switch (ErrorNumber)
                {
                    // Codes 00001 and 00002 read Globals.ServiceAccount when the error is added.
                    // The description shows the account at that moment and is not refreshed if the
                    // setting changes later, unless AddError is called again for that code.
                    case "ERR:00001":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Error;
                        ErrorInfo.Title = "Error logging on using configured logon credentials";
                        ErrorInfo.Description = string.Format("Cannot logon with credentials {0} configured in registry", Globals.ServiceAccount);

                        ErrorInfo.AdvancedDescription = "Queue controller is running with LocalSystem account. On startup a user thread is started by user impersonation. To impersonate a user, username and passord is required";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "Username it used from VelvodexWare/NetPhone services account, configured in services control panel";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + @"Password it used from HKLM\Software\valdaNo\Call Queue Controller\ServicePassword. This value is written on setup";
                        
                        ErrorInfo.Solution = "- Open registry editor by running regedit.exe from command line";
                        ErrorInfo.Solution += Environment.NewLine + @"- Navigate to HKEY_LOCAL_MACHINE\Software\valdaNo\Call Queue Controller";
                        ErrorInfo.Solution += Environment.NewLine + @"- Check 'ServicePassword' value for correct account password and correct value if neccessary";
                        ErrorInfo.Solution += Environment.NewLine + "- Restart valdaNo Call Queue Controller service";
                        break;
                    // Differs from 00001 only in what the logon is for. Here it is the logon to
                    // the configuration data store, not the user impersonation at startup, while
                    // the password source and solution steps are the same.
                    case "ERR:00002":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Error;
                        ErrorInfo.Title = "Error logging on to CDS using configured logon credentials";
                        ErrorInfo.Description = string.Format("Cannot logon to VelvodexWare/NetPhone with credentials {0} configured in registry", Globals.ServiceAccount);

                        ErrorInfo.AdvancedDescription = "Queue controller logs on to VelvodexWare/NetPhone ConfigDataStore on startup";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "Username it used from VelvodexWare/NetPhone services account, configured in services control panel";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + @"Password it used from HKLM\Software\valdaNo\Call Queue Controller\ServicePassword. This value is written on setup";

                        ErrorInfo.Solution = "- Open registry editor by running regedit.exe from command line";
                        ErrorInfo.Solution += Environment.NewLine + @"- Navigate to HKEY_LOCAL_MACHINE\Software\valdaNo\Call Queue Controller";
                        ErrorInfo.Solution += Environment.NewLine + @"- Check 'ServicePassword' value for correct account password and correct value if neccessary";
                        ErrorInfo.Solution += Environment.NewLine + "- Restart valdaNo Call Queue Controller service";
                        break;
                    // All text here is fixed. The only case-specific detail a reader gets is the
                    // exception passed in, so callers should supply it with this code.
                    case "ERR:00003":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Error;
                        ErrorInfo.Title = "Unknown error connecting to CDS";
                        ErrorInfo.Description = "Error creating lib manager";

                        ErrorInfo.AdvancedDescription = "Queue controller connects to VelvodexWare/NetPhone ConfigDataStore on startup";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "If exception information is not sufficient for troubleshooting, please contact support";

                        ErrorInfo.Solution = "- Check further error messages";
                        ErrorInfo.Solution += Environment.NewLine + "- Restart valdaNo Call Queue Controller service";
                        break;

                    // This code is a Warning, not an Error. The warning codes in this switch are
                    // 00004, 00021 to 00024 and 00101, and all other listed codes are Errors.
                    case "ERR:00004":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Warning;
                        ErrorInfo.Title = "Changed VelvodexWare registry keys require restart";
                        ErrorInfo.Description = "Queue controller has increased some registry keys of IpPbxSrv, to activate these values VelvodexWare/NetPhone services need to be restarted";

                        ErrorInfo.AdvancedDescription = "VelvodexWare/NetPhone aborts call routing scripts if too many script actions are executed within a secified time range";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "To prevent VelvodexWare/NetPhone from aborting calls into queues, Queue Controller increases these values";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + @"These values can be found in HKLM\Software\Velvodex (T-Com)\IpPbxSrv\CurrentVersion\Options";                      
                        // These three lines only describe the registry values with their defaults
                        // and raised values. Nothing in this class reads or writes them.
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "- ScriptActionCheckTimeFrame (Default 10, new value 10)";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "- MaxScriptActionsPerTimeFrame (Default 200, new value 500)";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "- MaxScriptOutputTraceActionsPerTimeFrame (Default 1000, new value 2500)";

                        ErrorInfo.Solution = "- Check further error messages";
                        ErrorInfo.Solution += Environment.NewLine + "- Restart valdaNo Call Queue Controller service";
                        break;

                    // Codes 00010 to 00012 cover licensing. Each adds a restart step to its
                    // solution, so the record is for a condition found at startup.
                    case "ERR:00010":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Error;
                        ErrorInfo.Title = "License information does not fit machine hardware";
                        ErrorInfo.Description = "Information in license file does not match hardware information";

                        ErrorInfo.AdvancedDescription = "Queue controller license file has to match the hardware information issued in license file";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "License file is located in installation directory named valdaNo Call Queue Controller for VelvodexWare.dat";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + @"To check the installed license browse to http://localhost:81/License.html";
                        
                        ErrorInfo.Solution = "- Request a correct license file from support";
                        ErrorInfo.Solution += Environment.NewLine + "- Restart valdaNo Call Queue Controller service";
                        break;
                    case "ERR:00011":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Error;
                        ErrorInfo.Title = "Evaluation license has expired";
                        // The period length appears only as text in the title and descriptions.
                        // This class does not compute or check it.
                        ErrorInfo.Description = "30 day trial period has expired";

                        ErrorInfo.AdvancedDescription = "Queue controller evaluation period of 30 days is over";
                        
                        ErrorInfo.Solution = "- Purchase a license from support";
                        ErrorInfo.Solution += Environment.NewLine + "- Copy license file to Queue Controller program folder";
                        ErrorInfo.Solution += Environment.NewLine + "- Restart valdaNo Call Queue Controller service";
                        break;
                    // Reads License.LicensedVersion and License.InstalledProductVersion when the
                    // error is added. The stored text keeps those two values even if they change
                    // afterwards.
                    case "ERR:00012":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Error;
                        ErrorInfo.Title = "Wrong product version";
                        ErrorInfo.Description = "The installed version does not match version stated in license file";

                        ErrorInfo.AdvancedDescription = "If Queue Controller is updated to a new version and version number differs in first digit after the dot a new license file needs to be requested";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "Licenses version:" + License.LicensedVersion;
                        ErrorInfo.AdvancedDescription += Environment.NewLine + "Installed version:" + License.InstalledProductVersion;
                        
                        ErrorInfo.Solution = "- Purchase an update license from support";
                        ErrorInfo.Solution += Environment.NewLine + "- Copy license file to Queue Controller program folder";
                        ErrorInfo.Solution += Environment.NewLine + "- Restart valdaNo Call Queue Controller service";
                        break;

                    // Codes 00021 to 00024 follow one pattern and differ only in the data source
                    // named and in which connection string is embedded. That string is read from
                    // its owning class when the error is added.
                    case "ERR:00021":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Warning;
                        ErrorInfo.Title = "Error connecting to 'CDR' database";
                        ErrorInfo.Description = "The connection to the 'CDR' data source cannot be opened";

                        ErrorInfo.AdvancedDescription = "Queue controller writes 'CDR' (call detail records) into a database";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + @"Connection to database is configured in registry at HKLM\Software\valdaNo\Call Queue Controller";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + string.Format("Configured connection string: '{0}'", CDR.CDRConnectionString);

                        ErrorInfo.Solution = "- Check if connection string is correct";
                        ErrorInfo.Solution += Environment.NewLine + string.Format("- Check if user {0} has write access to database", Globals.ServiceAccount);
                        ErrorInfo.Solution += Environment.NewLine + "- Changes in registry are taking effect immediately";
                        // The text says the message disappears once the connection works. In this
                        // class that happens only through RemoveError("ERR:00021"), so the code
                        // that retries the connection has to call it.
                        ErrorInfo.Solution += Environment.NewLine + "- This message disappers if the connection is established successfully";
                        break;
                    case "ERR:00022":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Warning;
                        ErrorInfo.Title = "Error connecting to 'persistent storage'";
                        ErrorInfo.Description = "The connection to the 'persistent storage' data source cannot be opened";

                        ErrorInfo.AdvancedDescription = "Queue controller writes persistent storage into a database";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + @"Connection to database is configured in registry at HKLM\Software\valdaNo\Call Queue Controller";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + string.Format("Configured connection string: '{0}'", PersistentData.PersistentDataConnectionString);

                        ErrorInfo.Solution = "- Check if connection string is correct";
                        ErrorInfo.Solution += Environment.NewLine + string.Format("- Check if user {0} has write access to database", Globals.ServiceAccount);
                        ErrorInfo.Solution += Environment.NewLine + "- Changes in registry are taking effect immediately";
                        ErrorInfo.Solution += Environment.NewLine + "- This message disappers if the connection is established successfully";
                        // This is the only database warning that tells how to turn its feature
                        // off. The other three cases end after the line about the message
                        // disappearing.
                        ErrorInfo.Solution += Environment.NewLine + @"- To disable 'persistent storage' set PersistentConnectionDisabled to '1' in HKLM\Software\valdaNo\Call Queue Controller";
                        break;
                    case "ERR:00023":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Warning;
                        ErrorInfo.Title = "Error connecting to 'logging system'";
                        ErrorInfo.Description = "The connection to the 'logging system' data source cannot be opened";

                        ErrorInfo.AdvancedDescription = "Queue controller writes client logon and logoff actions into a database";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + @"Connection to database is configured in registry at HKLM\Software\valdaNo\Call Queue Controller";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + string.Format("Configured connection string: '{0}'", LoggingSystem.LoggingConnectionString);

                        ErrorInfo.Solution = "- Check if connection string is correct";
                        ErrorInfo.Solution += Environment.NewLine + string.Format("- Check if user {0} has write access to database", Globals.ServiceAccount);
                        ErrorInfo.Solution += Environment.NewLine + "- Changes in registry are taking effect immediately";
                        ErrorInfo.Solution += Environment.NewLine + "- This message disappers if the connection is established successfully";
                        break;
                    case "ERR:00024":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Warning;
                        ErrorInfo.Title = "Error connecting to 'logging groups'";
                        ErrorInfo.Description = "The connection to the 'logging groups' data source cannot be opened";

                        ErrorInfo.AdvancedDescription = "Queue controller writes group logon and logoff actions into a database";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + @"Connection to database is configured in registry at HKLM\Software\valdaNo\Call Queue Controller";
                        ErrorInfo.AdvancedDescription += Environment.NewLine + string.Format("Configured connection string: '{0}'", LoggingGroups.LoggingConnectionString);

                        ErrorInfo.Solution = "- Check if connection string is correct";
                        ErrorInfo.Solution += Environment.NewLine + string.Format("- Check if user {0} has write access to database", Globals.ServiceAccount);
                        ErrorInfo.Solution += Environment.NewLine + "- Changes in registry are taking effect immediately";
                        ErrorInfo.Solution += Environment.NewLine + "- This message disappers if the connection is established successfully";
                        break;

                    case "ERR:00031":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Error;
                        ErrorInfo.Title = "Error initializing internal components";
                        ErrorInfo.Description = "An error occured on creating internal types or classes";

                        // Sets AdvancedDescription to null explicitly. The same is done for 00101,
                        // so readers of ErrorInfo must allow this field to be null as well as the
                        // fields left unset for unknown codes.
                        ErrorInfo.AdvancedDescription = null;

                        ErrorInfo.Solution = "- Check if Microsoft .Net Framework 3.5 is installed";
                        ErrorInfo.Solution += Environment.NewLine + "- Check if Microsoft .Net Framework 3.5 service pack 1 is installed";
                        ErrorInfo.Solution += Environment.NewLine + "- Download and install Microsft .Net Framework 3.5 incl. SP1 from Microsoft website";
                        ErrorInfo.Solution += Environment.NewLine + "- Restart valdaNo Queue Controller service";
                        break;

                    // The template only says that parsing failed. The solution points to the
                    // exception, so a call without one leaves no detail about the cause.
                    case "ERR:00101":
                        ErrorInfo.Category = ErrorInfo.ErrorCategory.Warning;
                        ErrorInfo.Title = "Error parsing html page";
                        ErrorInfo.Description = "An error occured on parsing the html page";

                        ErrorInfo.AdvancedDescription = null;

                        ErrorInfo.Solution = "- See exception for further information";
                        break;
                }

                // Same lock as in RemoveError. Assigning through the indexer, rather than Add,
                // means repeated reports of a code replace its entry instead of throwing on a
                // duplicate key.
                lock (ErrorList)
                {
                    // add error to notification mechanism
                    ErrorList[ErrorInfo.Number] = ErrorInfo;
                }

                #endregion
            }
            catch (Exception e)
            {
                // Failures are only logged here, so a caller cannot tell whether the error was
                // recorded. It can check ErrorList or NumberOfErrors afterwards.
                Tracing.Controller.LogException("QueueController::Errors:AddError", e);
            }
        }
        /// <summary>
        /// Remove error based on its error number from error notification mechanism.
        /// </summary>
        public static void RemoveError(string ErrorNumber)
        {            
            // Takes the same lock as AddError, so the check and the removal below happen as one
            // step with respect to AddError and other RemoveError calls.
            lock (ErrorList)
            {
                // Removing a number that is not present does nothing. This method has no catch, so
                // a null ErrorNumber makes ContainsKey throw ArgumentNullException to the caller.
                if (ErrorList.ContainsKey(ErrorNumber))
                {
                    // remove error from notification mechanism
                    ErrorList.Remove(ErrorNumber);
                }
            }
        }
        /// <summary>
        /// Number of errors in error notification mechanism
        /// </summary>
        public static int NumberOfErrors()
        {
            // Counts distinct error numbers, not reports. A code added three times counts as one,
            // and removing it brings the count back down by one.
            return ErrorList.Count;
        }
        #endregion
    }
}
