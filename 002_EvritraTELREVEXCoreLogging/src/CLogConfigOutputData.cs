namespace Evritra.TELREVEX.Core.Logging
{
    /// <summary>
    /// CLogConfigOutputData class.Represents a set of output configuration 
    /// data, that is specific for an output.
    /// </summary>
    public class CLogConfigOutputData
    {
// Fields
        private bool m_bEnabled;
        /// <summary>
        /// This holds one output subkey from the registry. Detail is a LogLevel bit mask, and Type
        /// selects the output kind in CLogRouter.
        /// </summary>
        private long m_lDetail;
        private long m_lType;
        private bool m_bSeparateThreads;
        private string[] m_szAllowObjects;
        private string[] m_szExcludeObjects;
        private string[] m_szAllowApplications;
        private string[] m_szExcludeApplications;
        /// <summary>
        /// For text outputs this is a file path. For the event log it is the source name, to which
        /// "/Admin" or "/Operational" is appended.
        /// </summary>
        private string m_szTarget;

// Constructors
        /// <summary>
        /// CLogConfigOutputData class constructor. Default constructor.
        /// </summary>

        public CLogConfigOutputData()
        {
        }

        /// <summary>
        /// CLogConfigOutputData class constructor. Full constructor, setting all properties
        /// manually.
        /// </summary>
        /// <param name="Enabled">[true|false] enabled if true</param>
        /// <param name="Type">log output type</param>
        /// <param name="Detail">required detail level</param>
        /// <param name="SeparateThreads">[true|false] separate for threads
        /// logging - put each thread's logging data into its own output,
        /// currently supported only for text file outputs.</param>
        /// <param name="Target">output target, for file outputs, its actually a file name</param>
        /// <param name="AllowApplications">array of applications that are allowed
        /// to log. Use an empty string element ("") to allow all applications</param>
        /// <param name="ExcludeApplications">array of applications that are specifically 
        /// denied from logging</param>
        /// <param name="AllowObjects">array of objects that are allowed to log.
        /// Use an empty string element ("") to allow all objects</param>
        /// <param name="ExcludeObjects">array of objects that are specifically 
        /// denied from logging</param>
        public CLogConfigOutputData(bool Enabled,
                              long Type,
                              long Detail,
                              bool SeparateThreads,
                              string Target,
                              string[] AllowApplications,
                              string[] ExcludeApplications,
                              string[] AllowObjects,
                              string[] ExcludeObjects
                              )
        {
            m_bEnabled = Enabled;
            m_lType = Type;
            m_lDetail = Detail;
            m_bSeparateThreads = SeparateThreads;
            m_szTarget = Target;
            m_szAllowApplications = AllowApplications;
            m_szAllowObjects = AllowObjects;
            m_szExcludeApplications = ExcludeApplications;
            m_szExcludeObjects = ExcludeObjects;
        }

// Methods and Events

        /// <summary>
        /// IsApplicationAllowed method - determine if an application 
        /// is allowed to log to this log output
        /// </summary>
        /// <param name="Application">application name</param>
        /// <returns>[true|false] - allowed to log</returns>
        public bool IsApplicationAllowed(string Application)
        {
            bool bRet = false;

            // A null or empty list allows everything, and so does any empty-string element.
            // Matching is exact and case-sensitive.
            if (null != m_szAllowApplications && m_szAllowApplications.Length != 0)
            {
                foreach (string app in m_szAllowApplications)
                {
                    if (0 == app.Length || app == Application)
                    {
                        bRet = true;
                        break;
                    }
                }
            }
            else
            {
                // no applications specified, default to allow
                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// IsObjectAllowed method - determine if an object inside an
        /// application is allowed to log to this log output
        /// </summary>
        /// <param name="Object">application object's name</param>
        /// <returns>[true|false] - allowed to log</returns>
        public bool IsObjectAllowed(string Object)
        {
            bool bRet = false;

            // Same rules as for applications; the names compared are short type names without a
            // namespace.
            if (null != m_szAllowObjects && m_szAllowObjects.Length != 0)
            {
                foreach (string app in m_szAllowObjects)
                {
                    if (0 == app.Length || app == Object)
                    {
                        bRet = true;
                        break;
                    }
                }
            }
            else
            {
                // no objects specified, default to allow
                bRet = true;
            }
            return bRet;
        }

        /// <summary>
        /// IsApplicationExcluded method - determines if the specified application
        /// is in the exclusion list. Primarily used for filtering.
        /// </summary>
        /// <param name="Application">application name</param>
        /// <returns>[true|false] excluded</returns>
        public bool IsApplicationExcluded(string Application)
        {
            bool bRet = false;

            // Exclusion has no wildcard: an empty element matches only an empty name. Because it
            // is checked separately, a name allowed through a wildcard can still be excluded.
            if (null != m_szExcludeApplications && m_szExcludeApplications.Length != 0)
            {
                foreach (string app in m_szExcludeApplications)
                {
                    if (app == Application)
                    {
                        bRet = true;
                        break;
                    }
                }
            }
            return bRet;
        }

        /// <summary>
        /// IsObjectExcluded method - determines if the specified object
        /// is in the exclusion list. Primarily used for filtering.
        /// </summary>
        /// <param name="Object">application object name</param>
        /// <returns>[true|false] excluded</returns>
        public bool IsObjectExcluded(string Object)
        {
            bool bRet = false;

            // Compared against the short type name of the logging caller, exactly and
            // case-sensitively.
            if (null != m_szExcludeObjects && m_szExcludeObjects.Length != 0)
            {
                foreach (string app in m_szExcludeObjects)
                {
                    if (app == Object)
                    {
                        bRet = true;
                        break;
                    }
                }
            }
            return bRet;
        }

    // Property Queries
        /// <summary>
        /// Property accessor to get or set the [true|false] Enabled or not
        /// attribute
        /// </summary>
        public bool Enabled
        {
            set { m_bEnabled = value; }
            get { return m_bEnabled; }
        }

        /// <summary>
        /// Property accessor to get/set the detail level to log
        /// attribute
        /// </summary>
        public long Detail
        {
            // Each LogLevel bit set here admits that level; 0 admits only entries with level None.
            set { m_lDetail = value; }
            get { return m_lDetail; }
        }
      
        /// <summary>
        /// Property accessor to get/set the type of log
        /// attribute
        /// </summary>
        public long Type
        {
            // 1 selects text file output and 2 the Windows event log; any other value gives no
            // output object.
            set { m_lType = value; }
            get { return m_lType; }
        }

        /// <summary>
        /// Property accessor to get/set the condition of separating logs
        /// for each thread
        /// attribute
        /// </summary>
        public bool SeparateThreads
        {
            // Acts only when Target has exactly one dot; the router applies it to every output
            // type.
            set { m_bSeparateThreads = value; }
            get { return m_bSeparateThreads; }
        }

        /// <summary>
        /// Property accessor to get/set the application objects to allow log generate capacity
        /// get/set the name for applicaiton objects that are allowed
        /// attribute
        /// </summary>
        public string[] AllowObjects
        {
            set { m_szAllowObjects = value; }
            get { return m_szAllowObjects; }
        }
        
        /// <summary>
        /// Property accessor to get/set the application objects to exclude log generate capacity
        /// get/set the name for applicaiton objects that are denied
        /// attribute
        /// </summary>
        public string[] ExcludeObjects
        {
            set { m_szExcludeObjects = value; }
            get { return m_szExcludeObjects; }
        }
        
        /// <summary>
        /// Property accessor to get/set the applications to allow 
        /// log generate capacity
        /// get/set the name for applicaitons that are allowed
        /// attribute
        /// </summary>
        public string[] AllowApplications
        {
            set { m_szAllowApplications = value; }
            get { return m_szAllowApplications; }
        }
        
        /// <summary>
        /// Property accessor to get/set the applications to exclude log generate capacity
        /// get/set the name for applicaitons that are denied
        /// attribute
        /// </summary>
        public string[] ExcludeApplications
        {
            set { m_szExcludeApplications = value; }
            get { return m_szExcludeApplications; }
        }
        
        /// <summary>
        /// Property accessor to get/set the target of log output
        /// attribute
        /// </summary>
        public string Target
        {
            set { m_szTarget = value; }
            get { return m_szTarget; }
        }
    }
}
