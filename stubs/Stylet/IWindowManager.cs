// Stands in for the Stylet MVVM framework (not served by any registry here): IWindowManager.
using System.Collections.Generic;
using System.Windows;

namespace Stylet
{
    /// <summary>
    /// Shows view models in windows, and message boxes.
    /// </summary>
    public interface IWindowManager
    {
        /// <summary>
        /// Shows the view model's view, a Window, without waiting.
        /// </summary>
        void ShowWindow(object viewModel);

        /// <summary>
        /// Shows the view model's view, a Window, as a dialog owned by the active window, and returns
        /// its DialogResult.
        /// </summary>
        bool? ShowDialog(object viewModel);

        /// <summary>
        /// Shows the system message box owned by the active window. The system box has no custom
        /// button labels nor a separate cancel result, so buttonLabels and cancelResult are not used;
        /// a right-to-left flowDirection and a right textAlignment map to its options.
        /// </summary>
        MessageBoxResult ShowMessageBox(string text, string caption = "", MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None, MessageBoxResult cancelResult = MessageBoxResult.None, IDictionary<MessageBoxResult, string> buttonLabels = null, FlowDirection? flowDirection = null, TextAlignment? textAlignment = null);
    }
}
