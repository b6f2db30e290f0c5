using System;
using System.Security.Cryptography.Pkcs;
using CSharpUtils.ErrorHandler;

namespace CSharpUtils.SignatureUtils
{
    /// <summary>
    /// Checks who signed a file before the installer runs it.
    /// </summary>
    public static class SignatureUtils
    {
        /// <summary>
        /// True when the certificate that signed the file has a subject holding
        /// SUBJECT_NAME_SIGNATURE; false for another subject, an unsigned or an unreadable file.
        /// </summary>
        public static bool IsSignatureMatch(string filePath)
        {
            bool isMatch = false;
            try
            {
                SignedCms signedCms = CertUtil.DigitalSignCertUtil.ReadSignedCms(filePath);
                string subject = signedCms.SignerInfos[0].Certificate?.Subject ?? "";
                isMatch = subject.Contains(Globals.Globals.SUBJECT_NAME_SIGNATURE);
            }
            catch (Exception ex)
            {
                CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
            }
            return isMatch;
        }
    }
}
