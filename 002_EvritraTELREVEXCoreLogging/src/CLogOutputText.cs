/*
 * Writes log entries as UTF-16 text appended to a file, and empties a log by deleting that file.
 * write opens the file for each entry and closes it again, creating the file, its folder and a
 * byte order mark when they are missing. Each entry becomes one line of angle-bracketed fields,
 * followed by one line per stack frame when a trace is attached. Both methods report failure as
 * false instead of throwing.
 */
using System;
using System.IO;
using System.Globalization;

namespace Evritra.TELREVEX.Core.Logging
{
       
    /// <summary>
    /// CLogOutputText
    /// </summary>
    public class CLogOutputText : ILogOutput
    {
// Fields

// Constructors
        /// <summary>
        /// CLogOutputText class constructor.
        /// </summary>
        /// 
      
        public CLogOutputText()
        {

        }

// Methods and Events
        #region ILogOutput Members

        /// <summary>
        /// Abstract ILogOutput class interface for emptyting the text file.
        /// </summary>
        /// <param name="target">text file target</param>
        /// <returns>[true|false] - operation succeeded</returns>
        public bool empty(string target)
        {
            bool bRet = false;
            // A null target does nothing and returns false.
            if(target != null)
            {
                try
                {
                    // File.Delete does nothing for a file that is not there, so a log that was
                    // never written counts as emptied.
                    File.Delete(target);
                    bRet = true;
                }
                catch(DirectoryNotFoundException e)
                {
                    // A missing folder also means there is no file to delete, so this counts as
                    // success too.
                    bRet = true;
                }
                catch(System.UnauthorizedAccessException e)
                {
                    // we can't delete it, but we will just keep adding
                }
                catch(System.Exception e)
                {
                }
            }
            return bRet;
            
        }

