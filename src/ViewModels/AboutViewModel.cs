using System;
using System.Windows;
using NeuroTrac;
using NeuroTrac.Framework;
using NeuroTrac.Localization;

namespace NeuroTracServer.ViewModels
{
    /// <summary>
    /// Read-only view model: every property is recomputed from FrameworkApplication on each read,
    /// so no change notification is ever raised.
    /// </summary>
    public class AboutViewModel : WindowViewModel
    {
        /// <summary>
        /// The full version of the application
        /// </summary>
        public string Version => FrameworkApplication.FullVersion;
        
        /// <summary>
        /// Build metadata, which may be empty
        /// </summary>
        public string BuildMetadata => FrameworkApplication.BuildMetadata;
        
        /// <summary>
        /// Visibility for build metadata - hidden if no metadata
        /// </summary>
        public Visibility BuildMetadataVisibility => string.IsNullOrWhiteSpace(BuildMetadata) ? Visibility.Collapsed : Visibility.Visible;
        public string Title => FrameworkApplication.Title;
        /// <summary>
        /// The placeholders are replaced literally and case-sensitively. A translation without
        /// either token keeps its text unchanged.
        /// </summary>
        public string CopyrightWarning => Translate.String("CopyrightWarning").Replace("{software}", FrameworkApplication.Title).Replace("{company}", FrameworkApplication.Company);
    }
}
