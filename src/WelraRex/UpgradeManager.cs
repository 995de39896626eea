/*
 * Checks a web server for a changed installer, downloads it into a per-user upgrade folder and
 * launches it. The constructor picks the server address and creates the folder; a BYPASS URL entry
 * in an INI file can override the default address. DownloadVersionDetails fetches the version
 * file. Its completion handler compares that file with the running assembly's file version through
 * NeedUpdate and, when they differ, calls DownloadLatest, whose completion handler raises
 * OnDownloadDone; RunUpgrade then starts the installer and exits the process. Both downloads share
 * one retry counter that resets on success, and a download that gives up empties the upgrade
 * folder.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Net;
using Crestron.Net.Utils;
using Crestron.Net.Utils.Win32;

namespace WelraRex
{
    public class UpgradeManager
    {
        public event EventHandler UpgradeReady;

        private string UpgradeServerURL = String.Empty;
        private string CurrentVersion = String.Empty;
        private string LatestServerVersion = String.Empty;
        private string VersionFile = String.Empty;
        private string UpgradeFile = String.Empty;
        private string ByPassLocationFile = String.Empty;        
        private string ApplicationDir = String.Empty;
        private DownloaderClient _DownloaderClient;
        public event EventHandler<DownloadDoneEventArgs> OnDownloadDone;
        private object m_objSync = new object();
        /// <summary>
        /// The counter is incremented before every attempt, and a failure retries while it is below
        /// MaxDownloadRetry + 1. Up to 11 attempts therefore run: the first one plus 10 retries.
        /// </summary>
        private int MaxDownloadRetry = 10;
        private int downloadRetry;
        private int RetryDelay = 2000; //2 seconds

        public UpgradeManager()
        {
            // Default installer name. DownloadLatest may replace it with the file named in the
            // version file, and RunUpgrade launches whichever name is stored last.
            this.UpgradeFile = "setup.exe";
            this.VersionFile = "version.xml";
            this.ByPassLocationFile = "UpgradeBypass.ini"; //Default
            this.UpgradeServerURL = "https://httpupdate.example/devices/RemoteClient"; //Default

            this.ApplicationDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var returnUrl = new System.Text.StringBuilder(255);
            // Reads the override URL from the BYPASS section. If the file or key is absent, the
            // buffer stays empty and the built-in default remains. Values longer than the
            // 255-character buffer are cut off.
            PInvoke.GetPrivateProfileString("BYPASS", "URL", "", returnUrl, 255, ApplicationDir + "\\Crestron\\Crestron Remote\\" + ByPassLocationFile);
            if (returnUrl.Length > 0)
            {                
                UpgradeServerURL = returnUrl.ToString();
            }

            // From here on ApplicationDir names the upgrade folder itself, which every download
            // target and RunUpgrade use.
            ApplicationDir += "\\Crestron\\Crestron Remote\\Upgrade";

            if (!Directory.Exists(ApplicationDir))
            {
                Directory.CreateDirectory(ApplicationDir);
            }
            
        }

        /// <summary>
        /// Run the downloaded upgrade
        /// </summary>
        public bool RunUpgrade()
        {
            // Starts the installer from the upgrade folder, with that folder as the working
            // directory. If it starts, this method waits one second and ends the process with exit
            // code 0, so a true result never reaches the caller. False means the start failed or
            // threw.
            bool runUpgrade = false;

            try
            {
                // Start process and exit
                Process process = new Process();
                process.StartInfo.FileName = ApplicationDir + "\\" + UpgradeFile;
                process.StartInfo.WorkingDirectory = ApplicationDir;
                process.EnableRaisingEvents = true; 

                runUpgrade = process.Start();
                if (runUpgrade)
                {
                    Thread.Sleep(1000);
                    System.Environment.Exit(0);
                }
            }
            catch (Exception ex)
            {
                DbgTrace.TraceError("Exception trying to run new setup  err={0}", ex.Message);
            }
            return runUpgrade;
        }

        public void UnableToUpgrade()
        {
            ClearUpgradeDirectory();
        }


        public void ClearUpgradeDirectory()
        {
            // Deletes every file directly inside the upgrade folder and leaves subfolders alone.
            // Errors are not caught here; when this is reached from a completion handler, that
            // handler's catch block logs them.
            string[] filePaths = Directory.GetFiles(ApplicationDir);
            foreach (string file in filePaths)
            {
                System.IO.File.Delete(file);
            }
        }

        public bool NeedUpdate()
        {
            bool needUpdate = true;
            var fvi = System.Diagnostics.FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location);
            string versionString = fvi.FileVersion;
            var returnString = new System.Text.StringBuilder(255);
            PInvoke.GetPrivateProfileString("Current", "version", "", returnString, 255, ApplicationDir + "\\" + VersionFile);
            if (0 != returnString.ToString().CompareTo(versionString))
            {
                needUpdate = true;
            }
            else
            {
                needUpdate = false;
            }
            return needUpdate;
        }

        /// <summary>
        /// Download the latest update
        /// </summary>
        public bool DownloadLatest()
        {
            // Shares the counter with the version download. The version handler resets it to zero
            // before calling here, so the first installer attempt counts as 1.
            downloadRetry++;
            
            //Check version file if another file is needed to run for the update
            var returnFile = new System.Text.StringBuilder(255);
            // When the version file has a Current/file entry, it replaces UpgradeFile for this
            // call and all later ones, including RunUpgrade.
            PInvoke.GetPrivateProfileString("Current", "file", "", returnFile, 255, ApplicationDir + "\\" + VersionFile);
            if (returnFile.ToString().Length > 0)
            {
                DbgTrace.TraceAlways("Checking version file for file name to download. Found file name [" + returnFile.ToString() + "]");
                UpgradeFile = returnFile.ToString();
            }
            else
            {
                DbgTrace.TraceAlways("Checking version file for file name to download. Didn't find file name so using default setup.exe");
            }


            // Uses the _DownloaderClient created by DownloadVersionDetails, so the version
            // download must run first. No progress handler is passed for the installer.
            return this._DownloaderClient.HttpDownload(this.UpgradeServerURL, this.UpgradeFile, ApplicationDir + "\\" + UpgradeFile, this.DownloadFileCompleted,null);
        }

        /// <summary>
        /// Download the version details
        /// </summary>
        public bool DownloadVersionDetails()
        {
            downloadRetry++;
            // Lowers the priority of whichever thread calls this, including a completion handler's
            // thread when it retries.
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            // A new client is created on every call, retries included.
            this._DownloaderClient = new DownloaderClient();
            DbgTrace.TraceAlways("About to download Download " + VersionFile);
            return this._DownloaderClient.HttpDownload(this.UpgradeServerURL, this.VersionFile, ApplicationDir + "\\" + VersionFile, this.DownloadVersionFileCompleted, this.DownloadProgressChanged);
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            lock (m_objSync)
            {
                DbgTrace.TraceAlways("Download progress: bytes  [" + e.ProgressPercentage + "%]");
            }
        }

        private void DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try
            {
                if (e.Error != null)
                {
                    // Retries after RetryDelay milliseconds while attempts remain. The sleep
                    // blocks the thread running this handler.
                    if (downloadRetry < (MaxDownloadRetry + 1))
                    {
                        DbgTrace.TraceError("Download failed will retry the download again(retry count = {0}, but had a issue err={1}", downloadRetry, e.Error.ToString());
                        Thread.Sleep(RetryDelay);
                        DownloadLatest();
                    }
                    else
                    {
                        DbgTrace.TraceError("Unable to download latest setup file even with retrys  err={0}.", e.Error.ToString());
                        UnableToUpgrade(); //clear Upgrade folder.
                    }
                }
                else
                {
                    // Success resets the shared counter, so a later download starts its retries
                    // from zero.
                    downloadRetry = 0;

                    DbgTrace.TraceAlways("Finish downloading new setup");
                    // Raised with an empty message. Any exception a subscriber throws is caught
                    // and logged by this handler.
                    OnDownloadDone(this, new DownloadDoneEventArgs(""));
                    DbgTrace.TraceAlways("Finish setting event to update");            
                }
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on DownloadFileCompleted, err={0}", e1.Message);
            }
        }

        private void DownloadVersionFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            try
            {                
                if (e.Error != null)
                {
                    //if VersionFile not on the server don't retry or clear directory.
                    if (e.Error.ToString().Contains("The remote server returned an error: (404) Not Found.") || 
                        e.Error.ToString().Contains("The remote name could not be resolved:") ||
                        e.Error.ToString().Contains("The remote server returned an error: (500)") ||
                        e.Error.ToString().Contains("Unable to connect to the remote server")
                        )
                    {
                        // These four error texts mean the server cannot be reached or does not
                        // have the file, so the folder is cleared at once instead of retrying. Any
                        // other error goes through the retry path below.
                        DbgTrace.TraceError("Unable to download Version File file [Cannot get to WebServer or Webserver return unknow issue]  err={0}.", e.Error.ToString());
                        UnableToUpgrade(); //clear Upgrade folder.                            
                    }
                    else
                    {                        
                        if (downloadRetry < (MaxDownloadRetry + 1))
                        {
                            DbgTrace.TraceError("Download Version file failed will retry the download again(retry count = {0}, but had a issue err={1}", downloadRetry, e.Error.ToString());
                            Thread.Sleep(RetryDelay);
                            DownloadVersionDetails();
                        }
                        else
                        {
                            DbgTrace.TraceError("Unable to download Version File file even with retrys  err={0}.", e.Error.ToString());
                            UnableToUpgrade(); //clear Upgrade folder.
                        }
                    }
                }
                else
                {
                    downloadRetry = 0;
                    // Do upgrades
                    DbgTrace.TraceAlways("Finish downloading Version File");
                    // NeedUpdate reads the version file that was just written, so the comparison
                    // uses the server's current entry.
                    if (NeedUpdate())
                    {            
                        DownloadLatest();
                    }
                }
            }
            catch (Exception e1)
            {
                DbgTrace.TraceError("Exception on DownloadFileCompleted, err={0}", e1.Message);
            }
        }
    }
}
