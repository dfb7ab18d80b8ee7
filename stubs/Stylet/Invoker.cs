// Stands in for the Stylet MVVM framework (not served by any registry here): helper for the
// reflection calls into the program's code.
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Stylet
{
    internal static class Invoker
    {
        /// <summary>
        /// Runs a reflection call and rethrows the exception thrown inside it instead of the
        /// TargetInvocationException around it.
        /// </summary>
        public static object Run(Func<object> call)
        {
            try
            {
                return call();
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
