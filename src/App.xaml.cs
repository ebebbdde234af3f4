/*
 * Starts the program by creating the shared data folder, loading the JSON config, pointing
 * DatabaseHelper at the database file and setting the language before any text is shown. With
 * --service among the arguments, it hands control to the service controller and runs the Server
 * inside a ServiceBase; otherwise it shows the main window modally. Shutdown follows in finally
 * once ServiceBase.Run or the modal window returns, or when an exception passes through.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using NeuroTrac;
using NeuroTrac.Framework;
using NeuroTrac.Localization;
using NeuroTracServer.ViewModels;

namespace NeuroTracServer
{
    /// <summary>
    /// Shows the control panel; started with --service (as the installed service is), runs the
    /// server as a Windows service instead.
    /// </summary>
    public partial class App : FrameworkApplication
    {
        public const string ServiceName = "NeuroTracServer";

        /// <summary>
        /// The folder lies under the common application data folder, so the service and the control
        /// panel share one config and one database.
        /// </summary>
        public static readonly string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Name);

        public static readonly string DatabaseFile = Path.Combine(DataPath, "Database.db");

        public static Config Config { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            try
            {
                Directory.CreateDirectory(DataPath);
                Config = Config.Load(Path.Combine(DataPath, "Config.json"));
                DatabaseHelper.DatabaseFile = DatabaseFile;
                TranslationManager.Instance.CurrentLanguage = new CultureInfo(Config.Language);
                if (e.Args.Contains("--service"))
                    ServiceBase.Run(new ServerService());
                else
                    Show.Window(new MainViewModel());
            }
            finally
            {
                Shutdown();
            }
        }

        private class ServerService : ServiceBase
        {
            private Server server;

            public ServerService()
            {
                ServiceName = App.ServiceName;
            }

            protected override void OnStart(string[] args)
            {
                server = new Server();
                server.Start(Config.PortNumber);
            }

            protected override void OnStop()
            {
                server.Stop();
            }
        }
    }
}
