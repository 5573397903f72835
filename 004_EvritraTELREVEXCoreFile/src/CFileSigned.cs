using Evritra.TELREVEX.Core.Logging;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Evritra.TELREVEX.Core.File
{
    /// <summary>
    /// Provides the methods & properties for Evritra signed files
    /// </summary>
    public abstract class CFileSigned
    {

        #region CFileSigned properties

        /// <summary>
        /// Gets the fully qualified file path
        /// </summary>
        public string FilePath
        {
            // The setter lets the path change after construction. verify reads the current value
            // each time it is called.
            get { return this.m_FilePath; }
            set { this.m_FilePath = value; }
        }

        /// <summary>
        /// Gets the corporate signature name
        /// </summary>
        public string CorporateSignatureName
        {
            get { return this.m_CorporateSignatureName; }
            // Setting this to null makes the next verify log an error and return false.
            set { this.m_CorporateSignatureName = value; }
        }

        #endregion

        #region CFileSigned members

        /// <summary>
        /// Perform actual verification
        /// </summary>
        public abstract bool verify();

        #endregion

        #region CFileSigned constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="FilePath">Fully qualified file path</param>
        /// <param name="CorporateSignatureName">Corporate signature name</param>
        protected CFileSigned(string FilePath, string CorporateSignatureName)
        {
            // The constructor does no validation, so null values are accepted here and reported
            // only when verify runs.
            this.m_FilePath = FilePath;
            this.m_CorporateSignatureName = CorporateSignatureName;
        }

        #endregion

        #region CFileSigned private fields

        /// <summary>
        /// Fully qualified file path
        /// </summary>
        private string m_FilePath = null;

        /// <summary>
        /// Corporate signature name
        /// </summary>
        private string m_CorporateSignatureName = null;

        #endregion

    }

    /// <summary>
    /// Provides the methods & properties for signed binary files
    /// </summary>
    public class CFileSignedBinary : CFileSigned
    {

        #region CFileSignedBinary constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="FilePath">Fully qualified file path</param>
        /// <param name="CorporateSignatureName">Corporate signature name</param>
        public CFileSignedBinary(string FilePath, string CorporateSignatureName)
            : base(FilePath, CorporateSignatureName)
        { }

        #endregion

        #region CFileSignedBinary members

        /// <summary>
        /// Perform actual verification
        /// </summary>
        public override bool verify()
        {

            // Save off result
            bool result = false;

            // Make sure required data is valid
            if ((null != FilePath) && (null != CorporateSignatureName))
            {

                // A missing or wrong-bitness DLL, or an absent entry point, throws at the native
                // call. That exception is caught here, logged, and verify returns false rather
                // than propagating it.
                try
                {

                    // Make sure file exists
                    if (System.IO.File.Exists(FilePath))
                    {

                        // Save off matching status
                        int RETVal = 0;

                        // See which architecture is executing
                        if (8 == IntPtr.Size)
                        {

                            // x64 machine
                            int bResult = 0;
                            // A 64-bit process can load only the 64-bit helper. Both DLLs export
                            // the same "VerifyFileSignature" entry point, so the two branches
                            // differ only in which library is loaded.
                            RETVal = NativeMethods.VerifyCorporateSignature64(FilePath, CorporateSignatureName, ref bResult);
                            // Casting the raw int to ReturnCodes does not check the range, so any
                            // value other than 0 or 1 falls through to the error branch below.
                            // Only Success together with a nonzero bResult makes verify return
                            // true.
                            if (NativeMethods.ReturnCodes.Success == (NativeMethods.ReturnCodes)RETVal)
                            {

                                // Check the result
                                if (0 != bResult)
                                {

                                    // Return matching status
                                    result = true;

                                }

                            }
                            else if (NativeMethods.ReturnCodes.Failure == (NativeMethods.ReturnCodes)RETVal)
                            {

                                // Log
                                CLog.writeWarning("The signature ( " + CorporateSignatureName + " ) of ( " + FilePath + " ) failed validation", "ValidateSignature", RETVal);

                            }
                            else
                            {

                                // Log
                                CLog.writeError("An error occurred while validating the signature ( " + CorporateSignatureName + " ) of ( " + FilePath + " )", "ValidateSignature", RETVal);

                            }

                        }
                        else if (4 == IntPtr.Size)
                        {

                            // x86 machine
                            int bResult = 0;
                            // This is the 32-bit counterpart of the call above, with the same
                            // result handling. The 32-bit helper has to be deployed for 32-bit
                            // processes.
                            RETVal = NativeMethods.VerifyCorporateSignature32(FilePath, CorporateSignatureName, ref bResult);
                            // A Failure return is logged as a warning because the check ran and
                            // did not match. Any other unexpected code is logged as an error. Both
                            // cases return false.
                            if (NativeMethods.ReturnCodes.Success == (NativeMethods.ReturnCodes)RETVal)
                            {

                                // Check the result
                                if (0 != bResult)
                                {

                                    // Return matching status
                                    result = true;

                                }

                            }
                            else if (NativeMethods.ReturnCodes.Failure == (NativeMethods.ReturnCodes)RETVal)
                            {

                                // Log
                                CLog.writeWarning("The signature ( " + CorporateSignatureName + " ) of ( " + FilePath + " ) failed validation", "ValidateSignature", RETVal);

                            }
                            else
                            {

                                // Log
                                CLog.writeError("An error occurred while validating the signature ( " + CorporateSignatureName + " ) of ( " + FilePath + " )", "ValidateSignature", RETVal);

                            }

                        }
                        else
                        {

                            // Unknown architecuture!
                            CLog.writeError("Unknown architecture", "VerifySignature", RETVal);

                        }

                    }
                    else
                    {

                        // Log
                        CLog.writeError("File could not be found ( " + FilePath + " )", "VerifySignature", 0);

                    }

                }
                catch (Exception ex)
                {

                    // Log
                    CLog.writeException("An exception occurred while validating the file signature", "VerifySignature", ex);

                }

            }
            else
            {

                // One or more required criterium for the method was null
                if (null == FilePath)
                {
                    // Null inputs skip the native call entirely, and verify returns false.
                    CLog.writeError("FilePath is null", "VerifySignature", 0);
                }
                // This is a separate check rather than an else-if, so when both values are null
                // both are logged.
                if (null == CorporateSignatureName)
                {
                    CLog.writeError("Corporate signatureName is null", "VerifySignature", 0);
                }

            }

            // Return result
            return result;

        }

        #endregion

        #region NativeMethods

        /// <summary>
        /// The extern declarations are kept private so callers can reach the helpers only through
        /// verify, which logs and absorbs failures.
        /// </summary>
        private static class NativeMethods
        {

            #region Interops

            /// <summary>
            /// 32-bit entry
            /// </summary>
            [DllImport("tvtfilesig32.dll", EntryPoint = "VerifyFileSignature", CharSet = CharSet.Unicode)]
            public static extern int VerifyCorporateSignature32(string @file, string companyName, ref int bValidated);

            /// <summary>
            /// 64-bit entry
            /// </summary>
            [DllImport("tvtfilesig64.dll", EntryPoint = "VerifyFileSignature", CharSet = CharSet.Unicode)]
            public static extern int VerifyCorporateSignature64(string @file, string companyName, ref int bValidated);

            #endregion

            #region NativeMethods structures

            /// <summary>
            /// API return codes
            /// </summary>
            public enum ReturnCodes
            {
                /// <summary>
                /// These values must match the helper's return codes. Failure (0) means the
                /// signature was not validated, and Success (1) means the call completed, with the
                /// match reported separately through bValidated.
                /// </summary>
                Failure = 0,
                Success = 1,
            }

            #endregion

        }

        #endregion

    }

    /// <summary>
    /// Provides the methods & properties for Evritra signed binary files
    /// </summary>
    public class CFileSignedBinaryEvritra : CFileSignedBinary
    {

        #region CFileSignedBinaryEvritra constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="FilePath">Fully qualified file path</param>
        public CFileSignedBinaryEvritra(string FilePath)
            : base(FilePath, m_EvritraCoporateSignatureName)
        { }

        #endregion

        #region CFileSignedBinaryEvritra private fields

        /// <summary>
        /// Corporate signature name
        /// </summary>
        private const string m_EvritraCoporateSignatureName = @"Evritra Information Products (Shenzhen) Co.,Ltd";

        #endregion

    }

}
