// Stand-in for MaterialDesignThemes.Wpf's DialogOpenedEventHandler (MaterialDesignInXAML, not
// served by any registry here).
namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Called by a <see cref="DialogHost"/> after it has shown a dialog; the sender is the host.
    /// </summary>
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);
}
