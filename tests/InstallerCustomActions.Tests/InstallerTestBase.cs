using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace InstallerCustomActions.Tests
{
    /// <summary>
    /// Each test works in a folder of its own, which is also the working folder (under Mono the
    /// all-users desktop and the remote support folder resolve there), keeps the task and service
    /// stand-ins' entries in it, and removes the registry keys it made.
    /// </summary>
    public abstract class InstallerTestBase : IDisposable
    {
        protected const string AllUsersKey = @"SOFTWARE\EvdezaAssist\Quicksupport";
        /// <summary>
        /// A fixed SID, so the tests can create and later remove its ProfileList entry and its
        /// per-user key under HKEY_USERS.
        /// </summary>
        protected const string TestSid = "S-1-5-21-1000-2000-3000-1001";
        protected const string CurrentUserKey = TestSid + @"\Software\EvdezaAssist\Quicksupport";
        protected const string ProfileListKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + TestSid;
        protected const string RemoteSupportKey = @"SOFTWARE\Evdeza Assist\Evdeza Assist Remote support";
        protected const string ShortcutName = "Evdeza Assist - QuickSupport.lnk";
        protected static readonly RegistryKey LocalMachine = Registry.LocalMachine;

        /// <summary>
        /// Captured in the field initializer, before the constructor changes the current folder.
        /// </summary>
        private readonly string previousDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// A new GUID per test instance, so no test sees files left behind by another.
        /// </summary>
        protected readonly string WorkDir = Path.Combine(Path.GetTempPath(), "ica-test-" + Guid.NewGuid().ToString("N"));

        protected InstallerTestBase()
        {
            // Creating TargetDir also creates WorkDir, which must exist before it becomes the
            // current folder.
            Directory.CreateDirectory(TargetDir);
            Environment.CurrentDirectory = WorkDir;
            Environment.SetEnvironmentVariable("TASKSCHEDULER_STUB_DIR", Path.Combine(WorkDir, "tasks"));
            Environment.SetEnvironmentVariable("SC_SERVICES_DIR", Path.Combine(WorkDir, "services"));
        }

        protected string TargetDir => Path.Combine(WorkDir, "target");
        protected string QuickSupportExe => Path.Combine(TargetDir, "QuickSupport.exe");
        protected string TaskFile => Path.Combine(WorkDir, "tasks", "QuickSupportUpdate.task");

        protected static string TestData(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TestData", name);

        /// <summary>Runs the host example as Windows Installer would start it.</summary>
        protected int Host(string action, params string[] parameters) =>
            Program.Main(new[] { action, "targetdir=" + TargetDir, "UILevel=2" }.Concat(parameters).ToArray());

        protected static void SetValue(RegistryKey hive, string path, string name, string value)
        {
            using (RegistryKey key = hive.CreateSubKey(path)) { key.SetValue(name, value); }
        }

        protected static object GetValue(RegistryKey hive, string path, string name)
        {
            // Gives null when the key is missing, as well as when the value is missing.
            using (RegistryKey key = hive.OpenSubKey(path)) { return key?.GetValue(name); }
        }

        protected static void WriteExecutable(string path, string content)
        {
            File.WriteAllText(path, content);
            // Marks the script as executable with chmod, which needs a Unix-like system.
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        public void Dispose()
        {
            // Restores the current folder first, so the process is no longer inside the folder
            // being deleted.
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(WorkDir, true);
            // Passing false makes a missing tree no error, because not every test creates all of
            // these keys.
            LocalMachine.DeleteSubKeyTree(@"SOFTWARE\EvdezaAssist", false);
            LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Evdeza Assist", false);
            LocalMachine.DeleteSubKeyTree(ProfileListKey, false);
            Registry.Users.DeleteSubKeyTree(TestSid, false);
        }
    }
}
