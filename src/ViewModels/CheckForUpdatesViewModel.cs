/*
 * Fetches the latest published version from the server when the window activates, then either
 * closes with an up-to-date notice or shows an update offer with its changelog. Activate starts
 * the request and Deactivate disposes it. The reply arrives in HandleSuccess or HandleError.
 * HandleSuccess stores latestVersion, which DownloadUpdate later passes to the download window.
 * Every failure path shows the same error and closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using NeuroTrac;
using NeuroTrac.Common;
using NeuroTrac.Framework;
using NeuroTrac.Localization;
using Newtonsoft.Json;

namespace NeuroTracServer.ViewModels
{
    public class CheckForUpdatesViewModel : WindowViewModel
    {
        private string _updateAvailable;
        private bool _isCheckingForUpdatesVisible;
        private bool _isFreeUpdateVisible;
        private Version latestVersion;
        private IDisposable request;
        /// <summary>
        /// Set by the view; while it is null the changelog is not rendered.
        /// </summary>
        public RichTextBox Changelog { get; set; }
        public string UpdateAvailable
        {
            get => _updateAvailable;
            set { if (_updateAvailable != value) { _updateAvailable = value; NotifyChange(() => UpdateAvailable); } }
        }
        public bool IsCheckingForUpdatesVisible
        {
            get => _isCheckingForUpdatesVisible;
            set { if (_isCheckingForUpdatesVisible != value) { _isCheckingForUpdatesVisible = value; NotifyChange(() => IsCheckingForUpdatesVisible); } }
        }
        public bool IsFreeUpdateVisible
        {
            get => _isFreeUpdateVisible;
            set { if (_isFreeUpdateVisible != value) { _isFreeUpdateVisible = value; NotifyChange(() => IsFreeUpdateVisible); } }
        }
        public CheckForUpdatesViewModel()
        {
            IsCheckingForUpdatesVisible = true;
        }
        public override void Activate()
        {
            // The returned handle is kept so that Deactivate can stop the request if the window
            // goes away first.
            request = WebHelper.HttpGetAsync(FrameworkApplication.Url + "LatestVersion3", HandleSuccess, HandleError);
        }
        public override void Deactivate()
        {
            request.Dispose();
        }
        public void DownloadUpdate()
        {
            Close();
            Show.Window(new DownloadUpdateViewModel(latestVersion));
        }
        private void HandleSuccess(string result)
        {
            try
            {
                IsCheckingForUpdatesVisible = false;
                UpdateInfo info = JsonConvert.DeserializeObject<UpdateInfo>(result);
                // A missing or malformed version throws here and lands in the catch below, so a
                // bad reply is reported like a network failure.
                latestVersion = Version.Parse(info.Version);
                // Version compares numerically, component by component, so 5.1.10 is newer than
                // 5.1.9; an equal version also counts as up to date.
                if (latestVersion <= Version.Parse(FrameworkApplication.FullVersion))
                {
                    Close();
                    Show.Notice("UpToDate");
                }
                else
                {
                    // The installed version is argument 0 and the newer one argument 1 of the
                    // translated format string.
                    UpdateAvailable = string.Format(Translate.String("UpdateAvailable"), FrameworkApplication.FullVersion, latestVersion);
                    IsFreeUpdateVisible = true;
                }
                if (Changelog != null)
                    Changelog.Document = DocumentHelper.CreateChangelogDocument(info.Changelog);
            }
            catch (Exception)
            {
                Show.Error("CheckForUpdatesFailed");
                Close();
            }
        }
        private void HandleError(Exception error)
        {
            IsCheckingForUpdatesVisible = false;
            Show.Error("CheckForUpdatesFailed");
            Close();
        }
    }
}
