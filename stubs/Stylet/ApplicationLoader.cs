// Stands in for the Stylet MVVM framework (not served by any registry here): ApplicationLoader.
using System;
using System.Windows;

namespace Stylet
{
    /// <summary>
    /// The application's resources (App.xaml's Application.Resources); starts its Bootstrapper when
    /// the application starts up. It merges no dictionaries of its own.
    /// </summary>
    public class ApplicationLoader : ResourceDictionary
    {
        private object bootstrapper;

        /// <summary>
        /// The program's bootstrapper, a Bootstrapper&lt;TRootViewModel&gt;.
        /// </summary>
        public object Bootstrapper
        {
            get
            {
                return bootstrapper;
            }
            set
            {
                IBootstrapper start = value as IBootstrapper;
                if (start == null)
                {
                    throw new ArgumentException("The Bootstrapper must derive from Stylet.Bootstrapper<TRootViewModel>", nameof(value));
                }
                bootstrapper = value;
                if (Application.Current != null)
                {
                    start.Setup(Application.Current);
                }
            }
        }
    }
}
