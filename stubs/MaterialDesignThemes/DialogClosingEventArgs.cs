// Stand-in for MaterialDesignThemes.Wpf's DialogClosingEventArgs (MaterialDesignInXAML, not served
// by any registry here).
using System;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Passed to a <see cref="DialogClosingEventHandler"/> before a <see cref="DialogHost"/> removes its dialog.
    /// </summary>
    public class DialogClosingEventArgs : EventArgs
    {
        /// <summary>
        /// Creates the arguments for a close with the given parameter.
        /// </summary>
        public DialogClosingEventArgs(object parameter)
        {
            Parameter = parameter;
        }

        /// <summary>
        /// The CommandParameter of the element that sent <see cref="DialogHost.CloseDialogCommand"/>.
        /// </summary>
        public object Parameter { get; }
    }
}