        /// <summary>
        /// Abstract ILogOutput class interface for writing to a log text file.
        /// </summary>
        /// <param name="data">CLogData speciailizing the details of the output</param>
        /// <param name="target">target text file</param>
        /// <returns>[true|false] - operation succeeded</returns>
        public bool write(CLogData data, string target)
        {
            bool bRet = false;
            if(data != null && target != null)
            {
                // Declared outside the inner try so the finally block can close it whichever
                // branch opened it.
                FileStream fs = null;
                try
                {
                    try
                    {
                        // FileMode.Open throws FileNotFoundException for a new log, which sends
                        // control to the create branch; FileShare.Write lets other writers keep
                        // the same file open.
                        fs = File.Open(target, FileMode.Open, FileAccess.Write,FileShare.Write);
                    }
                    catch(FileNotFoundException e)
                    {
                        fs = File.Open(target, FileMode.Create, FileAccess.Write,FileShare.Write);
                        if(fs != null)
                        {
                            // A new file starts with FF FE, the UTF-16 little-endian byte order
                            // mark, matching the UnicodeEncoding used for every line below.
                            byte[] Header = {0xFF, 0xFE};
                            fs.Write(Header, 0, 2);
                        }
                    }
                    catch(DirectoryNotFoundException e)
                    {
                        // The folder is the target up to its last backslash, e.g.
                        // C:\Logs\App\log.txt gives C:\Logs\App; a target with no backslash makes
                        // Remove throw, and the outer catch returns false.
                        int index = target.LastIndexOf(@"\", StringComparison.Ordinal);
                        string path = target.Remove(index);
                        Directory.CreateDirectory(path);
                        fs = File.Open(target, FileMode.Create, FileAccess.Write,FileShare.Write);
                        if(fs != null)
                        {
                            byte[] Header = {0xFF, 0xFE};
                            fs.Write(Header, 0, 2);
                        }
                    }
                    if(fs != null)
                    {
                        string data_out="<" ;
                        // The date uses the current culture's short format, while all numbers in
                        // the line use invariant culture.
                        data_out += data.Time.Date.ToShortDateString() + " " + data.Time.TimeOfDay.ToString() + "> <";
                        // None, and any value that combines several level flags, matches no case
                        // and is written as UNSPECIFIED.
                        switch(data.Level)
                        {
                            case LogLevel.AuditFailure   : data_out += "AUDIT_FAILURE> <"; break;
                            case LogLevel.AuditSuccess   : data_out += "AUDIT_SUCCESS> <"; break;
                            case LogLevel.Critical       : data_out += "CRITICAL> <"; break;
                            case LogLevel.Debug          : data_out += "DEBUG> <"; break;
                            case LogLevel.Error          : data_out += "ERROR> <"; break;
                            case LogLevel.Exception      : data_out += "EXCEPTION> <"; break;
                            case LogLevel.Information    : data_out += "INFORMATION> <"; break;
                            case LogLevel.UnitTestFailure: data_out += "UNIT_TEST_FAILURE> <"; break;
                            case LogLevel.Warning        : data_out += "WARNING> <"; break;
                            case LogLevel.Failure        : data_out += "FAILURE> <"; break;
                            case LogLevel.Success        : data_out += "SUCCESS> <"; break;
                            default                      : data_out += "UNSPECIFIED> <"; break;
                        }
                        // For example level Error, application App, process 1234, thread 5,
                        // message m, task t and error 42 give <date time> <ERROR> <App : 1234, 5>
                        // <"m"> <While performing task: "t"> <Return Code: 0x0000002A>.
                        data_out += data.ApplicationName + " : " +
                                    data.ProcessID.ToString(CultureInfo.InvariantCulture) + ", " +
                                    data.ThreadID.ToString(CultureInfo.InvariantCulture) + "> <\"" +
                                    data.Log + "\"> <While performing task: \"" +
                                    data.Task + "\"> <Return Code: " + 
                                    String.Format(CultureInfo.InvariantCulture, "0x{0:X8}", data.Error);
                        
                        if(data.StackTrace != null)
                        {
                            data_out += "> <Stack Trace:\r\n";
                            for(int i=0;i<data.StackTrace.FrameCount;i++)
                            {
                                // Frames are printed from the innermost one outward, and printing
                                // stops at the first frame whose type name contains
                                // System.AppDomain.
                                string type = data.StackTrace.GetFrame(i).GetMethod().ReflectedType.FullName;
                                int iret2 = type.IndexOf("System.AppDomain", StringComparison.Ordinal);
                                if(iret2!=-1)
                                {
                                    // frames from System.AppDomain onward belong to the runtime
                                    break;
                                }
                                string function = data.StackTrace.GetFrame(i).GetMethod().ToString();
                                string filename = "Unknown";
                                if(data.StackTrace.GetFrame(i).GetFileName()!=null)
                                    filename = data.StackTrace.GetFrame(i).GetFileName().ToString();
                                int linenumber =  data.StackTrace.GetFrame(i).GetFileLineNumber();
                                char[] CharSeparators = new char[] {'\\'};
                                string[] words = filename.Split(CharSeparators);
                                filename = words[words.Length-1];
                                data_out += "\t<Frame(" + i.ToString(CultureInfo.InvariantCulture) + ") <"+ type + "." + function + "> <" + filename + " (" + linenumber.ToString(CultureInfo.InvariantCulture) + ")>>\r\n";
                            }
                        }
                        else
                        {
                            data_out += ">\r\n";
                        }
                        // Open leaves the position at 0, so seeking to the end turns each write
                        // into an append; for a new file this lands just after the mark.
                        fs.Seek(0,SeekOrigin.End);
                        System.Text.UnicodeEncoding Encoding = new System.Text.UnicodeEncoding();
                        // GetBytes adds no byte order mark, so each entry adds only text after the
                        // file's single mark.
                        byte[] line = Encoding.GetBytes(data_out);
                        fs.Write(line,0,line.Length);
                        fs.Close();
                        // True is set only after the bytes have been written and the stream
                        // closed.
                        bRet = true;
                    }
                }
                catch(DirectoryNotFoundException e)
                {
                }
                catch(System.Exception e)
                {
                }
                finally
                {
                    // Closes the stream on every failure path; closing one already closed on the
                    // success path has no further effect.
                    if(fs != null)
                    {
                        fs.Close();
                    }
                }
            }
            return bRet;
        }

        #endregion
    }
}
