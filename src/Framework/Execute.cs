using System;
using System.Windows;

namespace NeuroTrac
{
    public static class Execute
    {
        /// <summary>Runs the action on the UI thread and waits for it.</summary>
        public static void OnUIThread(Action action)
        {
            Application.Current.Dispatcher.Invoke(action);
        }
    }
}
