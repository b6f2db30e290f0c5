// Stand-in for Windows Installer, the host of the custom actions: it creates the real installer
// class, hands it the CustomActionData as an InstallContext, and calls Install then Commit, or
// Uninstall. Usage: InstallHost.exe install|uninstall targetdir=DIR [UILevel=2] [REINSTALL=ALL] [AUTO_LAUNCH=1]
using System;
using System.Collections;
using System.Configuration.Install;
using System.Linq;

public static class Program
{
    public static int Main(string[] args)
    {
        var installer = new InstallerCustomActions.InstallerCustomActions();
        // Parameters as Windows Installer hands them on: Mono's InstallContext parser would lowercase
        // the values and turn "1" into "true".
        installer.Context = new InstallContext(null, new string[0]);
        foreach (string parameter in args.Skip(1))
        {
            int split = parameter.IndexOf('=');
            installer.Context.Parameters[parameter.Substring(0, split)] = parameter.Substring(split + 1);
        }
        var state = new Hashtable();
        try
        {
            switch (args.FirstOrDefault())
            {
                case "install":
                    installer.Install(state);
                    installer.Commit(state);
                    break;
                case "uninstall":
                    installer.Uninstall(state);
                    break;
                default:
                    Console.Error.WriteLine("Usage: InstallHost.exe install|uninstall targetdir=DIR [UILevel=2] [REINSTALL=ALL] [AUTO_LAUNCH=1]");
                    return 2;
            }
        }
        catch (InstallException ex)
        {
            Console.Error.WriteLine("Install failed: " + ex.Message);
            return 1;
        }
        Console.WriteLine(args[0] + " done");
        return 0;
    }
}
