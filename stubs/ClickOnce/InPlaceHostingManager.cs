// Stand-in for ClickOnce (System.Deployment.Application), which Mono lacks: only what src/ calls.
// It reads a deployment manifest, downloads the application manifest and the files it lists into a
// folder of their own below %LocalAppData%\Apps\2.0, and adds an Add/Remove Programs entry.
// Setting: when DEPLOYMENT_SERVER holds a base URL, each URL's path is fetched from there instead.
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Xml;
using Microsoft.Win32;

namespace System.Deployment.Application
{
    public class GetManifestCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal GetManifestCompletedEventArgs(Exception error, bool cancelled, string logFilePath)
            : base(error, cancelled, null) { LogFilePath = logFilePath; }

        public string LogFilePath { get; private set; }
    }

    public class DownloadApplicationCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal DownloadApplicationCompletedEventArgs(Exception error, bool cancelled, string logFilePath)
            : base(error, cancelled, null) { LogFilePath = logFilePath; }

        public string LogFilePath { get; private set; }
    }

    public class DownloadProgressChangedEventArgs : ProgressChangedEventArgs
    {
        internal DownloadProgressChangedEventArgs(long bytesDownloaded, long totalBytesToDownload)
            : base(totalBytesToDownload > 0 ? (int)(bytesDownloaded * 100 / totalBytesToDownload) : 0, null)
        {
            BytesDownloaded = bytesDownloaded;
            TotalBytesToDownload = totalBytesToDownload;
        }

        public long BytesDownloaded { get; private set; }
        public long TotalBytesToDownload { get; private set; }
    }

    public class InPlaceHostingManager
    {
        const string Asmv2 = "urn:schemas-microsoft-com:asm.v2";
        readonly Uri deploymentUri;
        readonly string logFilePath = Path.GetTempFileName();
        Uri applicationManifestUri;
        string product, publisher;
        volatile bool cancelled;

        public event EventHandler<GetManifestCompletedEventArgs> GetManifestCompleted;
        public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;
        public event EventHandler<DownloadApplicationCompletedEventArgs> DownloadApplicationCompleted;

        public InPlaceHostingManager(Uri deploymentManifest, bool launchInHostProcess)
        {
            if (deploymentManifest == null) throw new ArgumentNullException("deploymentManifest");
            if (deploymentManifest.Scheme != Uri.UriSchemeHttp && deploymentManifest.Scheme != Uri.UriSchemeHttps
                && deploymentManifest.Scheme != Uri.UriSchemeFile)
                throw new ArgumentException("The deployment manifest URL must be http, https or file.", "deploymentManifest");
            deploymentUri = deploymentManifest;
        }

        public void GetManifestAsync()
        {
            Run(ReadDeploymentManifest, error => GetManifestCompleted?.Invoke(this,
                new GetManifestCompletedEventArgs(error, cancelled, logFilePath)));
        }

        /// <summary>
        /// grantApplicationTrust is ignored, and only a read deployment manifest is checked. The
        /// ClickOnce method also checks the application's platform and trust requirements.
        /// </summary>
        public void AssertApplicationRequirements(bool grantApplicationTrust)
        {
            if (applicationManifestUri == null) throw new InvalidOperationException("No deployment manifest has been read.");
        }

        public void DownloadApplicationAsync()
        {
            AssertApplicationRequirements(true);
            Run(Download, error => DownloadApplicationCompleted?.Invoke(this,
                new DownloadApplicationCompletedEventArgs(error, cancelled, logFilePath)));
        }

        public void CancelAsync()
        {
            cancelled = true;
        }

        void Run(Action work, Action<Exception> complete)
        {
            cancelled = false;
            new Thread(() =>
            {
                Exception error = null;
                try { work(); }
                catch (Exception ex) { error = ex; }
                if (cancelled) error = new OperationCanceledException("The operation was cancelled.");
                if (error != null) Log("Failed: " + error.Message);
                complete(error);
            }) { IsBackground = true }.Start();
        }

        void ReadDeploymentManifest()
        {
            XmlDocument manifest = Load(deploymentUri);
            var description = (XmlElement)manifest.SelectSingleNode("//*[local-name()='description']");
            var application = (XmlElement)manifest.SelectSingleNode("//*[local-name()='dependentAssembly'][@codebase]");
            if (description == null || application == null || manifest.SelectSingleNode("//*[local-name()='deployment']") == null)
                throw new InvalidDataException(deploymentUri + " is not a deployment manifest.");
            product = description.GetAttribute("product", Asmv2);
            publisher = description.GetAttribute("publisher", Asmv2);
            applicationManifestUri = new Uri(deploymentUri, application.GetAttribute("codebase").Replace('\\', '/'));
        }

        void Download()
        {
            XmlDocument manifest = Load(applicationManifestUri);
            var files = new List<string>();
            long total = 0, done = 0;
            foreach (XmlElement file in manifest.SelectNodes(
                "//*[local-name()='dependentAssembly'][@codebase] | //*[local-name()='file'][@name]"))
            {
                files.Add((file.GetAttribute("codebase") + file.GetAttribute("name")).Replace('\\', '/'));
                total += long.Parse(file.GetAttribute("size"));
            }

            string name = Path.GetFileNameWithoutExtension(deploymentUri.AbsolutePath);
            string folder = Path.Combine(Environment.GetEnvironmentVariable("LocalAppData"), "Apps", "2.0", name);
            var buffer = new byte[4096];
            foreach (string file in files)
            {
                string target = Path.Combine(folder, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream input = Open(new Uri(applicationManifestUri, file)))
                using (Stream output = File.Create(target))
                    for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;)
                    {
                        output.Write(buffer, 0, read);
                        done += read;
                        DownloadProgressChanged?.Invoke(this, new DownloadProgressChangedEventArgs(done, total));
                        if (cancelled) return;
                    }
                Log("Wrote " + target);
            }

            using (RegistryKey entry = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + name))
            {
                entry.SetValue("DisplayName", product);
                entry.SetValue("Publisher", publisher);
            }
            Log("Installed " + product + " in " + folder);
        }

        XmlDocument Load(Uri uri)
        {
            var document = new XmlDocument();
            using (Stream input = Open(uri)) document.Load(input);
            return document;
        }

        Stream Open(Uri uri)
        {
            string server = Environment.GetEnvironmentVariable("DEPLOYMENT_SERVER");
            if (!string.IsNullOrEmpty(server)) uri = new Uri(new Uri(server), uri.AbsolutePath.TrimStart('/'));
            Log("Fetching " + uri);
            return new WebClient().OpenRead(uri);
        }

        void Log(string line)
        {
            File.AppendAllText(logFilePath, DateTime.Now + " " + line + Environment.NewLine);
        }
    }
}
