/*
 * Helpers used by the installer's custom actions to find the current user's SID, end processes,
 * stop and delete services, delete folders and files, and check whether remote support is
 * configured. Each public method does its work inside a try block and sends any exception to
 * HandleException. HandleException logs the exception and overwrites the last error in the shared
 * CErrorHandler. The outer-process helpers and DeleteService run external commands through
 * RunCommand, so their result depends only on the command's exit code.
 */
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.RegUtils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace CSharpUtils.CommonUtils
{
    /// <summary>
    /// Process, service, folder and user helpers shared by the installer's custom actions. No
    /// method throws: any exception is logged as Fatal, recorded in the shared CErrorHandler as
    /// WIN_ERROR, and the method returns false or an empty string.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Each subkey of this key is named by a SID, and its ProfileImagePath value holds that
        /// user's profile folder.
        /// </summary>
        private const string PROFILE_LIST = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList";

        /// <summary>
        /// The SID whose ProfileList entry names the current user's profile folder; "" when none.
        /// </summary>
        public static string GetCurrentSID(ILogger log)
        {
            string sid = "";
            try
            {
                // The profile folder of the user running this process, compared against each
                // ProfileImagePath below.
                string profilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                using (RegistryKey profileList = Registry.LocalMachine.OpenSubKey(PROFILE_LIST))
                {
                    // A missing ProfileList key yields an empty array, so the loop is skipped and
                    // sid stays "". The profileList.OpenSubKey call inside the loop therefore only
                    // runs when the key is open.
                    foreach (string profileSid in profileList?.GetSubKeyNames() ?? new string[0])
                    {
                        using (RegistryKey profile = profileList.OpenSubKey(profileSid))
                        {
                            // A missing or non-string value becomes null and never matches. The
                            // comparison ignores case, and the first matching SID wins.
                            if (string.Equals(profile?.GetValue("ProfileImagePath") as string, profilePath, StringComparison.OrdinalIgnoreCase))
                            {
                                sid = profileSid;
                                break;
                            }
                        }
                    }
                }
                log?.Debug($"Current SID: {sid}");
            }
            catch (Exception ex)
            {
                HandleException(ex, log);
            }
            return sid;
        }

        /// <summary>
        /// Returns whatever GetFolderPath gives for the local application data folder, or "" if the
        /// call throws.
        /// </summary>
        public static string GetLocalAppDataPath(ILogger log)
        {
            string path = "";
            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            catch (Exception ex)
            {
                HandleException(ex, log);
            }
            return path;
        }

        /// <summary>
        /// Ends every process of that image name.
        /// </summary>
        public static bool KillProcess(string exeName, ILogger log)
        {
            bool isSuccess = false;
            try
            {
                // GetProcessesByName wants the name without its extension, so "QuickSupport.exe"
                // looks up "QuickSupport". With no match the loop is skipped and the result is
                // still true. If one Kill throws, any later processes are left running and the
                // result is false.
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exeName)))
                {
                    log?.Info($"Killing process {exeName} - PID: {process.Id}");
                    process.Kill();
                    // Waiting makes sure the process is gone before the caller goes on, for
                    // example to delete its files.
                    process.WaitForExit();
                }
                isSuccess = true;
            }
            catch (Exception ex)
            {
                HandleException(ex, log);
            }
            return isSuccess;
        }

        /// <summary>
        /// Ends the process and all its children.
        /// </summary>
        public static bool KillProcessTree(string processName, ILogger log)
        {
            // processName must not carry an extension, because ".exe" is appended; "Agent" gives
            // "/F /T /IM Agent.exe". The result is true only when taskkill exits with 0.
            return RunCommand("taskkill.exe", $"/F /T /IM {processName}.exe", log);
        }

        /// <summary>
        /// Stops and deletes the Windows service named after serviceExeName, when serviceDirPath
        /// holds that executable.
        /// </summary>
        public static bool DeleteService(string serviceExeName, string serviceDirPath, ILogger log)
        {
            if (!File.Exists(Path.Combine(serviceDirPath, serviceExeName)))
            {
                log?.Info($"Service executable not found: {serviceExeName} in {serviceDirPath}");
                return false;
            }
            // The service name is the file name without its extension, so "ZAService.exe" gives
            // "ZAService".
            string serviceName = Path.GetFileNameWithoutExtension(serviceExeName);
            // The stop result is ignored, so a service that is already stopped still gets deleted.
            // The method reports only the delete command's exit code.
            RunCommand("sc.exe", $"stop {serviceName}", log);
            return RunCommand("sc.exe", $"delete {serviceName}", log);
        }

        public static bool DeleteDirectory(string path, ILogger log)
        {
            bool isSuccess = false;
            try
            {
                if (Directory.Exists(path))
                {
                    // Deletes recursively. A folder that does not exist counts as success.
                    Directory.Delete(path, true);
                    log?.Info($"Directory deleted: {path}");
                }
                isSuccess = true;
            }
            catch (Exception ex)
            {
                HandleException(ex, log);
            }
            return isSuccess;
        }

        /// <summary>
        /// Deletes one file. A missing file counts as success.
        /// </summary>
        public static bool DeleteFiles(string path, ILogger log)
        {
            bool isSuccess = false;
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                    log?.Info($"File deleted: {path}");
                }
                isSuccess = true;
            }
            catch (Exception ex)
            {
                HandleException(ex, log);
            }
            return isSuccess;
        }

        /// <summary>
        /// Deletes every file and folder directly in dirPath whose name is not in excludeNames
        /// (compared ignoring case).
        /// </summary>
        public static bool DeleteDirectoryFiles(string dirPath, List<string> excludeNames, ILogger log)
        {
            bool isSuccess = false;
            try
            {
                if (Directory.Exists(dirPath))
                {
                    foreach (string entry in Directory.GetFileSystemEntries(dirPath))
                    {
                        string name = Path.GetFileName(entry);
                        // Only the entry's own name is compared, not its path. When the folder
                        // exists, excludeNames must not be null, otherwise the exception is caught
                        // and the result is false.
                        if (excludeNames.Exists(excluded => string.Equals(excluded, name, StringComparison.OrdinalIgnoreCase))) { continue; }
                        // If a deletion throws partway through, the entries already removed stay
                        // removed and the method returns false.
                        if (Directory.Exists(entry)) { Directory.Delete(entry, true); } else { File.Delete(entry); }
                        log?.Info($"Deleted: {entry}");
                    }
                }
                isSuccess = true;
            }
            catch (Exception ex)
            {
                HandleException(ex, log);
            }
            return isSuccess;
        }

        /// <summary>
        /// True when the remote support service is set up: its server details hold the service
        /// domain.
        /// </summary>
        public static bool IsRemoteSupportInstalled(ILogger log)
        {
            // True only if the named value exists under the combined key path; the key existing
            // alone is not enough.
            return CRegUtils.RegCheckKeyExists(HKMODE.HKLM, Globals.Globals.RS_SERVICE_CONFIG + "\\" + Globals.Globals.RS_SERVER_DETAILS, Globals.Globals.RS_SERVICE_DOMAIN, log);
        }

        private static bool RunCommand(string fileName, string arguments, ILogger log)
        {
            bool isSuccess = false;
            try
            {
                // The command runs without a shell or a window. A missing executable throws, which
                // is handled here and gives false.
                using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    // Waits with no timeout, so a command that hangs blocks the caller.
                    process.WaitForExit();
                    isSuccess = process.ExitCode == 0;
                    log?.Info($"{fileName} {arguments} - exit code: {process.ExitCode}");
                }
            }
            catch (Exception ex)
            {
                HandleException(ex, log);
            }
            return isSuccess;
        }

        /// <summary>
        /// CallerMemberName records the method that called this one directly. Failures inside
        /// RunCommand are therefore logged as "RunCommand", not as KillProcessTree or
        /// DeleteService.
        /// </summary>
        private static void HandleException(Exception ex, ILogger log, [System.Runtime.CompilerServices.CallerMemberName] string methodName = "")
        {
            log?.Fatal(string.Format("Exception occurred msg:{0} - exc:{1} - inn_exc:{2}", ex.Message, ex.ToString(), ex.InnerException != null ? ex.InnerException.ToString() : "NULL"), methodName);
            // Overwrites the singleton's last error with WIN_ERROR, using the exception's type
            // name and message.
            CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR, ex.GetType().ToString(), ex.Message);
        }
    }
}
