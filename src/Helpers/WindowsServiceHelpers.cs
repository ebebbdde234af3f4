/*
 * Drives the Windows service control tool sc in a hidden process for each operation, passing its
 * exit code on as the success or error callback and returning its output.
 */
using System;
using System.Diagnostics;

namespace NeuroTracServer.Helpers
{
    /// <summary>Controls the Windows service App.ServiceName through sc; onError gets sc's output.</summary>
    public static class WindowsServiceHelpers
    {
        /// <summary>Registers this program, started with --service; it starts with Windows when AutoStart is on.</summary>
        public static void InstallService(Action onSuccess, Action<string> onError)
        {
            var exe = Process.GetCurrentProcess().MainModule.FileName;
            // The executable path is wrapped in escaped quotes inside binPath so that a path with
            // spaces stays one command; start= is demand when DisableAutoStart is set, otherwise
            // auto.
            Sc($"create {App.ServiceName} binPath= \"\\\"{exe}\\\" --service\" start= {(App.Config.DisableAutoStart ? "demand" : "auto")}", onSuccess, onError);
        }

        public static void UninstallService(Action onSuccess, Action<string> onError)
        {
            // The result of stopping is ignored, so deletion is tried even when the service was
            // not running.
            Sc("stop " + App.ServiceName, null, null);
            Sc("delete " + App.ServiceName, onSuccess, onError);
        }

        public static void StartService(Action onSuccess, Action<string> onError)
        {
            Sc("start " + App.ServiceName, onSuccess, onError);
        }

        public static void StopService(Action onSuccess, Action<string> onError)
        {
            Sc("stop " + App.ServiceName, onSuccess, onError);
        }

        /// <summary>"auto", "demand" or "disabled"; "demand" when sc fails.</summary>
        public static string GetServiceStartMode(Action<string> onError)
        {
            var output = Sc("qc " + App.ServiceName, null, onError);
            // Matches sc's text: output containing AUTO_START gives auto, DISABLED gives disabled,
            // and anything else, error text included, gives demand.
            return output.Contains("AUTO_START") ? "auto" : output.Contains("DISABLED") ? "disabled" : "demand";
        }

        public static void UpdateServiceStartMode(string startMode, Action onSuccess, Action<string> onError)
        {
            Sc($"config {App.ServiceName} start= {startMode}", onSuccess, onError);
        }

        private static string Sc(string arguments, Action onSuccess, Action<string> onError)
        {
            var startInfo = new ProcessStartInfo("sc", arguments) { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using (var process = Process.Start(startInfo))
            {
                // Output is read to the end before waiting, so a full output pipe cannot block the
                // child while this thread waits for it to exit.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode == 0)
                    onSuccess?.Invoke();
                else
                    onError?.Invoke(output);
                return output;
            }
        }
    }
}
