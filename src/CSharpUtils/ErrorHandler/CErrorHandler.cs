/*
 * Holds one process-wide record of the last error: a category, a class string, a message and a
 * code. GetErrorCodeHandlerInstance creates the instance lazily under a lock. The registry helpers
 * overwrite all four fields through setErrorCodeAndMsg when they catch an exception. Nothing here
 * resets the record, so a stale error remains until a caller overwrites it.
 */
namespace CSharpUtils.ErrorHandler
{
    public sealed class CErrorHandler
    {
        /// <summary>
        /// Private, so the only instance comes from GetErrorCodeHandlerInstance; it starts as
        /// SUCCESS with code 0 and empty strings.
        /// </summary>
        private CErrorHandler()
        {
            error_type = ERRORCODE_TYPE.SUCCESS;
            error_code = 0;
            error_msg = "";
            error_class_str = "";
        }
        /// <summary>
        /// These accessors take no lock; only the creation of the instance is synchronised.
        /// </summary>
        public int GetErrorCode() { return error_code; }
        public void SetErrorCode(int errorcode) { error_code = errorcode; }
        public string GetErrorMsg() { return error_msg; }
        public void SetErrorMsg(string msg) { error_msg = msg; }
        public string GetErrorClass() { return error_class_str; }
        public void SetErrorClass(string e_class) { error_class_str = e_class; }
        public ERRORCODE_TYPE GetErrorType() { return error_type; }
        public void SetErrorType(ERRORCODE_TYPE e_type) { error_type = e_type; }
        /// <summary>
        /// Replaces all four fields at once; the code defaults to -1 when omitted.
        /// </summary>
        public void setErrorCodeAndMsg(ERRORCODE_TYPE errortype, string error_class_str_val, string errormsg, int errorcode = -1)
        {
            error_type = errortype;
            error_class_str = error_class_str_val;
            error_msg = errormsg;
            error_code = errorcode;
        }
        public static CErrorHandler GetErrorCodeHandlerInstance()
        {
            // Multithread friendly: the lock makes sure
            // that only one instance of the class will be created.
            lock (padlock)
            {
                if (errorCodeHandler_Instance == null)
                {
                    errorCodeHandler_Instance = new CErrorHandler();
                }
                return errorCodeHandler_Instance;
            }
        }

        /// <summary>
        /// SUCCESS is 3, not 0, so default(ERRORCODE_TYPE) is WIN_ERROR.
        /// </summary>
        public enum ERRORCODE_TYPE
        {
            WIN_ERROR = 0,
            HTTP_ERROR,
            CUSTOM_ERROR,
            SUCCESS
        }

        private static CErrorHandler errorCodeHandler_Instance = null;
        private static readonly object padlock = new object();

        private int error_code;
        private string error_msg;
        private ERRORCODE_TYPE error_type;
        private string error_class_str;
    }
}
