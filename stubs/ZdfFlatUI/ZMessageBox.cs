// Stand-in for ZdfFlatUI's ZMessageBox (the ZdfFlatUI control library is not served by any
// registry here); only the Show overloads the program calls, shown as a WPF MessageBox.
using System;
using System.Windows;
using System.Windows.Threading;

namespace ZdfFlatUI
{
    /// <summary>
    /// Shows a message box with the icon of its prompt type. It may be called from any thread:
    /// the box is always shown on the UI thread, and the caller waits for the answer.
    /// </summary>
    public static class ZMessageBox
    {
        /// <summary>
        /// Shows an information message with an OK button.
        /// </summary>
        public static MessageBoxResult Show(string msg)
        {
            return Show(null, msg, string.Empty, MessageBoxButton.OK, EnumPromptType.Info);
        }

        /// <summary>
        /// Shows a message of the given prompt type with an OK button.
        /// </summary>
        public static MessageBoxResult Show(string msg, EnumPromptType type)
        {
            return Show(null, msg, string.Empty, MessageBoxButton.OK, type);
        }

        /// <summary>
        /// Shows a message of the given prompt type, with a caption and an OK button.
        /// </summary>
        public static MessageBoxResult Show(string msg, string caption, EnumPromptType type)
        {
            return Show(null, msg, caption, MessageBoxButton.OK, type);
        }

        /// <summary>
        /// Shows an information message with a caption and the given buttons, and returns the
        /// button pressed.
        /// </summary>
        public static MessageBoxResult Show(string msg, string caption, MessageBoxButton button)
        {
            return Show(null, msg, caption, button, EnumPromptType.Info);
        }

        /// <summary>
        /// Shows a message of the given prompt type over <paramref name="owner"/> (none when
        /// null), with a caption and the given buttons, and returns the button pressed.
        /// </summary>
        public static MessageBoxResult Show(Window owner, string msg, string caption, MessageBoxButton button, EnumPromptType type)
        {
            MessageBoxImage icon = ToImage(type);
            Func<MessageBoxResult> show = () => owner != null
                ? MessageBox.Show(owner, msg, caption ?? string.Empty, button, icon)
                : MessageBox.Show(msg, caption ?? string.Empty, button, icon);

            Dispatcher dispatcher = owner?.Dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return show();
            }
            return dispatcher.Invoke(show);
        }

        /// <summary>
        /// The message box icon for a prompt type.
        /// </summary>
        private static MessageBoxImage ToImage(EnumPromptType type)
        {
            switch (type)
            {
                case EnumPromptType.Warn:
                    return MessageBoxImage.Warning;
                case EnumPromptType.Error:
                    return MessageBoxImage.Error;
                default:
                    return MessageBoxImage.Information;
            }
        }
    }
}
