// Stand-in for MaterialDesignThemes.Wpf's DialogOpenedEventArgs (MaterialDesignInXAML, not served
// by any registry here).
using System;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Passed to a <see cref="DialogOpenedEventHandler"/> once a <see cref="DialogHost"/> shows its dialog.
    /// </summary>
    public class DialogOpenedEventArgs : EventArgs
    {
    }
}
