/*
 * Gathers fixed strings shared by the utilities: download paths, host prefixes, executable and
 * shortcut file names, scheduled-task names, registry key paths and value names, and a signer
 * subject name. The class has no access modifier, so it is internal to this assembly, and every
 * field is readonly, so the values cannot be reassigned at run time.
 */
namespace CSharpUtils.Globals
{
    class Globals
    {
        /// <summary>
        /// Relative paths starting with a slash, meant to be joined to a host; each archive is
        /// offered in both zip and 7z form.
        /// </summary>
        public static readonly string WEB_RS_ZIPDOWNLOAD_PAGE_ZIP = "/agent/RemoteSupport/EvdezaMeeting.zip";
        public static readonly string WEB_RS_ZIPDOWNLOAD_PAGE_7Z = "/agent/RemoteSupport/EvdezaMeeting.7z";
        public static readonly string WEB_CX_PLUGIN_DOWNLOAD_7z = "/agent/CustomerpluginApp/CustomerpluginApplication.7z";
        public static readonly string WEB_CX_PLUGIN_DOWNLOAD_ZIP = "/agent/CustomerpluginApp/CustomerpluginApplication.zip";
        /// <summary>
        /// Both prefixes end with a dot, so they form a complete host only after a domain suffix is
        /// appended.
        /// </summary>
        public static readonly string ASSIST_URL_PREFIX = "https://assist.evdeza.";
        public static readonly string JOIN_URL_PREFIX = "https://join.evdeza.";
        public static readonly string CONNECT_EXE_NAME = "Connect.exe";
        public static readonly string CX_PLUGIN_EXE_NAME = "CustomerPluginApp.exe";
        public static readonly string CX_PLUGIN_TEMP_EXE_NAME = "CustomerPluginAppTemp.exe";
        public static readonly string QUICKSUPPORT_EXE_NAME = "QuickSupport.exe";
        public static readonly string CUSTOMER_PLUGIN_SHORTCUT = "Evdeza Assist-CustomerPluginApp.lnk";
        public static readonly string QUICKSUPPORT_SHORTCUT = "Evdeza Assist - QuickSupport.lnk";
        public static readonly string CXP_SCHEDULER_NAME = "CustomerPluginUpdate";
        public static readonly string QUICKSUPPORT_SCHEDULER_NAME = "QuickSupportUpdate";
        /// <summary>
        /// Registry subkey paths, relative to a hive the caller chooses; verbatim and escaped
        /// literals produce the same single backslashes.
        /// </summary>
        public static readonly string CXP_UNINSTALL_EXE = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Evdeza Assist - Customer Plugin";
        /// <summary>
        /// This path and CXP_INFO_MSI name WOW6432Node explicitly, the branch where Windows keeps
        /// 32-bit application keys under HKLM.
        /// </summary>
        public static readonly string QS_REGISTRY_PARENT_HKLM = "SOFTWARE\\WOW6432Node\\EvdezaAssist";
        public static readonly string QS_REGISTRY_PARENT_HKCU = "Software\\EvdezaAssist";
        public static readonly string CXP_INFO_EXE = @"SOFTWARE\Evdeza Assist\CXPluginExeInstaller";
        public static readonly string CXP_INFO_MSI = @"SOFTWARE\WOW6432Node\Evdeza Assist\ZACustomerPluginApp";
        public static readonly string RS_SERVICE_CONFIG = @"SOFTWARE\Evdeza Assist\Evdeza Assist Remote support";
        /// <summary>
        /// These are names of values or subkeys read under the paths above, not full paths.
        /// </summary>
        public static readonly string RS_SERVER_DETAILS = "ServerDetails";
        public static readonly string RS_SERVICE_DOMAIN = "za_service_domain";
        public static readonly string CXP_ZIP_FILENAME = "CustomerpluginApplication.zip";
        public static readonly string CXP_TOKEN = "cxp_token";
        public static readonly string DC = "dc";
        public static readonly string LAST_UPDATE_CONTACT_TIME = "last_update_contact_Time";
        public static readonly string SUBJECT_NAME_SIGNATURE = "EVDEZA Corporation Private Limited";
    }
}
