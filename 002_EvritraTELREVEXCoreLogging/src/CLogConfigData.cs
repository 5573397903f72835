using System.Collections.ObjectModel;

namespace Evritra.TELREVEX.Core.Logging
{
    /// <summary>
    /// CLogConfigData class.Represents the base data structure for the complete configuration
    /// of the underlying logging classes. It represents all of the potential
    /// logging output settings. This includes a list of CLogConfigOutputData objects.
    /// </summary>
    public class CLogConfigData
    {
// Fields

        private Collection<CLogConfigOutputData> m_LogConfigOutputDataList;

// Constructors

        /// <summary>
        /// CLogConfigData class constructor, the default constructor,
        /// it initializes the structure
        /// </summary>
        public CLogConfigData()
        {          
            // The list starts empty. load clears it before reading, so loading again reverts to
            // the saved configuration.
            m_LogConfigOutputDataList = new Collection<CLogConfigOutputData>();  
            m_LogConfigOutputDataList.Clear();
        }

        //property accessors
        /// <summary>
        /// Read only property accessor to all the output data config sets.
        /// </summary>
        public Collection<CLogConfigOutputData> outputData
        {
            get { return m_LogConfigOutputDataList;}
        }
    }
}
