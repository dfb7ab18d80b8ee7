// Stands in for the Stylet MVVM framework (not served by any registry here): the window manager.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Stylet
{
    /// <summary>
    /// Shows view models in their located Window views, on the UI thread.
    /// </summary>
    internal class WindowManager : IWindowManager
    {
        public void ShowWindow(object viewModel)
        {
            Execute.OnUIThread(() => CreateWindow(viewModel, false).Show());
        }

        public bool? ShowDialog(object viewModel)
        {
            bool? result = null;
            Execute.OnUIThread(() => result = CreateWindow(viewModel, true).ShowDialog());
            return result;
        }

        public MessageBoxResult ShowMessageBox(string text, string caption, MessageBoxButton buttons, MessageBoxImage icon, MessageBoxResult defaultResult, MessageBoxResult cancelResult, IDictionary<MessageBoxResult, string> buttonLabels, FlowDirection? flowDirection, TextAlignment? textAlignment)
        {
            MessageBoxOptions options = MessageBoxOptions.None;
            if (flowDirection == FlowDirection.RightToLeft)
            {
                options |= MessageBoxOptions.RtlReading;
            }
            if (textAlignment == TextAlignment.Right)
            {
                options |= MessageBoxOptions.RightAlign;
            }
            MessageBoxResult result = MessageBoxResult.None;
            Execute.OnUIThread(() =>
            {
                Window owner = ActiveWindow();
                result = owner != null
                    ? MessageBox.Show(owner, text, caption, buttons, icon, defaultResult, options)
                    : MessageBox.Show(text, caption, buttons, icon, defaultResult, options);
            });
            return result;
        }

        /// <summary>
        /// Creates the view model's Window and ties the screen's life cycle to it. Only a dialog gets
        /// the active window as owner: an owned window closes with its owner, and the login screen
        /// shows the main window and then closes itself.
        /// </summary>
        private static Window CreateWindow(object viewModel, bool isDialog)
        {
            Window window = (Window)ViewLocator.CreateView(viewModel, true);
            if (isDialog)
            {
                Window owner = ActiveWindow();
                if (owner != null && owner != window)
                {
                    window.Owner = owner;
                }
            }
            if (viewModel is Screen screen)
            {
                new WindowConductor(window, screen, isDialog);
                screen.ActivateScreen();
            }
            return window;
        }

        private static Window ActiveWindow()
        {
            return Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        }

        /// <summary>
        /// Links one window to its screen: RequestClose closes the window, Closing asks
        /// CanCloseAsync, Closed deactivates and closes the screen.
        /// </summary>
        private class WindowConductor
        {
            private readonly Window window;
            private readonly Screen screen;
            private readonly bool isDialog;
            private bool closeAllowed;

            public WindowConductor(Window window, Screen screen, bool isDialog)
            {
                this.window = window;
                this.screen = screen;
                this.isDialog = isDialog;
                screen.CloseAction = Close;
                window.Closing += OnClosing;
                window.Closed += OnClosed;
            }

            private void Close(bool? dialogResult)
            {
                if (isDialog && dialogResult.HasValue && window.DialogResult != dialogResult)
                {
                    // Setting DialogResult closes a dialog.
                    window.DialogResult = dialogResult;
                }
                else
                {
                    window.Close();
                }
            }

            private async void OnClosing(object sender, CancelEventArgs e)
            {
                if (closeAllowed)
                {
                    return;
                }
                Task<bool> canClose = screen.CanCloseAsync();
                if (canClose.IsCompleted)
                {
                    e.Cancel = !canClose.GetAwaiter().GetResult();
                    return;
                }
                // Not answered yet: keep the window open and close it again once the answer is yes.
                e.Cancel = true;
                bool? dialogResult = isDialog ? window.DialogResult : null;
                if (await canClose)
                {
                    closeAllowed = true;
                    Close(dialogResult);
                }
            }

            private void OnClosed(object sender, EventArgs e)
            {
                window.Closing -= OnClosing;
                window.Closed -= OnClosed;
                screen.CloseAction = null;
                screen.DeactivateScreen();
                screen.CloseScreen();
            }
        }
    }
}
