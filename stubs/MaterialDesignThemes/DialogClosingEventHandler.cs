// Stand-in for MaterialDesignThemes.Wpf's DialogClosingEventHandler (MaterialDesignInXAML, not
// served by any registry here).
namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Called by a <see cref="DialogHost"/> before it removes its dialog; the sender is the host.
    /// </summary>
    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);
}
