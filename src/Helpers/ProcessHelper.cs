using System.Diagnostics;
using System.Windows;
using NeuroTrac.Framework;

namespace NeuroTracServer.Helpers
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Shuts this instance down without asking and starts the program again once it has exited,
        /// so that the new instance can take the server's port.
        /// </summary>
        public static void RestartApplication()
        {
            var process = Process.GetCurrentProcess();
            Process.Start(new ProcessStartInfo("powershell", $"-NoProfile -Command \"Wait-Process -Id {process.Id}; Start-Process '{process.MainModule.FileName}'\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true
            });
            FrameworkApplication.IsRestarting = true;
            Application.Current.Shutdown();
        }
    }
}
