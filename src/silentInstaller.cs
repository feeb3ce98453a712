using System;
using System.Deployment.Application;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;

namespace SilentClickOnceInstaller {
    public static class silentInstaller {
        public static AutoResetEvent waitHandle;
        public static ActionResult OverallResult;
        public static Installer i;

        [CustomAction]
        public static int Installer(string hndl) {
            // The handle arrives as decimal text and is wrapped without taking ownership (false),
            // so this session does not close the handle the setup package still owns.
            Session s = Session.FromHandle(new IntPtr(Int32.Parse(hndl)), false);
            s.Log("Installer started with hndl {0}", hndl);
            SilentInstaller.waitHandle = new AutoResetEvent(false);
            i = new Installer(s);
            i.InstallApplication("https://app.vendor.example/DiagAM/DiagAM.application");
            // Blocks until the installer sets SilentInstaller.waitHandle, after it has assigned
            // SilentInstaller.OverallResult.
            SilentInstaller.waitHandle.WaitOne();
            return (int) SilentInstaller.OverallResult;
        }
    }
}
