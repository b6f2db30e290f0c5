using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace InstallerCustomActions.Tests
{
    /// <summary>
    /// The custom actions, started through the host example as Windows Installer starts them.
    /// </summary>
    public class InstallerCustomActionsTests : InstallerTestBase
    {
        /// <summary>
        /// The value names read back from AllUsersKey, in the order Details returns them; a missing
        /// value reads as null.
        /// </summary>
        private static readonly string[] DetailNames = { "QuickSupportToken", "WebServer", "DC", "pathForQuickSupport" };

        private string[] Details() => DetailNames.Select(name => GetValue(LocalMachine, AllUsersKey, name) as string).ToArray();

        [Fact]
        public void Install_RefusesWhenInstalledForTheCurrentUser()
        {
            File.WriteAllText(QuickSupportExe, "");
            SetValue(LocalMachine, AllUsersKey, "InstallationDetailsAsJson", "{\"QuickSupportToken\":\"tok-1\"}");
            // Maps TestSid to this user's profile, so the current-user key below counts as an
            // installation by this user.
            SetValue(LocalMachine, ProfileListKey, "ProfileImagePath", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            SetValue(Registry.Users, CurrentUserKey, "Version", "1.0");

            // Exit code 1 means the install refused. No details were written, so the token stays
            // null.
            Assert.Equal(1, Host("install"));
            Assert.Null(GetValue(LocalMachine, AllUsersKey, "QuickSupportToken"));
        }

        [Fact]
        public void Commit_WritesDetailsFromTheInstallersSignature()
        {
            File.WriteAllText(QuickSupportExe, "");
            // The installer file's signature wins over the registry value: the expected token
            // comes from the signed file, not "from-registry".
            SetValue(LocalMachine, AllUsersKey, "InstallerFilePath", TestData("signed.msi"));
            SetValue(LocalMachine, AllUsersKey, "InstallationDetailsAsJson", "{\"QuickSupportToken\":\"from-registry\"}");

            Assert.Equal(0, Host("install"));
            Assert.Equal(new[] { "cert-token-42", "https://assist.evdeza.test", "in", @"C:\QS" }, Details());
        }

        [Fact]
        public void Commit_WritesDetailsFromInstallationDetailsAsJson_AndRefusesPlaceholders()
        {
            File.WriteAllText(QuickSupportExe, "");
            SetValue(LocalMachine, AllUsersKey, "InstallationDetailsAsJson", "$$$$$$$$");
            Assert.Equal(0, Host("install"));
            // A placeholder value is rejected outright, so all four details stay null.
            Assert.Equal(new string[4], Details());

            SetValue(LocalMachine, AllUsersKey, "InstallationDetailsAsJson",
                "{\"QuickSupportToken\":\"tok$-1\",\"WebServer\":\"https://ws.test\",\"DC\":\"us\",\"pathForQuickSupport\":\"/opt/qs\"}");
            Assert.Equal(0, Host("install"));
            // The '$' inside the token is stripped: "tok$-1" is stored as "tok-1".
            Assert.Equal(new[] { "tok-1", "https://ws.test", "us", "/opt/qs" }, Details());
        }

        [Fact]
        public void Commit_CreatesTheDesktopShortcut()
        {
            File.WriteAllText(QuickSupportExe, "");
            Assert.Equal(0, Host("install"));

            byte[] link = File.ReadAllBytes(Path.Combine(WorkDir, ShortcutName));
            Assert.Equal(0x92, BitConverter.ToInt32(link, 20)); // HasLinkInfo | HasWorkingDir | IsUnicode, not run as administrator
            // 76 is the size of the shell link header. With no ID-list flag set, LinkInfo starts
            // right there, and its LocalBasePathOffset field sits 16 bytes into it. The base path
            // is a zero-terminated ANSI string.
            int basePathAt = 76 + BitConverter.ToInt32(link, 76 + 16);
            Assert.Equal(QuickSupportExe, Encoding.Default.GetString(link, basePathAt, Array.IndexOf(link, (byte)0, basePathAt) - basePathAt));
            // The string data follows LinkInfo, whose size is its first field. With no name or
            // relative-path flag, the first string is the working folder: a 16-bit character count
            // followed by UTF-16 text.
            int workingDirAt = 76 + BitConverter.ToInt32(link, 76);
            Assert.Equal(TargetDir, Encoding.Unicode.GetString(link, workingDirAt + 2, BitConverter.ToUInt16(link, workingDirAt) * 2));
        }

        [Fact]
        public void Commit_RegistersTheUpdateTask()
        {
            File.WriteAllText(QuickSupportExe, "");
            Assert.Equal(0, Host("install"));

            string[] task = File.ReadAllLines(TaskFile);
            Assert.Contains("UserId=SYSTEM", task);
            Assert.Contains("LogonType=ServiceAccount", task);
            Assert.Contains("RunLevel=Highest", task);
            // The line format comes from the stub's ExecAction.ToString. The working folder is the
            // exe's folder, TargetDir.
            Assert.Contains($"Action=\"{QuickSupportExe}\" --update (in {TargetDir})", task);
        }

        [Fact]
        public void Commit_WithoutQuickSupportExe_DoesNothing()
        {
            SetValue(LocalMachine, AllUsersKey, "InstallationDetailsAsJson", "{\"QuickSupportToken\":\"tok-1\"}");

            // Without QuickSupport.exe the install still reports success but writes no details,
            // shortcut or task, even with AUTO_LAUNCH=1.
            Assert.Equal(0, Host("install", "AUTO_LAUNCH=1"));
            Assert.Null(GetValue(LocalMachine, AllUsersKey, "QuickSupportToken"));
            Assert.False(File.Exists(Path.Combine(WorkDir, ShortcutName)));
            Assert.False(File.Exists(TaskFile));
        }

        [Fact]
        public void Commit_LaunchesQuickSupportWhenAsked_ButNotOnReinstall()
        {
            string launched = Path.Combine(WorkDir, "launched");
            // A shell script stands in for QuickSupport.exe; if it is started, it creates the
            // "launched" file.
            WriteExecutable(QuickSupportExe, $"#!/bin/sh\necho started > \"{launched}\"\n");

            Assert.Equal(0, Host("install", "AUTO_LAUNCH=1", "REINSTALL=ALL"));
            // Gives a wrongly started launch a second to write its file before checking that
            // REINSTALL=ALL suppressed it.
            Thread.Sleep(1000);
            Assert.False(File.Exists(launched));

            Assert.Equal(0, Host("install", "AUTO_LAUNCH=1"));
            // Polls up to 50 × 100 ms, that is 5 s, for the launched script to write its file.
            for (int i = 0; i < 50 && !File.Exists(launched); i++) { Thread.Sleep(100); }
            Assert.True(File.Exists(launched));
        }

        [Fact]
        public void Uninstall_RemovesTheInstallationAndTheRemoteSupportLeftovers()
        {
            File.WriteAllText(QuickSupportExe, "");
            Assert.Equal(0, Host("install"));
            SetValue(LocalMachine, AllUsersKey, "Version", "1.0");
            SetValue(LocalMachine, ProfileListKey, "ProfileImagePath", Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            SetValue(Registry.Users, CurrentUserKey, "Version", "1.0");
            // ServerDetails exists but lacks the domain value, so remote support counts as not set
            // up and its leftovers should be removed.
            SetValue(LocalMachine, RemoteSupportKey + @"\ServerDetails", "other", "value");
            string localData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvdezaAssist", "QuickSupport");
            Directory.CreateDirectory(localData);
            string meeting = Path.Combine(WorkDir, "EvdezaMeeting"); // Program Files (x86) is empty under Mono
            foreach (string name in new[] { "UNATTENDED", "log", "CustomerPlugin", "bin" }) { Directory.CreateDirectory(Path.Combine(meeting, name)); }
            // The service executable must be in this folder, because Utils.DeleteService returns
            // early when it is missing.
            File.WriteAllText(Path.Combine(meeting, "ZAService.exe"), "");
            Directory.CreateDirectory(Path.Combine(WorkDir, "services"));
            File.WriteAllText(Path.Combine(WorkDir, "services", "ZAService"), "RUNNING");
            // A copy of sleep named QuickSupport, so that ending processes by name finds it.
            File.Copy("/bin/sleep", Path.Combine(WorkDir, "QuickSupport"));
            // A script that starts a child and waits for it, so it stays alive until the uninstall
            // ends it.
            WriteExecutable(Path.Combine(WorkDir, "Agent"), "#!/bin/sh\nsleep 60 &\nwait\n");

            using (Process quickSupport = Process.Start(Path.Combine(WorkDir, "QuickSupport"), "60"))
            using (Process agent = Process.Start(Path.Combine(WorkDir, "Agent")))
            {
                // Gives both processes time to start before the uninstall looks for them.
                Thread.Sleep(300);
                Assert.Equal(0, Host("uninstall"));
                Assert.True(quickSupport.WaitForExit(5000));
                Assert.True(agent.WaitForExit(5000));
            }
            Assert.Null(LocalMachine.OpenSubKey(AllUsersKey));
            Assert.Null(Registry.Users.OpenSubKey(CurrentUserKey));
            Assert.False(Directory.Exists(TargetDir));
            Assert.False(Directory.Exists(localData));
            Assert.False(File.Exists(Path.Combine(WorkDir, ShortcutName)));
            Assert.False(File.Exists(TaskFile));
            Assert.Null(LocalMachine.OpenSubKey(RemoteSupportKey));
            Assert.False(File.Exists(Path.Combine(WorkDir, "services", "ZAService")));
            // Only the excluded names survive. Ordinal order puts uppercase first, giving
            // CustomerPlugin, UNATTENDED, log, while bin and ZAService.exe are deleted.
            Assert.Equal(new[] { "CustomerPlugin", "UNATTENDED", "log" }, Directory.GetFileSystemEntries(meeting).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        }

        [Fact]
        public void Uninstall_KeepsRemoteSupportWhenItIsSetUp()
        {
            // With the domain value present under ServerDetails, remote support counts as set up,
            // so the key and the bin folder must survive the uninstall.
            SetValue(LocalMachine, RemoteSupportKey + @"\ServerDetails", "za_service_domain", "evdeza.test");
            Directory.CreateDirectory(Path.Combine(WorkDir, "EvdezaMeeting", "bin"));

            Assert.Equal(0, Host("uninstall"));
            Assert.NotNull(LocalMachine.OpenSubKey(RemoteSupportKey));
            Assert.True(Directory.Exists(Path.Combine(WorkDir, "EvdezaMeeting", "bin")));
        }
    }
}
