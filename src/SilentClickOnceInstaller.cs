using System;
using System.Threading;
using Microsoft.Deployment.WindowsInstaller;
using System.Diagnostics;
using System.Deployment;
using System.Deployment.Application;

using System.Security;
using System.Text.RegularExpressions;
using System.IO;
using Microsoft.Win32;

namespace SilentClickOnceInstaller
{
    public class Installer
    {
        InPlaceHostingManager iphm = null;
        Session _session = null;
        public EventHandler<DownloadProgressChangedEventArgs> ProgressChangedEventHandler;

        // On mémorise l'objet session dans les variables de l'objet Installer
        // lors de sa construction afin d'avoir à y faire référence par la suite
        public Installer(Session session)
        {
            _session = session;
        }

        public long downloadSize
        {
            get;
            private set;
        }
        public long downloadedSize
        {
            get;
            private set;
        }
        public DateTime lastUpdate
        {
            get;
            private set;
        }

        // Méthode appelée pour annuler la demande d'intallation de l'application
        public void CancelInstallation()
        {
            // Valid only after InstallApplication has created the manager; before that iphm is
            // null.
            iphm.CancelAsync();

            // Affecte la valeur de retour du code exécuté à Annulé
            SilentInstaller.OverallResult = ActionResult.UserExit;

            // Déclenche l'évènement pour signifier la fin du traitement
            SilentInstaller.waitHandle.Set();
        }

        // Méthode appelée pour lancer l'installation de l'application
        public void InstallApplication(string deployManifestUriStr)
        {
            try
            {
                Uri deployManifestUri = new Uri(deployManifestUriStr);
                // The false argument requests an install rather than a launch in the browser.
                iphm = new InPlaceHostingManager(deployManifestUri, false);
            }
            catch (System.UriFormatException ex)
            {
                SilentInstaller.OverallResult = ActionResult.Failure;
                _session.Log("Cannot install the application: The deployment manifest URL supplied is not a valid URL. Error: " + ex.Message);
                SilentInstaller.waitHandle.Set();

                return;
            }
            catch (PlatformNotSupportedException ex)
            {
                SilentInstaller.OverallResult = ActionResult.Failure;
                _session.Log("Cannot install the application: This program requires Windows XP or higher. Error: " + ex.Message);
                SilentInstaller.waitHandle.Set();

                return;
            }
            catch (ArgumentException ex)
            {
                SilentInstaller.OverallResult = ActionResult.Failure;
                _session.Log("Cannot install the application: The deployment manifest URL supplied is not a valid URL. Error: " + ex.Message);
                SilentInstaller.waitHandle.Set();

                return;
            }

            // On affecte l'évènement qui sera déclenché lorsque l'application
            // aura récupéré le manifeste
            iphm.GetManifestCompleted += new EventHandler<GetManifestCompletedEventArgs>(iphm_GetManifestCompleted);

            // On demande à obtenir (éventuellement télécharger) le manifeste
            // du programme à installer
            iphm.GetManifestAsync();
        }

        // Méthode appelée par l'évènement correspondant du récupération
        private void iphm_GetManifestCompleted(object sender, GetManifestCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // Affecte la valeur de retour du code exécuté à Échec
                SilentInstaller.OverallResult = ActionResult.Failure;
                _session.Log("Could not download manifest. Error: " + e.Error.Message + " Log : " + e.LogFilePath);

                // Déclenche l'évènement pour signifier la fin du traitement
                SilentInstaller.waitHandle.Set();
                return;
            }

            try
            {
                // Passing true grants the application the permissions it asks for, so no prompt
                // appears during the silent install.
                iphm.AssertApplicationRequirements(true);
            }
            catch (Exception ex)
            {
                // Affecte la valeur de retour du code exécuté à Échec
                SilentInstaller.OverallResult = ActionResult.Failure;
                _session.Log("An error occurred while verifying the application.  Error: " + ex.Message + "Log : " + e.LogFilePath);

                // Déclenche l'évènement pour signifier la fin du traitement
                SilentInstaller.waitHandle.Set();
                return;
            }

            // On affecte les évènements qui seront déclenchés pendant
            // et à la fin du téléchargement de l'application
            iphm.DownloadProgressChanged += new EventHandler<DownloadProgressChangedEventArgs>(iphm_DownloadProgressChanged);
            iphm.DownloadApplicationCompleted += new EventHandler<DownloadApplicationCompletedEventArgs>(iphm_DownloadApplicationCompleted);
            iphm.DownloadProgressChanged += ProgressChangedEventHandler;
            try
            {
                _session.Log("Downloading application...");
                iphm.DownloadApplicationAsync(); // this method actually does the download
            }
            catch (Exception exception)
            {
                SilentInstaller.OverallResult = ActionResult.Failure;
                _session.Log("Cannot initiate download of application. Error: " + exception.Message + "Log : " + e.LogFilePath);

                SilentInstaller.waitHandle.Set();
            }
        }

