using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Deployment.Application;
using Microsoft.Deployment.WindowsInstaller;
using Microsoft.Win32;
using SilentClickOnceInstaller;
using Xunit;
using MsiInstaller = Microsoft.Deployment.WindowsInstaller.Installer;

// The entries keep their state in static fields, so these tests run one at a time, in one class.
public class InstallerTests : IDisposable
{
    const string Uninstall = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";
    const string DiagAM = "https://app.vendor.example/DiagAM/DiagAM.application";
    /// <summary>
    /// Resolved from the test assembly's folder, four levels up, as a file URI, so the stub fetches
    /// the manifests and files from stubs/deployment.
    /// </summary>
    static readonly string Deployment = new Uri(Path.GetFullPath(Path.Combine(
        Path.GetDirectoryName(typeof(InstallerTests).Assembly.Location), "../../../../stubs/deployment/"))).AbsoluteUri;
    readonly string dir = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));
    readonly Session session;

    public InstallerTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "temp"));
        // Redirects temp, LocalAppData and the deployment server into this test's own folder.
        // Installed files, the icon and downloads then never touch the real profile.
        Environment.SetEnvironmentVariable("temp", Path.Combine(dir, "temp"));
        Environment.SetEnvironmentVariable("LocalAppData", Path.Combine(dir, "appdata"));
        Environment.SetEnvironmentVariable("DEPLOYMENT_SERVER", Deployment);
        // The stub names each entry after the deployment manifest's file name. Stale entries from
        // earlier runs are removed, and false keeps a missing key from throwing.
        foreach (string name in new[] { "client", "DiagAM" }) Registry.CurrentUser.DeleteSubKeyTree(Uninstall + name, false);
        // Logging is enabled before the package opens, so the session writes to session.log, which
        // Log() reads.
        MsiInstaller.EnableLog(InstallLogModes.Info, Path.Combine(dir, "session.log"));
        session = MsiInstaller.OpenPackage("test.msi", true);
    }

    public void Dispose()
    {
        session.Close();
        MsiInstaller.EnableLog(InstallLogModes.None, null);
        Directory.Delete(dir, true);
    }

    string Log() => File.ReadAllText(Path.Combine(dir, "session.log"));

    // Runs a custom action entry as the setup does; a blocked entry fails the test.
    int Run(Func<string, int> entry)
    {
        // The entry takes the session handle as a string, as a custom action does.
        Task<int> run = Task.Run(() => entry(session.Handle.ToString()));
        Assert.True(run.Wait(30000), "the entry did not return");
        return run.Result;
    }

    [Fact]
    public void InstallsTheClientApplication()
    {
        Assert.Equal(0, Run(SilentInstaller.Installer));
        Assert.True(File.Exists(Path.Combine(dir, "appdata", "Apps", "2.0", "client", "DiagAM.exe")));
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(Uninstall + "client"))
            Assert.Equal("DiagAM 2.0", entry.GetValue("DisplayName"));
        Assert.Contains("Installer started with hndl", Log());
        Assert.Contains("Application installed!", Log());
    }

    [Fact]
    public void InstallsDiagAMThroughTheOtherEntry()
    {
        // The folder name shows that this entry deployed DiagAM.application.
        Assert.Equal(0, Run(silentInstaller.Installer));
        Assert.True(File.Exists(Path.Combine(dir, "appdata", "Apps", "2.0", "DiagAM", "DiagAM.exe")));
    }

    [Fact]
    public void AnUnreachableDeploymentFails()
    {
        // A file URI of the empty test folder makes every fetch fail. 1603 is the Windows
        // Installer fatal-error code.
        Environment.SetEnvironmentVariable("DEPLOYMENT_SERVER", new Uri(dir + "/").AbsoluteUri);
        Assert.Equal(1603, Run(SilentInstaller.Installer));
        Assert.Contains("Could not download manifest.", Log());
    }

    [Theory]
    [InlineData("not a url")]
    [InlineData("ftp://app.example/client/client.application")]
    public void AnInvalidUrlFailsAndReleasesTheEntry(string url)
    {
        // Static state survives earlier tests, so the handle and result are reset first.
        SilentInstaller.waitHandle = new AutoResetEvent(false);
        SilentInstaller.OverallResult = ActionResult.Success;
        new SilentClickOnceInstaller.Installer(session).InstallApplication(url);
        // WaitOne(0) passes only if the handle was already set when InstallApplication returned.
        Assert.True(SilentInstaller.waitHandle.WaitOne(0));
        Assert.Equal(ActionResult.Failure, SilentInstaller.OverallResult);
        Assert.Contains("The deployment manifest URL supplied is not a valid URL", Log());
    }

    [Fact]
    public void SetsTheAddRemoveProgramsIconPublisherAndInstallDir()
    {
        Assert.Equal(0, Run(SilentInstaller.Installer));
        string icon = Path.Combine(dir, "temp", "SetupIcon.ico");
        Assert.True(new FileInfo(icon).Length > 0);
        using (RegistryKey entry = Registry.CurrentUser.OpenSubKey(Uninstall + "client"))
        {
            Assert.Equal(icon, entry.GetValue("DisplayIcon"));
            Assert.Equal("Example Health Group", entry.GetValue("Publisher"));
        }
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\GIE BELVARA VITALE\DiagAM"))
            Assert.Equal(Path.Combine(dir, "appdata", "Apps", "2.0", "client"), ((string)key.GetValue("InstallDir")).Replace('\\', '/'));
    }

    [Fact]
    public void ForwardsTheDownloadProgressAtMostEvery500ms()
    {
        DownloadProgressChangedEventArgs last = null;
        var installer = new SilentClickOnceInstaller.Installer(session) { ProgressChangedEventHandler = (sender, e) => last = e };
        SilentInstaller.waitHandle = new AutoResetEvent(false);
        installer.InstallApplication(DiagAM);
        Assert.True(SilentInstaller.waitHandle.WaitOne(30000));
        // 10000 is the sum of the size attributes in the test application manifest.
        Assert.Equal(10000, installer.downloadSize);
        Assert.Equal(10000, last.BytesDownloaded);
        Assert.Equal(10000, last.TotalBytesToDownload);
        // The chunks arrive within 500 ms: only the first one moves the bar.
        Assert.InRange(installer.downloadedSize, 1, 9999);
        Assert.Contains("Progress: 0 of 10000", Log());
        Assert.Contains("Progress: " + installer.downloadedSize + " of 10000", Log());
    }

    [Fact]
    public void CancelStopsTheDownloadAndReturnsUserExit()
    {
        var installer = new SilentClickOnceInstaller.Installer(session);
        var resultRead = new ManualResetEvent(false);
        // The handler holds the download thread until the result has been read.
        installer.ProgressChangedEventHandler = (sender, e) => { installer.CancelInstallation(); resultRead.WaitOne(30000); };
        SilentInstaller.waitHandle = new AutoResetEvent(false);
        installer.InstallApplication(DiagAM);
        Assert.True(SilentInstaller.waitHandle.WaitOne(30000));
        ActionResult result = SilentInstaller.OverallResult;
        resultRead.Set();
        Assert.Equal(ActionResult.UserExit, result);
        Assert.True(SilentInstaller.waitHandle.WaitOne(30000));
        Assert.Contains("Could not download and install application. Error: The operation was cancelled.", Log());
        // The stub returns on cancel before writing the registry, so no entry exists.
        Assert.Null(Registry.CurrentUser.OpenSubKey(Uninstall + "DiagAM"));
    }
}
