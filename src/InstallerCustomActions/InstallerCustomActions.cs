/*
 * Runs as a custom-action installer class for QuickSupport. It decides between per-machine and
 * per-user mode from the target directory, and that mode picks HKLM or the current user's HKU
 * hive, the log folder, the desktop and the scheduler logon type. Install detects the mode, starts
 * the log and aborts when an installation of the other mode is registered. Commit confirms the
 * executable exists, then fills registry values from JSON found either in the installer's
 * signature (via CertUtil) or in a registry value, creates the shortcut and update task and may
 * start the program. DetectInstallMode must run before any helper that reads _installForAllUsers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Win32;
using CSharpUtils.CSLogger;
using CSharpUtils.AdminUtils;
using CSharpUtils.CommonUtils;
using CSharpUtils.Globals;
using CSharpUtils.RegUtils;
using CSharpUtils.SchedulerUtils;
using System.Configuration.Install;
using System.Diagnostics;
using InstallerCustomActions.Sources;

namespace InstallerCustomActions
{
[RunInstaller(true)]
public class InstallerCustomActions : Installer
{
    /// <summary>
    /// Static, so the file name set by InitLogger stays in place for later calls in the same
    /// process; this same logger is handed to CertUtil and UninstallQuickSupport.
    /// </summary>
    public static ILogger log = new Logger();
    /// <summary>
    /// Set only by InitLogger, to the folder that receives the log file.
    /// </summary>
    public static string logFileDirectoryPath = string.Empty;
    /// <summary>
    /// Both flags stay false unless Install reads them from Context; Commit reads isReinstall
    /// without setting it.
    /// </summary>
    private bool isSilentInstallation = false;
    private bool isReinstall = false;
    /// <summary>
    /// True for per-machine installs, and every registry, folder and task choice branches on it; it
    /// stays false when targetdir is missing.
    /// </summary>
    private bool _installForAllUsers = false;

    /// <summary>
    /// Each of these names is both the JSON key that is read and the registry value name that
    /// WriteInstallationDetails writes.
    /// </summary>
    private const string REG_QUICK_SUPPORT_TOKEN = "QuickSupportToken";
    private const string REG_WEB_SERVER = "WebServer";
    private const string REG_DC = "DC";
    private const string REG_PATH_FOR_QUICK_SUPPORT = "pathForQuickSupport";
    /// <summary>
    /// Text that marks the start of the JSON payload inside a signature attribute value rendered by
    /// ToUtf8String.
    /// </summary>
    private const string CERT_DETAILS_MARKER = "ZA_DETAILS:";

    private IContainer components;

    public InstallerCustomActions()
    {
      InitializeComponent();
    }

    public override void Install(IDictionary stateSaver)
    {
      // The mode is detected first so that InitLogger picks the right log folder and the
      // already-installed check looks at the opposite mode.
      DetectInstallMode();
      try
      {
        // A UILevel of "2" is treated as silent, which suppresses the warning box in
        // CheckIfQuicksupportIsAlreadyInstalled; any non-empty REINSTALL value marks a reinstall.
        isSilentInstallation = Context != null && Context.Parameters["UILevel"] == "2";
        isReinstall = Context != null && !string.IsNullOrEmpty(Context.Parameters["REINSTALL"]);
        log?.Info($"Installation parameters - Silent: {isSilentInstallation}, Reinstall: {isReinstall}");
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in Install parameters check msg:{ex.Message} - exc:{ex.ToString()} - inn_exc:{(ex.InnerException == null ? "NULL" : ex.InnerException.ToString())}");
      }

      InitLogger();
      log?.Info($"Install started. InstallForAllUsers = {_installForAllUsers}");
      // Throwing before base.Install makes the installation fail instead of installing alongside
      // an installation of the other mode.
      if (CheckIfQuicksupportIsAlreadyInstalled())
      {
        log?.Info("Installation aborted: QuickSupport is already installed");
        throw new System.Configuration.Install.InstallException("Evdeza Assist QuickSupport is already installed. Please uninstall the existing installation before proceeding.");
      }

      base.Install(stateSaver);
    }

    public override void Commit(IDictionary stateSaver)
    {
      log?.Info("Commit method started");
      // Without the executable in targetdir there is nothing to configure, so the registry
      // details, shortcut, task and launch are all skipped.
      string quickSupportExePath = GetQuickSupportExePath();
      if (quickSupportExePath == null)
      {
        log?.Info("QuickSupport not found. Skipping scheduler + auto launch.");
        base.Commit(stateSaver);
        return;
      }

      // Recomputed here so the registry hive, shortcut folder and task type follow targetdir even
      // if Install did not run on this instance.
      DetectInstallMode();
      // Try crypt certificate first (new flow), fall back to registry (old flow)
      if (!ReadAndStoreCertInstallationDetails())
      {
        log?.Info("Installation details not available from certificate. Falling back to registry.");
        if (!ReadAndStoreInstallationDetails())
        {
          log?.Error("Failed to get installation details from both certificate and registry. Installation details injection failed.");
        }
      }

      CreateShortcut();

      // Registers a task that runs the executable with --update; a failure is logged inside and
      // does not stop Commit.
      CreateQuickSupportSchedulerTask(quickSupportExePath);

      // Launch QuickSupport application
      try
      {
        // Starts the program only on a fresh install that passed AUTO_LAUNCH=1; launch errors are
        // logged and do not fail the commit.
        if (!isReinstall && Context != null && Context.Parameters["AUTO_LAUNCH"] == "1")
        {
          log?.Info($"Launching QuickSupport: {quickSupportExePath}");
          var processInfo = new System.Diagnostics.ProcessStartInfo
          {
            FileName = quickSupportExePath,
            UseShellExecute = true,
            WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal
          };

          var process = System.Diagnostics.Process.Start(processInfo);
          // Process.Start can return null when no new process is started, hence the PID fallback
          // of 0.
          log?.Info($"Process started - PID: {process?.Id ?? 0}");
        }
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in auto-launch msg:{ex.Message} - exc:{ex.ToString()} - inn_exc:{(ex.InnerException == null ? "NULL" : ex.InnerException.ToString())}");
      }

      base.Commit(stateSaver);
    }

    public override void Uninstall(IDictionary savedState)
    {
      DetectInstallMode();
      InitLogger();
      log?.Info("Uninstall started");
      // Deletes both the per-user tree under HKU and the per-machine tree under HKLM regardless of
      // the detected mode.
      log?.Info($"Deleting registry entries{GetTargetRegistryPath(false)} {GetTargetRegistryPath(true)}");
      CRegUtils.RegDelSubKeyTree(HKMODE.HKU, GetTargetRegistryPath(false), log);
      CRegUtils.RegDelSubKeyTree(HKMODE.HKLM, GetTargetRegistryPath(true), log);
      // targetdir is null when Context is missing, and UnInstallApplication then receives null as
      // the directory.
      UninstallQuickSupport.UnInstallApplication(Context?.Parameters["targetdir"], _installForAllUsers, log);
      base.Uninstall(savedState);
    }

    private void InitLogger()
    {
      try
      {
        string appName = "EvdezaAssist";
        string sDirPath;

        // Per-machine logs go under ProgramData and per-user logs under the running account's
        // LocalAppData.
        if (_installForAllUsers)
          sDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), appName, "QuickSupportLogs");
        else
          sDirPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appName, "QuickSupportLogs");

        logFileDirectoryPath = sDirPath;
        // A failure here is only logged, and log keeps whatever file it had before.
        log.SetFileName("QuickSupportInstaller", sDirPath, true);

        log?.Info($"Logger initialized. InstallForAllUsers = {_installForAllUsers}, LogPath = {logFileDirectoryPath}");
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in InitLogger msg:{ex.Message} - exc:{ex.ToString()} - inn_exc:{(ex.InnerException == null ? "NULL" : ex.InnerException.ToString())}");
      }
    }

    /// <summary>
    /// Sets _installForAllUsers when targetdir, compared in lower case, starts with the Program
    /// Files or Program Files (x86) path. For example, "C:\Program Files (x86)\EvdezaAssist\" gives
    /// true, while a path under the user profile gives false. A missing targetdir leaves the field
    /// unchanged, and an exception forces it to false.
    /// </summary>
    private void DetectInstallMode()
    {
      try
      {
        string targetDir = Context?.Parameters["targetdir"];
        if (string.IsNullOrEmpty(targetDir))
        {
          return;
        }

        string normalized = targetDir.Trim().ToLowerInvariant();
        string progFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLowerInvariant();
        string progFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLowerInvariant();

        _installForAllUsers = normalized.StartsWith(progFiles) || normalized.StartsWith(progFilesX86);
        log?.Info($"Install mode detected: InstallForAllUsers={_installForAllUsers}, Path={normalized}");
      }
      catch (Exception ex)
      {
        _installForAllUsers = false;
        log?.Fatal($"Exception in DetectInstallMode msg:{ex.Message} - exc:{ex.ToString()} - inn_exc:{(ex.InnerException == null ? "NULL" : ex.InnerException.ToString())}");
      }
    }

    /// <summary>
    /// Returns the HKLM-relative path for per-machine mode, or an HKU-relative path starting with
    /// the current user's SID such as "&lt;SID&gt;\Software\EvdezaAssist\Quicksupport". It returns
    /// null when the SID cannot be read, which the read and check paths treat as failure.
    /// </summary>
    private string GetTargetRegistryPath(bool installForAllUsers)
    {
      if (installForAllUsers)
      {
        return @"SOFTWARE\EvdezaAssist\Quicksupport";
      }

      string currentSid = Utils.GetCurrentSID(log);
      if (string.IsNullOrEmpty(currentSid)) { return null; }
      return $"{currentSid}\\Software\\EvdezaAssist\\Quicksupport";
    }

    /// <summary>
    /// Older path: reads InstallationDetailsAsJson from the mode's key read-only, then
    /// ParseAndWriteRegistry writes the parsed fields back into that same key. Any missing piece
    /// returns false, and exceptions are logged and also give false.
    /// </summary>
    private bool ReadAndStoreInstallationDetails()
    {
      try
      {
        string targetRegistryPath = GetTargetRegistryPath(_installForAllUsers);
        if (string.IsNullOrEmpty(targetRegistryPath))
        {
          log?.Error("Failed to get installation details from registry: target registry path is empty");
          return false;
        }

        using (var existingKey = _installForAllUsers
          ? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(targetRegistryPath)
          : Microsoft.Win32.Registry.Users.OpenSubKey(targetRegistryPath))
        {
          if (existingKey == null)
          {
            log?.Error($"Failed to get installation details from registry: key not found: {targetRegistryPath}");
            return false;
          }

          string installationDetailsAsJson = existingKey.GetValue("InstallationDetailsAsJson") as string;
          if (string.IsNullOrEmpty(installationDetailsAsJson))
          {
            log?.Error("Failed to get installation details from registry: InstallationDetailsAsJson is missing or empty");
            return false;
          }

          log?.Info("Reading installation details from registry");
          return ParseAndWriteRegistry(installationDetailsAsJson, targetRegistryPath);
        }
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in ReadAndStoreInstallationDetails: {ex}");
        return false;
      }
    }

    /// <summary>
    /// Newer path: the key's InstallerFilePath names the signed installer. Each unsigned attribute
    /// value of its signature is rendered as text and searched for the marker, and the first value
    /// containing it supplies the JSON that is written. Returns false when the path or marker is
    /// missing or any step throws, including a CertUtilError for an unsigned or unreadable file.
    /// </summary>
    private bool ReadAndStoreCertInstallationDetails()
    {
      try
      {
        string targetRegistryPath = GetTargetRegistryPath(_installForAllUsers);
        if (string.IsNullOrEmpty(targetRegistryPath)) return false;

        string installerFilePath;
        using (var existingKey = _installForAllUsers
          ? Microsoft.Win32.Registry.LocalMachine.OpenSubKey(targetRegistryPath)
          : Microsoft.Win32.Registry.Users.OpenSubKey(targetRegistryPath))
        {
          // A missing key yields null here, which is handled below as a missing path.
          installerFilePath = existingKey?.GetValue("InstallerFilePath") as string;
        }

        if (string.IsNullOrEmpty(installerFilePath))
        {
          log?.Info("InstallerFilePath not found in registry. Skipping cert data read.");
          return false;
        }

        log?.Info($"InstallerFilePath: {installerFilePath}");

        // Sets the static logger so CertUtil's messages land in this installer's log.
        CertUtil.DigitalSignCertUtil.Logger = log;
        List<CertUtil.UnauthAttribute> unauthAttributes = CertUtil.DigitalSignCertUtil.GetUnauthenticatedAttributes(installerFilePath);
        log?.Info($"Unauthenticated attribute count: {unauthAttributes.Count}");

        foreach (var attribute in unauthAttributes)
        {
          foreach (var value in attribute.Values)
          {
            string utf8 = value.ToUtf8String();
            int markerIndex = utf8.IndexOf(CERT_DETAILS_MARKER, StringComparison.Ordinal);
            if (markerIndex >= 0)
            {
              log?.Info($"Cert attribute with {CERT_DETAILS_MARKER} found. OID: {attribute.Oid}, Length: {value.Data.Length}");
              log?.Info($"Valid unauthenticated attribute (full): {utf8}");
              // Takes everything after the marker and strips the '.' characters that stand in for
              // non-printable bytes at either end, so the rendered text ..ZA_DETAILS:{"DC":"x"}..
              // yields {"DC":"x"}. A non-printable byte inside the JSON would also appear as '.',
              // which makes the parse below throw.
              string jsonBlob = utf8.Substring(markerIndex + CERT_DETAILS_MARKER.Length).Trim('.');
              log?.Info($"Extracted JSON: {jsonBlob}");
              var parsedData = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(jsonBlob);
              foreach (var kvp in parsedData)
              {
                log?.Info($"Extracted detail {kvp.Key} = {kvp.Value}");
              }
              log?.Info("Reading installation details from certificate");
              // Returns on the first match, so later attributes are never examined, even if this
              // write fails.
              return WriteInstallationDetails(parsedData, targetRegistryPath);
            }
          }
        }
        log?.Info($"No unauthenticated attribute with {CERT_DETAILS_MARKER} found.");
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in ReadAndStoreCertInstallationDetails: {ex}");
      }
      return false;
    }

    /// <summary>
    /// Removes every '$', including any inside values, before parsing. A payload made only of '$'
    /// and whitespace, such as "$$$$", becomes empty and is rejected; parse errors are logged and
    /// return false.
    /// </summary>
    private bool ParseAndWriteRegistry(string rawJson, string registryPath)
    {
      try
      {
        string normalizedPayload = rawJson.Replace("$", string.Empty);
        if (string.IsNullOrWhiteSpace(normalizedPayload))
        {
          log?.Error("Failed to get installation details from registry: InstallationDetailsAsJson holds only placeholder data");
          return false;
        }

        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> parsedData = serializer.Deserialize<Dictionary<string, object>>(normalizedPayload);
        return WriteInstallationDetails(parsedData, registryPath);
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in ParseAndWriteRegistry: {ex}");
        return false;
      }
    }

    /// <summary>
    /// CreateSubKey opens the key for writing and creates it if absent. Only the four known keys
    /// are copied and any others in the JSON are ignored; exceptions are caught by both callers,
    /// not here.
    /// </summary>
    private bool WriteInstallationDetails(Dictionary<string, object> parsedData, string registryPath)
    {
      using (var registryKey = _installForAllUsers
        ? Microsoft.Win32.Registry.LocalMachine.CreateSubKey(registryPath)
        : Microsoft.Win32.Registry.Users.CreateSubKey(registryPath))
      {
        if (registryKey == null)
        {
          log?.Error("Failed to create/open registry key.");
          return false;
        }

        WriteIfPresent(registryKey, parsedData, REG_QUICK_SUPPORT_TOKEN, REG_QUICK_SUPPORT_TOKEN);
        WriteIfPresent(registryKey, parsedData, REG_WEB_SERVER, REG_WEB_SERVER);
        WriteIfPresent(registryKey, parsedData, REG_DC, REG_DC);
        WriteIfPresent(registryKey, parsedData, REG_PATH_FOR_QUICK_SUPPORT, REG_PATH_FOR_QUICK_SUPPORT);
      }
      log?.Info("Installation details written to registry");
      return true;
    }

    /// <summary>
    /// Returns the full path of the executable in targetdir, or null when targetdir is unset, the
    /// file is missing or the check throws.
    /// </summary>
    private string GetQuickSupportExePath()
    {
      try
      {
        string targetDir = Context?.Parameters["targetdir"];
        if (string.IsNullOrEmpty(targetDir))
        {
          return null;
        }

        string qsExePath = Path.Combine(targetDir, Globals.QUICKSUPPORT_EXE_NAME);
        if (File.Exists(qsExePath))
        {
          log?.Debug($"QuickSupport EXE found at: {qsExePath}");
          return qsExePath;
        }
        return null;
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in GetQuickSupportExePath msg:{ex.Message} - exc:{ex.ToString()} - inn_exc:{(ex.InnerException == null ? "NULL" : ex.InnerException.ToString())}");
        return null;
      }
    }

    private void CreateShortcut()
    {
      try
      {
        string targetDir = Context?.Parameters["targetdir"];
        if (string.IsNullOrEmpty(targetDir))
        {
          log?.Error("Target directory not found. Cannot create shortcut.");
          return;
        }

        string shortcutDir;
        if (_installForAllUsers)
        {
          shortcutDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
          log?.Debug($"Creating shortcut for all users. Desktop path: {shortcutDir}");
        }
        else
        {
          // Per-user installs take the Desktop folder recorded in the current SID's hive, falling
          // back to the running account's desktop when that value is empty.
          shortcutDir = CRegUtils.RegReadKey(HKMODE.HKU, Utils.GetCurrentSID(log) + "\\Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\Shell Folders", "Desktop", log);
          if (string.IsNullOrEmpty(shortcutDir)) { shortcutDir = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); }
          log?.Debug($"Creating shortcut for current user. Desktop path: {shortcutDir}");
        }

        bool shortcutCreated = AdminUtils.CreateShortcut(Globals.QUICKSUPPORT_SHORTCUT, shortcutDir, targetDir, Globals.QUICKSUPPORT_EXE_NAME, false, log);
        log?.Info($"Shortcut creation result: {shortcutCreated}");
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in CreateShortcut msg:{ex.Message} - exc:{ex.ToString()} - inn_exc:{(ex.InnerException == null ? "NULL" : ex.InnerException.ToString())}");
      }
    }

    /// <summary>
    /// Per-machine installs register the task under a service account, and per-user installs under
    /// the interactive user's token. Returns whether the task was created, or false after an
    /// exception.
    /// </summary>
    private bool CreateQuickSupportSchedulerTask(string exePath)
    {
      bool isTaskCreated = false;
      try
      {
        string description = "Task to update QuickSupport application";
        string args = "--update";

        log?.Debug($"Creating scheduler task. Mode: {(_installForAllUsers ? "Admin" : "Standard User")}");

        if (_installForAllUsers)
        {
          isTaskCreated = CSharpUtils.SchedulerUtils.TaskScheduler.CreateSchedulerTaskForAdmin(Globals.QUICKSUPPORT_SCHEDULER_NAME, description, exePath, args,
            Microsoft.Win32.TaskScheduler.TaskLogonType.ServiceAccount, log);
        }
        else
        {
          isTaskCreated = CSharpUtils.SchedulerUtils.TaskScheduler.CreateSchedulerTaskForStdUser(Globals.QUICKSUPPORT_SCHEDULER_NAME, description, exePath, args,
            Microsoft.Win32.TaskScheduler.TaskLogonType.InteractiveToken, log);
        }

        log?.Info($"Scheduler task creation result: {isTaskCreated}");
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in CreateQuickSupportSchedulerTask msg:{ex.Message} - exc:{ex.ToString()} - inn_exc:{(ex.InnerException == null ? "NULL" : ex.InnerException.ToString())}");
      }
      return isTaskCreated;
    }

    private void WriteIfPresent(RegistryKey registryKey, Dictionary<string, object> jsonData, string jsonKey, string registryValueName)
    {
      // A key absent from the JSON leaves any existing registry value untouched.
      if (!jsonData.TryGetValue(jsonKey, out var value))
      {
        return;
      }

      // A JSON null is written as an empty string, and other types go through ToString, so 5
      // becomes "5" and true becomes "True".
      string stringValue = (value?.ToString()) ?? string.Empty;
      registryKey.SetValue(registryValueName, stringValue, RegistryValueKind.String);
    }

    /// <summary>
    /// Checks only the opposite mode's key: a per-machine install looks for the current user's HKU
    /// key, and a per-user install looks for the HKLM key. A match shows a warning unless the
    /// install is silent, and Install then aborts; an exception counts as not installed.
    /// </summary>
    public bool CheckIfQuicksupportIsAlreadyInstalled()
    {
      bool isInstalled = false;
      try
      {
        isInstalled = CheckIfQuicksupportInstalledInMode(!_installForAllUsers);

        if (isInstalled)
        {
          string modeString = _installForAllUsers ? "all users" : "current user";
          log?.Info($"QuickSupport is already installed for {modeString}. Installation will be aborted. checkCurrentMode: {modeString} checkOppositeMode: {modeString}  ");

          if (!isSilentInstallation)
          {
            string dialogTitle = "Evdeza Assist - QuickSupport";
            MessageBox.Show(Strings.STR14, dialogTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
          }
        }
        else
        {
          log?.Info("No existing QuickSupport installation found. Proceeding with installation.");
        }
      }
      catch (Exception ex)
      {
        log?.Fatal($"Exception in CheckIfQuicksupportIsAlreadyInstalled msg:{ex.Message} - exc:{ex.ToString()} - inn_exc:{(ex.InnerException == null ? "NULL" : ex.InnerException.ToString())}");
      }
      return isInstalled;
    }

    /// <summary>
    /// The existence of the mode's registry path is taken as an installation; a missing SID or an
    /// exception gives false.
    /// </summary>
    private bool CheckIfQuicksupportInstalledInMode(bool installForAllUsers)
    {
      try
      {
        string registryPath = GetTargetRegistryPath(installForAllUsers);
        if (string.IsNullOrEmpty(registryPath))
        {
          return false;
        }

        bool returnValue = CRegUtils.RegCheckPathExists(installForAllUsers ? HKMODE.HKLM : HKMODE.HKU, registryPath, log);
        log?.Debug($"Registry check for {(installForAllUsers ? "all users" : "current user")}: {registryPath} - Exists: {returnValue}");
        return returnValue;
      }
      catch (Exception ex)
      {
        log?.Error($"Exception checking installation mode: {ex.Message}");
        return false;
      }
    }

    /// <summary>
    /// Disposes the container created by InitializeComponent before the base cleanup runs.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      components = new Container();
    }
}
}
