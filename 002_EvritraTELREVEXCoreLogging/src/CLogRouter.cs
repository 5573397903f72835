using System;
using System.Globalization;
using System.Collections.ObjectModel;


namespace Evritra.TELREVEX.Core.Logging
{
    /// <summary>
    /// CLogRouter class.Specific class to manage the routing of output.
    /// </summary>
    public class CLogRouter
    {
// Fields
        private CLogConfig m_LogConfig;
        /// <summary>
        /// Index-aligned with the configuration's outputData: entry i serves configuration entry i.
        /// </summary>
        private Collection<ILogOutput> m_Outputs;


// Constructors
        /// <summary>
        /// CLogRouter class constructor. Default constructor.
        /// Loads the log output configuration data.
        /// </summary>
        public CLogRouter()
        {
            // Exceptions are swallowed, so construction never throws. A failed load or start
            // leaves no outputs.
            try
            {
                m_LogConfig = new CLogConfig();
                m_Outputs = new Collection<ILogOutput>();

                if(m_LogConfig.load() == true)
                {
                    foreach (CLogConfigOutputData outdata in m_LogConfig.data.outputData)
                    {
                        switch(outdata.Type)
                        {
                            case 1: m_Outputs.Add(new CLogOutputText()); break; // text file output
                            case 2: m_Outputs.Add(new CLogOutputWinEvent()); break; // Windows event log output
                            // Null keeps the index alignment for unknown types; users of this slot
                            // count it as a failed output.
                            default : m_Outputs.Add(null); break;
                        }
                    }
                }
            }
            catch(Exception e)
            {
                m_LogConfig = new CLogConfig();
                m_Outputs = new Collection<ILogOutput>();
            }
        }

// Methods and Events
        /// <summary>
        /// empty - empty all the enabled outputs.
        /// </summary>
        /// <returns>[true|false] - operation succeeded</returns>
        public bool empty()
        {
            // The result is true when every configuration entry existed and had an output object.
            // In that case the individual empty results are overridden.
            bool bRet = false;
            bool nulloutput = false;
            if(m_LogConfig.data.outputData != null)
            {
                for(int i=0;i<m_LogConfig.data.outputData.Count;i++)
                {
                    CLogConfigOutputData outdata = m_LogConfig.data.outputData[i];
                    if(outdata != null)
                    {
                        if(outdata.Enabled == true)
                        {
                            ILogOutput lo;
                            lo = m_Outputs[i];
                            if(lo != null) // if it isn't null, use it to empty
                            {
                                bRet = lo.empty(outdata.Target);
                            }
                            else // its null, we couldn't create a valid object
                            {
                                nulloutput = true;
                            }
                        }
                    }
                    else
                    {
                        nulloutput = true;
                        // its an error for the data to be null though
                    }
                }
                if(nulloutput == false)
                {
                    bRet = true;
                }
            }
            return bRet;
        }

        /// <summary>
        /// route - routes the CLogData to the appropriate outputs for this
        /// specific logging request
        /// </summary>
        /// <param name="data">CLogData to route</param>
        /// <returns>[true|false] - operation succeeded</returns>
        public bool route(CLogData data)
        {
            bool bRet = false;
            bool nulloutput = false;
            if(data != null) // if the logging entry is null, nothing to log
            {
                for(int i=0;i<m_LogConfig.data.outputData.Count;i++) 
                { // for each output...
                    CLogConfigOutputData outdata = m_LogConfig.data.outputData[i];
                // Check if its null
                    if(outdata != null)
                    {
                        // check if its enabled, and if the log level matches the detail for this output                       
                        if(true == outdata.Enabled &&
                           (long)data.Level == ((long)data.Level & outdata.Detail))
                        {
                            // if there is a stacktrace, then the filtering information is available
                            if(data.StackTrace == null || 
                                (true == outdata.IsApplicationAllowed(data.ApplicationName) &&
                                false == outdata.IsApplicationExcluded(data.ApplicationName) &&
                                true == outdata.IsObjectAllowed(data.StackTrace.GetFrame(0).GetMethod().DeclaringType.Name)&&
                                false == outdata.IsObjectExcluded(data.StackTrace.GetFrame(0).GetMethod().DeclaringType.Name)
                            ))
                            {     
                                // filtering and routing 
                                // get a logging object for this output
                                // and send it the data
                                string szTarget = outdata.Target;
                                // The thread split applies only when the target has exactly one
                                // dot. For example, "app.log" on thread 7 becomes "app_7.log",
                                // while "my.app.log" is left unchanged.
                                if(outdata.SeparateThreads)
                                {
                                    // append the Thread ID to the filename
                                    string[] szFile = szTarget.Split(new Char[]{'.'});
                                    if(szFile != null && 2 == szFile.Length)
                                    {
                                        szTarget = szFile[0] + "_" + data.ThreadID.ToString(CultureInfo.InvariantCulture) + ".";
                                        szTarget += szFile[1];
                                    }
                                }
                                ILogOutput lo;
                                lo = m_Outputs[i];
                                if(lo != null) // if it isn't null, use it to write
                                {
                                    bRet= lo.write(data,szTarget);
                                }
                                else // its null, we couldn't create a valid object
                                {
                                    nulloutput = true;
                                }
                            }// application,object filtering
                        } // enabled, and detail level filtering
                    }
                    else
                    {
                        nulloutput = true;
                        // its an error for the data to be null though
                    }
                    // This is checked after each output. Once every output so far existed, bRet is
                    // true whatever write returned.
                    if(nulloutput == false)
                    {
                        bRet = true;
                    }
                } // for all outputs
            }
            return bRet;
        }
        
        /// <summary>
        /// CLogConfig default prpoerty. property accessor for perstent configuration data
        /// </summary>
        public CLogConfig LogConfig
        {
            set { m_LogConfig = value; }
			get { return m_LogConfig; }
        }

        /// <summary>
        /// Outputs property accessor for ILogOutput objects associated with the CLogData configuration
        /// </summary>
        public Collection<ILogOutput> Outputs
        {
            get { return m_Outputs; }
		}
       
    }
}
