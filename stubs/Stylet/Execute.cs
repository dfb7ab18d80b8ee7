// Stands in for the Stylet MVVM framework (not served by any registry here): Execute.
using System;
using System.Windows;
using System.Windows.Threading;

namespace Stylet
{
    /// <summary>
    /// Runs code on the UI thread.
    /// </summary>
    public static class Execute
    {
        /// <summary>
        /// Runs the action inline when on the UI thread or when there is no application, else
        /// through the dispatcher, waiting until it has run.
        /// </summary>
        public static void OnUIThread(Action action)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                dispatcher.Invoke(action);
            }
        }
    }
}
