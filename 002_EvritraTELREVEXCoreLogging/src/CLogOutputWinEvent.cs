/*
 * Writes log entries to the Windows event log and clears them again. write chooses an event source
 * named after the target plus /Admin for free text, or /Operational for messages made only of
 * digits, which then also give the event ID, and creates a log and source of that name when
 * missing. The LogLevel picks the entry type and, when no numeric ID was given, the event ID and
 * category as well. empty clears the logs behind the same two names. Both methods report failure
 * as false rather than throwing.
 */
using System;

namespace Evritra.TELREVEX.Core.Logging
{
   /// <summary>
   /// CLogOutputWinEvent class.This is a Windows event log output class
   /// </summary>
   public class CLogOutputWinEvent : ILogOutput
   {
// Fields

// Constructors
       /// <summary>
       /// CLogOutputWinEvent class constructor.
       /// </summary>
       
       public CLogOutputWinEvent()
       {
       }
// Methods and Events
       #region ILogOutput Members

       /// <summary>
       /// Abstract ILogOutput class interface for emptyting the event log
       /// </summary>
       /// <param name="target">Event log full target path/name to empty</param>
       /// <returns>[true|false] - operation succeeded</returns>
       public bool empty(string target)
       {
           bool bRet = false;
           try
           {
               // write() creates the log and source target + "/Admin" or target + "/Operational";
               // clear the event log behind each one that exists.
               foreach (string channel in new string[] { "/Admin", "/Operational" })
               {
                   // Exists looks for a log of this name; write registers each source in a log of
                   // the same name, so the names match.
                   if (System.Diagnostics.EventLog.Exists(target + channel))
                   {
                       // The "." machine name means the local computer; the result is the log the
                       // source is registered to.
                       string logName = System.Diagnostics.EventLog.LogNameFromSourceName(target + channel, ".");
                       // A source that names no log of its own writes to the Application log.
                       using (System.Diagnostics.EventLog log = new System.Diagnostics.EventLog(String.IsNullOrEmpty(logName) ? "Application" : logName))
                       {
                           // Clearing needs the right to change the log; an exception here skips
                           // the other name and returns false, even if the first log was already
                           // cleared.
                           log.Clear();
                       }
                   }
               }
               // Also reached when neither log exists, so a target that was never written counts
               // as emptied.
               bRet = true;
           }
           catch (System.Exception e)
           {
           }
           return bRet;
       }

       /// <summary>
       /// Abstract ILogOutput class interface for writing to the Windows event log
       /// </summary>
       /// <param name="data">CLogData for the entry to write</param>
       /// <param name="target">target specifier for this log entry</param>
       /// <returns>[true|false] - operation succeeded</returns>
       public bool write(CLogData data, string target)
       {
           bool bRet = false;
           string wTarget = target;
           // -1 means no numeric ID was parsed, and the LogLevel value is used for the ID and
           // category instead.
           int wEventID = -1;

           // A null message leaves the target without a suffix and keeps the ID at -1.
           if ( data.Log != null) 
           {
               bool bAdmin = false;
               // Any non-digit character marks the text as free text for /Admin; an empty message
               // has none, so it goes to /Operational and fails to parse, keeping -1.
               for (int i = 0; i<data.Log.Length;i++)
               {
                   if (Char.IsDigit(data.Log[i]) == false)
                   {
                       bAdmin = true;
                       break;
                   }
               }
               if (bAdmin)
               {
                   wTarget += "/Admin";
               }
               else
               {
                   wTarget += "/Operational";
                   // A string of digits can still be too large for int, e.g. 99999999999, and then
                   // falls back to -1. A message of 1234 gives target/Operational with event ID
                   // 1234 and category 0.
                   if (!int.TryParse(data.Log, out wEventID))
                   {
                       //the log event entry was not numeric... default it
                       wEventID = -1;
                   }
               }
           }

           try
           {
            
// check if we have an event log for this application's target name
                if(false == System.Diagnostics.EventLog.SourceExists(wTarget)) 
                    System.Diagnostics.EventLog.CreateEventSource(wTarget,wTarget);
// log, in its respective event log
                switch(data.Level)
                {
                    // These four levels are written as Error entries. Levels with no case of their
                    // own, such as Debug, Success, Failure, None or combined flags, reach the
                    // default branch and are also written as Error entries.
                    case LogLevel.Critical:
                    case LogLevel.Exception:
                    case LogLevel.Error:
                    // With no parsed ID the level value is both event ID and category, e.g. Error
                    // gives ID 4 and category 4; a parsed ID above 65535 makes WriteEntry throw
                    // ArgumentException, which returns false. data.Buffer is attached as raw event
                    // data.
                    case LogLevel.UnitTestFailure: System.Diagnostics.EventLog.WriteEntry(wTarget,data.Log,
                                                                                 System.Diagnostics.EventLogEntryType.Error,
                                                                                 (-1 == wEventID) ? (int) data.Level : wEventID,
                                                                                 (-1 == wEventID) ? (short)data.Level : (short)0,
                                                                                 data.Buffer);
                                                   break;

                    case LogLevel.Warning :System.Diagnostics.EventLog.WriteEntry(wTarget,data.Log,
                                                                                 System.Diagnostics.EventLogEntryType.Warning,
                                                                                 (-1 == wEventID) ? (int) data.Level : wEventID,
                                                                                 (-1 == wEventID) ? (short)data.Level : (short)0,
                                                                                 data.Buffer);
                                           break;
                    case LogLevel.Information : System.Diagnostics.EventLog.WriteEntry(wTarget,data.Log,
                                                                                 System.Diagnostics.EventLogEntryType.Information,
                                                                                 (-1 == wEventID) ? (int) data.Level : wEventID,
                                                                                 (-1 == wEventID) ? (short)data.Level : (short)0,
                                                                                 data.Buffer);
                                               break;
                    case LogLevel.AuditSuccess : System.Diagnostics.EventLog.WriteEntry(wTarget,data.Log,
                                                                                 System.Diagnostics.EventLogEntryType.SuccessAudit,
                                                                                 (-1 == wEventID) ? (int) data.Level : wEventID,
                                                                                 (-1 == wEventID) ? (short)data.Level : (short)0,
                                                                                 data.Buffer);
                                                 break;
                    // With no parsed ID the event ID and category are both 1024.
                    case LogLevel.AuditFailure : System.Diagnostics.EventLog.WriteEntry(wTarget,data.Log,
                                                                                 System.Diagnostics.EventLogEntryType.FailureAudit,
                                                                                 (-1 == wEventID) ? (int) data.Level : wEventID,
                                                                                 (-1 == wEventID) ? (short)data.Level : (short)0,
                                                                                 data.Buffer);
                                                 break;
                    default :System.Diagnostics.EventLog.WriteEntry(wTarget,data.Log,
                                                                                 System.Diagnostics.EventLogEntryType.Error,
                                                                                 (-1 == wEventID) ? (int) data.Level : wEventID,
                                                                                 (-1 == wEventID) ? (short)data.Level : (short)0,
                                                                                 data.Buffer);
                                               break;
                }
                // True once WriteEntry has returned for the chosen entry type.
                bRet = true;
            }
            catch(System.ArgumentException e)
            {
            }
            catch(System.Security.SecurityException e)
            {
            }
            catch(System.Exception e)
            {
            }
            // Argument, security and all other exceptions are swallowed, so a failed write returns
            // false without reaching the caller.
            return bRet;
       }

       #endregion
   }
}
