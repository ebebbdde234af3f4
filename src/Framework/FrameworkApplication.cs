using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows;

namespace NeuroTrac.Framework
{
    /// <summary>The application, with what the program says of itself.</summary>
    public class FrameworkApplication : Application
    {
        private static readonly Assembly assembly = Assembly.GetEntryAssembly();
        private static readonly string[] informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion.Split('+');

        public FrameworkApplication()
        {
            DispatcherUnhandledException += (s, e) =>
            {
                HandleException(e.Exception);
                e.Handled = true;
            };
        }

        public static string Title => assembly.GetCustomAttribute<AssemblyTitleAttribute>().Title;

        public static string Company => assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;

        public static string Name => assembly.GetName().Name;

        /// <summary>The numeric version, such as 5.1.0.</summary>
        public static string FullVersion => informationalVersion[0];

        /// <summary>What follows '+' in the informational version, or empty.</summary>
        public static string BuildMetadata => informationalVersion.Length > 1 ? informationalVersion[1] : "";

        /// <summary>The update server, from the UpdateUrl setting of the program's config file.</summary>
        public static string Url => ConfigurationManager.AppSettings["UpdateUrl"];

        public static string TempPath => Path.Combine(Path.GetTempPath(), Name);

        /// <summary>Set while the program shuts down to restart or update, so that no window asks first.</summary>
        public static bool IsRestarting { get; set; }

        public static FrameworkApplication CurrentApp => (FrameworkApplication)Current;

        public void HandleException(Exception e)
        {
            Show.Error(e.Message);
        }
    }
}
