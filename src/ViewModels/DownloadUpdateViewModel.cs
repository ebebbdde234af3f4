/*
 * Downloads the installer for the current UI language, plus a database file, into the temp folder
 * and reports progress. When both arrive, it runs the installer only if its signature checks out,
 * then shuts the application down. The constructor fixes the target version and language. Activate
 * builds the URL-to-path map and starts the download, and HandleSuccess relies on msiPath having
 * been set there. Cancel and errors both end by closing the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using NeuroTrac;
using NeuroTrac.Common;
using NeuroTrac.Framework;
using NeuroTrac.Localization;
using NeuroTracServer.Helpers;
using Newtonsoft.Json;

namespace NeuroTracServer.ViewModels
{
    public class DownloadUpdateViewModel : WindowViewModel
    {
        private double _progress;
        private int _bytes;
        private string lang;
        private string msiPath;
        private IDisposable request;
        private Version version;
        public double Progress
        {
            get => _progress;
            set { if (_progress != value) { _progress = value; NotifyChange(() => Progress); } }
        }
        public int Bytes
        {
            get => _bytes;
            set { if (_bytes != value) { _bytes = value; NotifyChange(() => Bytes); } }
        }
        public DownloadUpdateViewModel(Version version)
        {
            this.version = version;
            // The language is read once, so changing it while the window is open does not change
            // which installer is fetched.
            lang = TranslationManager.Instance.CurrentLanguage.TwoLetterISOLanguageName;
        }

		public override void Activate()
        {
            // For the language "en" the file is the application name followed by "-en.msi".
            string fileName = FrameworkApplication.Name + "-" + lang + ".msi";
            // Each key is a source URL and each value the local path it is saved to.
            Dictionary<string, string> files = new Dictionary<string, string>
            {
                { GetUrl(version, fileName), msiPath = GetPath(version, fileName) },
                { GetUrl(version, "Database.db"), GetPath(version, "Database.db") }
            };
            request = WebHelper.HttpDownloadFilesAsync(files, HandleSuccess, HandleError, HandleProgress);
        }
        public override void Cancel()
        {
            request.Dispose();
            Close();
        }

		private void HandleSuccess()
        {
            // Only an installer with a valid signature is run, so a changed download is refused.
            if (!SignatureHelper.IsTrusted(msiPath))
            {
                HandleError(new InvalidDataException("UpdateNotSigned"));
                return;
            }
            Process.Start(msiPath);
            // The flag is set before Shutdown so it is already in place while the application
            // closes.
            FrameworkApplication.IsRestarting = true;
            Application.Current.Shutdown();
        }
        private void HandleError(Exception e)
        {
            FrameworkApplication.CurrentApp.HandleException(e);
            Close();
        }
        private void HandleProgress(double progress, int bytes)
        {
            Progress = progress;
            Bytes = bytes;
        }
        private string GetUrl(Version version, string fileName)
        {
            string url = FrameworkApplication.Url;
            url = Regex.Replace(url, "^http://", "");
            url = Regex.Replace(url, "^https://", "");
            // Handle both old and new update domains for compatibility
            url = Regex.Replace(url, @"\.updates-legacy\.example/$", "");
            url = Regex.Replace(url, @"\.updates\.example/$", "");
            return FrameworkApplication.Url + "updates51x/" + url + "/v" + version + "/" + fileName;
        }

        private string GetPath(Version version, string fileName)
        {
            // Only the file name decides the location, so a later download with the same name
            // overwrites the earlier file.
            return Path.Combine(FrameworkApplication.TempPath, fileName);
        }
    }
}