        // Méthode appelée par l'évènement correspondant de téléchargement
        private void iphm_DownloadApplicationCompleted(object sender, DownloadApplicationCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                // Affecte la valeur de retour du code exécuté à Échec
                SilentInstaller.OverallResult = ActionResult.Failure;
                _session.Log("Could not download and install application. Error: " + e.Error.Message + "Log : " + e.LogFilePath);

                // Déclenche l'évènement pour signifier la fin du traitement
                SilentInstaller.waitHandle.Set();
            }

            // Success and failure both fall through to the Set below; on failure the handle is
            // signalled twice, which an AutoResetEvent allows.
            if (e.Error == null)
            {
                _session.Log("Application installed! You may now run it from the Start menu.");

                //	Affecte la valeur de retour du code exécuté à Réussite
                SilentInstaller.OverallResult = ActionResult.Success;

                // Ajoute l'icone de l'application dans la liste des programmes
                // appartenant au Panneau de configuration
                SetAddRemoveProgramsIcon();
            }

            // Déclenche l'évènement pour signifier la fin du traitement
            SilentInstaller.waitHandle.Set();
        }

        // Méthode appelée par l'évènement correspondant du téléchargement
        private void iphm_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            DateTime now = System.DateTime.Now;
            _session.Log("+++ " + lastUpdate.AddMilliseconds(500).Second + ":" + lastUpdate.AddMilliseconds(500).Millisecond);
            _session.Log("+++ " + now);
            // Progress is forwarded at most once every 500 ms; events arriving sooner than that
            // after the last forwarded one are dropped, and lastUpdate starts at DateTime.MinValue
            // so the first event always passes.
            if (lastUpdate.AddMilliseconds(500).CompareTo(now) > 0)
            {
                _session.Log("SKIP Updating status bar: " + e.BytesDownloaded + " - " + downloadedSize);
                return;
            }

            //On contourne un bug de néo opt (avec W10): l'obtention du event BytesDownloaded retourne 0 tant que le funzip n'a pas été processé !!!
            if (e.BytesDownloaded == 0) { _session.Log("SKIP Downloaded size == 0 !!!"); return; }

            // Set only once the event passes both checks, so dropped events do not push back the
            // next update.
            lastUpdate = System.DateTime.Now;

            //traitement des valeurs de DownloadsSize déjà téléchargés-----

            if (e.TotalBytesToDownload != this.downloadSize)
            {
                // A progress record whose first field is 0 resets the progress bar and sets its
                // total ticks to the new size, so later increments are measured against the
                // download size.
                Record messageRecord = new Record(4);
                messageRecord[1] = "0";
                messageRecord[2] = e.TotalBytesToDownload.ToString();
                messageRecord[3] = "0";
                messageRecord[4] = "0";
                _session.Message(InstallMessage.Progress, messageRecord);
                // Changing the total resets the bar but keeps downloadedSize, so the next
                // increment is still taken from the bytes already reported.
                this.downloadSize = e.TotalBytesToDownload;
                _session.Log("Reset Size Download to " + e.TotalBytesToDownload);
            }

            // The setup's progress bar takes increments, not totals, so only the bytes added since
            // the last forwarded event are sent. Example: 300000 then 750000 bytes downloaded
            // gives an increment of 450000.
            long downloadProgressIncremental = e.BytesDownloaded - this.downloadedSize;

            Record record = new Record(4);
            // A progress record whose first field is 2 advances the bar by the tick count in field
            // 2.
            record[1] = "2";
            record[2] = downloadProgressIncremental.ToString();

            _session.Message(InstallMessage.Progress, record);
            // Stored only after the increment is sent, so the next event subtracts from the last
            // value actually reported.
            this.downloadedSize = e.BytesDownloaded;

            // pourcentage d'avancement
            int avancementPourcentage = downloadSize > 0 ? (int)(downloadedSize * 100 / downloadSize) : 0;

            _session.Log("Updating status bar: increase by " + downloadProgressIncremental + "( " + downloadedSize + " / " + downloadSize + " " + avancementPourcentage + "%)");
        }

        // Méthode appelée pour ajouter l'icone de l'application dans la liste
        // des programmes appartenant au Panneau de configuration
        public void SetAddRemoveProgramsIcon()
        {
            try
            {
                try
                {
                    // The icon is written to the temp folder first; the registry entry only refers
                    // to that file path.
                    registerIcon();
                    string iconPath = System.IO.Path.Combine(new System.IO.DirectoryInfo(Environment.GetEnvironmentVariable("temp")).FullName, @"SetupIcon.ico");
                    if (!System.IO.File.Exists(iconPath)) { _session.Log(" Aucune icone trouvée."); return; }

                    //set icon
                    using (RegistryKey uninstallKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        //recherche dans les regedit == recherche folder
                        var subKeyNames = uninstallKey.GetSubKeyNames();
                        for (var i = 0; i < subKeyNames.Length; i++)
                        {
                            using (var subkey = uninstallKey.OpenSubKey(subKeyNames[i], true))
                            {
                                var displayName = subkey.GetValue("DisplayName");
                                // Only the first entry whose display name contains this text is changed.
                                if (displayName != null && displayName.ToString().Contains("DiagAM 2.0"))
                                {
                                    _session.Log("Client ] - L'icone est modifié avec succes");
                                    subkey.SetValue("DisplayIcon", iconPath);
                                    subkey.SetValue("Publisher", "Example Health Group");
                                    break;
                                }
                            }
                        }
                    }

                    // Written under the machine hive, so it needs the installer's rights; if the
                    // executable is not found an empty string is stored.
                    using (RegistryKey softwareKey = Registry.LocalMachine.CreateSubKey(@"Software\GIE BELVARA VITALE\DiagAM"))
                        softwareKey.SetValue("InstallDir", FindDiagAmFolder());
                }
                catch (Exception ex)
                {
                    _session.Log(" Nous ne pouvons pas configurer correctement les icônes de l'application. Veuillez informer votre fournisseur de logiciel de cette erreur. \r \n" + ex.Message);
                }
            }
            catch (Exception ex)
            {
                _session.Log(" Nom méthode : SetAddRemoveProgramsIcon; Message : " + ex.Message);
            }
        }
        private static String FindDiagAmFolder()
        {
            var path = Environment.GetEnvironmentVariable("LocalAppData") + "\\Apps\\2.0";
            // Searches recursively below the per-user deployment cache and takes the first match
            // found.
            String[] files = System.IO.Directory.GetFiles(path, "DiagAM.exe", System.IO.SearchOption.AllDirectories);
            if (files.Length == 0) return string.Empty;
            //Clean the path of exe to keep just folder path.
            return System.IO.Path.GetDirectoryName(files[0]);
        }
        private void registerIcon()
        {
            var setupIcon = Resource.SetupIcon;

            // FileMode.Create overwrites an icon left by an earlier run.
            using (FileStream fileSetupIcon = new FileStream(System.IO.Path.Combine(new System.IO.DirectoryInfo(Environment.GetEnvironmentVariable("temp")).FullName, @"SetupIcon.ico"), FileMode.Create))
            {
                setupIcon.Save(fileSetupIcon);
            }
        }
    }

    public static class SilentInstaller
    {
        public static System.Threading.AutoResetEvent waitHandle;
        public static ActionResult OverallResult;
        public static Installer i;

        // Point d'entrée du programme de téléchargement et d'installation
        // Ici, nous utilisons la syntaxe de paramétrage d'un programme
        // exécuté par un type d'action dans Visual Studio + Orca
        [CustomAction]
        public static int Installer(string hndl)
        {
            //get a session object based on the handle we were passed
            Session session = Session.FromHandle((IntPtr)int.Parse(hndl), false);

            session.Log("Installer started with hndl {0}", hndl);

            // Crée l'évènement qui signifiera la fin du traitement
            waitHandle = new AutoResetEvent(false);

            // On crée un objet installeur pour lancer l'installation en mode service
            i = new Installer(session);

            i.InstallApplication("https://app.example/client/client.application");

            // Attend que l'exécution de l'appel asynchrone soit terminée
            waitHandle.WaitOne();

            // Retourne la valeur correspondante au résultat du code exécuté
            return (int)OverallResult;
        }
    }


    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resource
    {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resource()
        {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Created lazily on first access and then reused.
                if ((resourceMan == null))
                {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("SilentClickOnceInstaller.Resource", typeof(Resource).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }
        
        internal static System.Drawing.Icon SetupIcon
        {
            get
            {
                // Returns null if the resource is missing; the cast then yields null and
                // registerIcon fails on Save.
                object obj = ResourceManager.GetObject("SetupIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }
}
