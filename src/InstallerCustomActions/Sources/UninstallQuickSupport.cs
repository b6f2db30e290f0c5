/*
 * Removes QuickSupport's files, scheduled task and desktop shortcut, then the EvdezaMeeting
 * remote-support leftovers, when the installer's Uninstall calls it. Every step goes through
 * helper utilities. Each method catches its own exceptions, logs them and records them in the
 * CErrorHandler singleton, so nothing thrown here reaches the installer. The machine-wide
 * remote-support cleanup depends on IsCurrentProcessAdmin and launches the connect executable
 * found beside the current process.
 */
using CSharpUtils.AdminUtils;
using CSharpUtils.CommonUtils;
using CSharpUtils.CSLogger;
using CSharpUtils.ErrorHandler;
using CSharpUtils.Globals;
using CSharpUtils.RegUtils;
using CSharpUtils.SchedulerUtils;
using CSharpUtils.SignatureUtils;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace InstallerCustomActions.Sources
{
  class UninstallQuickSupport
  {
    /// <summary>
    /// The process is killed before its directory is deleted, since Windows refuses to delete a
    /// running executable. The shortcut is removed from the common desktop or the running account's
    /// desktop according to isAllUsers. The method always returns true, and a step that throws
    /// skips every later step, including the remote-support cleanup.
    /// </summary>
    public static bool UnInstallApplication(string targetPath,bool isAllUsers, ILogger log)
    {
      bool isSuccess = true;
      try
      {
        if (log != null) { log.Trace("UnInstall QuickSupport Application"); }
        Utils.KillProcess(Globals.QUICKSUPPORT_EXE_NAME, log);
        TaskScheduler.DeleteSchedulerTask(Globals.QUICKSUPPORT_SCHEDULER_NAME, log);
        Utils.DeleteDirectory(targetPath, log);
        Utils.DeleteDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvdezaAssist", "QuickSupport"), log);
        if (isAllUsers)
          Utils.DeleteFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), Globals.QUICKSUPPORT_SHORTCUT), log);
        else
          Utils.DeleteFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Globals.QUICKSUPPORT_SHORTCUT), log);
        DeleteRemotesupportEntries(log);
      }
      catch (System.Exception e)
      {
        if (log != null) { log.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException == null ? "NULL" : e.InnerException.ToString())}"); }
        CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR,
            e.GetType().ToString(),
            e.Message);
      }
      return isSuccess;
    }

    /// <summary>
    /// Machine-wide cleanup runs only when remote support is not installed and the process is an
    /// administrator. It runs the connect tool with the uninstall argument, kills the Agent process
    /// tree, removes the service, deletes its HKLM config key if present and clears the
    /// EvdezaMeeting folder under Program Files (x86). The local app data EvdezaMeeting folder is
    /// cleared in every case, and both deletions pass the same excludeNames list; the method always
    /// returns true.
    /// </summary>
    private static bool DeleteRemotesupportEntries(ILogger log)
    {
      bool isSuccess = true;
      try
      {
        if (log != null) { log.Trace("Delete RemoteSupport Related Files"); }

        List<string> excludeNames = new List<string>() { "UnAttended", "log", "CustomerPlugin" };
        bool isCurAppAdmin = IsCurrentProcessAdmin(log);
        var targetDirPathForRemote = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "EvdezaMeeting");

        if (!Utils.IsRemoteSupportInstalled(log) && isCurAppAdmin)
        {
          if (log != null) { log.Trace($"Proceeding to clean remote support files for the sessions taken via customer plugin"); }
          LaunchConnectToUninstall("-UNINSTALL REMOTE_PRINTER", log);
          Utils.KillProcessTree("Agent", log);
          Utils.DeleteService("ZAService.exe", targetDirPathForRemote, log);

          if (CRegUtils.RegCheckPathExists(HKMODE.HKLM, Globals.RS_SERVICE_CONFIG, log))
          {
            CRegUtils.RegDelSubKeyTree(HKMODE.HKLM, Globals.RS_SERVICE_CONFIG, log);
          }

          Utils.DeleteDirectoryFiles(targetDirPathForRemote, excludeNames, log);
        }

        if (log != null) { log.Info($"Delete local app data RemoteSupport Files"); }
        Utils.DeleteDirectoryFiles(Path.Combine(Utils.GetLocalAppDataPath(log), "EvdezaMeeting"), excludeNames, log);

      }
      catch (System.Exception e)
      {
        if (log != null) { log.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException == null ? "NULL" : e.InnerException.ToString())}"); }
        CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR,
            e.GetType().ToString(),
            e.Message);
      }
      return isSuccess;
    }

    /// <summary>
    /// Returns true when the process token is in the built-in Administrators role; under UAC an
    /// unelevated token reports false, and any exception also gives false.
    /// </summary>
    private static bool IsCurrentProcessAdmin(ILogger log)
    {
      bool bRetVal = false;
      try
      {
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(identity);
        bRetVal = principal.IsInRole(WindowsBuiltInRole.Administrator);

        if (log != null) { log.Debug($"IsCurrentProcessAdmin: {bRetVal}"); }
      }
      catch (Exception e)
      {
        if (log != null) { log.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException == null ? "NULL" : e.InnerException.ToString())}"); }
        CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR,
            e.GetType().ToString(),
            e.Message);
      }
      return bRetVal;
    }

    /// <summary>
    /// Looks for the connect executable only in the folder of the current process's main module and
    /// runs it, with no window, only if SignatureUtils accepts its signature. Returns whether the
    /// process started, without reading its exit code; a missing or rejected file gives false.
    /// </summary>
    private static bool LaunchConnectToUninstall(string cmdLine, ILogger log)
    {
      bool bRetVal = false;

      try
      {
        string connectFullPath = "";

        string location = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

        string well_known_path_1 = Path.Combine(location, Globals.CONNECT_EXE_NAME);

        if (File.Exists(well_known_path_1))
        {
          connectFullPath = well_known_path_1;
          bRetVal = true;
        }
        else
        {
          if (log != null) { log.Info($"Connect.exe not found in the well-known locations"); }
        }

        if (bRetVal && !string.IsNullOrEmpty(connectFullPath))
        {
          if (!SignatureUtils.IsSignatureMatch(connectFullPath))
          {
            bRetVal = false;
            if (log != null) { log.Fatal($"Failed to launch connect"); }
          }
          else
          {
            Process process = new Process()
            {
              StartInfo =
                {
                  UseShellExecute = false,
                  FileName = connectFullPath,
                  Arguments = cmdLine,
                  CreateNoWindow = true,
                },
              EnableRaisingEvents = true,
            };
            bRetVal = process.Start();
            // Blocks the uninstall until the tool exits, so its work finishes before the Agent
            // kill and the file deletions that follow.
            process.WaitForExit();
            process.Dispose();
            if (log != null) { log.Trace($"Launching connect - path:{connectFullPath} - cmd_line:{cmdLine} - status:{bRetVal}"); }
          }
        }
      }
      catch (Exception e)
      {
        if (log != null) { log.Fatal($"Exception occurred msg:{e.Message} - exc:{e.ToString()} - inn_exc:{(e.InnerException == null ? "NULL" : e.InnerException.ToString())}"); }
        CErrorHandler.GetErrorCodeHandlerInstance().setErrorCodeAndMsg(CErrorHandler.ERRORCODE_TYPE.WIN_ERROR,
            e.GetType().ToString(),
            e.Message);
      }
      return bRetVal;
    }
  }
}
