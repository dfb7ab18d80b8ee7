// Stand-in for ZdfFlatUI's EnumPromptType (the ZdfFlatUI control library is not served by any
// registry here); only the values the program uses.
namespace ZdfFlatUI
{
    /// <summary>
    /// The kind of prompt a <see cref="ZMessageBox"/> shows; it picks the box's icon.
    /// </summary>
    public enum EnumPromptType
    {
        /// <summary>An information prompt.</summary>
        Info,

        /// <summary>A warning prompt.</summary>
        Warn,

        /// <summary>An error prompt.</summary>
        Error,
    }
}
