// The Windows Installer's part and no more: opens a session on stubs/msi, runs the custom action
// entry named by the first argument (SilentInstaller or silentInstaller) with the session's handle
// as text, prints the result code and exits with it.
using System;
using Microsoft.Deployment.WindowsInstaller;

static class Program
{
    static int Main(string[] args)
    {
        Session session = Installer.OpenPackage("example.msi", true);
        var entry = typeof(SilentClickOnceInstaller.SilentInstaller).Assembly.GetType("SilentClickOnceInstaller." + args[0]);
        int result = (int)entry.GetMethod("Installer").Invoke(null, new object[] { session.Handle.ToString() });
        Console.WriteLine(result);
        return result;
    }
}
