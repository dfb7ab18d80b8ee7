// Stand-in for MaterialDesignThemes.Wpf's ClockDisplayAutomation (MaterialDesignInXAML, not served
// by any registry here); only what the program uses.
namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Which parts of the time a <see cref="Clock"/> lets the user set.
    /// </summary>
    public enum ClockDisplayAutomation
    {
        /// <summary>Hours and minutes; the seconds are kept as they are.</summary>
        None,

        /// <summary>Hours, minutes and seconds.</summary>
        CycleWithSeconds,
    }
}
