using StyletIoC;
using System.Reflection;
namespace DALTANO
{
    /// <summary>
    /// MainViewModel is the root view model that Stylet creates and shows at launch.
    /// </summary>
    public class Bootstrapper : Stylet.Bootstrapper<MainViewModel>
    {
        protected override void ConfigureIoC(IStyletIoCBuilder builder)
        {
            // Bind your own types into the IoC container here
            var asmArr = new Assembly[] { Assembly.Load("GinkgoControl") };
            // Autobind registers the types found in the GinkgoControl assembly. Assembly.Load
            // throws if that assembly cannot be found, so startup fails without it.
            builder.Autobind(asmArr);

        }

        protected override void Configure()
        {
            // Do anything else you want to set up the bootstrapper here
        } 
        
    }


}
