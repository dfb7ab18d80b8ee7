// Stands in for the Stylet MVVM framework (not served by any registry here): StyletIoC's IContainer.
using System;

namespace StyletIoC
{
    /// <summary>
    /// Hands out instances: the bound singletons, or new instances of the concrete classes of the
    /// autobound assemblies.
    /// </summary>
    public interface IContainer
    {
        /// <summary>
        /// Gets an instance of T; key is not used.
        /// </summary>
        T Get<T>(string key = null);

        /// <summary>
        /// Gets an instance of the type; key is not used.
        /// </summary>
        object Get(Type type, string key = null);
    }
}
