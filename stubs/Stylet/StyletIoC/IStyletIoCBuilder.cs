// Stands in for the Stylet MVVM framework (not served by any registry here): StyletIoC's builder.
using System.Reflection;

namespace StyletIoC
{
    /// <summary>
    /// Configures the container the bootstrapper builds.
    /// </summary>
    public interface IStyletIoCBuilder
    {
        /// <summary>
        /// Lets the container build the concrete classes of these assemblies.
        /// </summary>
        void Autobind(params Assembly[] assemblies);
    }
}
