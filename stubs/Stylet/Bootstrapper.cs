// Stands in for the Stylet MVVM framework (not served by any registry here): Bootstrapper.
using System.Windows;
using StyletIoC;

namespace Stylet
{
    /// <summary>
    /// Started by ApplicationLoader when the application starts up.
    /// </summary>
    internal interface IBootstrapper
    {
        void Setup(Application application);
    }

    /// <summary>
    /// Starts the program: builds the IoC container, then shows TRootViewModel in a window.
    /// </summary>
    public abstract class Bootstrapper<TRootViewModel> : IBootstrapper where TRootViewModel : class
    {
        /// <summary>
        /// Adds the program's bindings to the container; the program's own assembly is already
        /// autobound.
        /// </summary>
        protected virtual void ConfigureIoC(IStyletIoCBuilder builder)
        {
        }

        /// <summary>
        /// Called once the container is built, before the root view model is shown.
        /// </summary>
        protected virtual void Configure()
        {
        }

        void IBootstrapper.Setup(Application application)
        {
            application.Startup += (sender, e) => Start();
        }

        private void Start()
        {
            Container container = new Container();
            IWindowManager windowManager = new WindowManager();
            container.BindSingleton(typeof(IContainer), container);
            container.BindSingleton(typeof(IWindowManager), windowManager);
            container.BindSingleton(typeof(IEventAggregator), new EventAggregator());
            container.Autobind(GetType().Assembly);
            ConfigureIoC(container);
            Configure();
            windowManager.ShowWindow(container.Get(typeof(TRootViewModel)));
        }
    }
}
