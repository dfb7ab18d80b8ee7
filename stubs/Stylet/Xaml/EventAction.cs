// Stands in for the Stylet MVVM framework (not served by any registry here): the event handler
// made by {s:Action} on an event.
using System;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace Stylet.Xaml
{
    /// <summary>
    /// Event handler that calls a method of the element's action target with no argument, the
    /// event args, or the sender and the event args.
    /// </summary>
    internal class EventAction
    {
        private readonly DependencyObject element;
        private readonly string methodName;

        private EventAction(DependencyObject element, string methodName)
        {
            this.element = element;
            this.methodName = methodName;
        }

        /// <summary>
        /// Makes a delegate of the event's handler type, e.g. TextChangedEventHandler, whose event
        /// args derive from EventArgs.
        /// </summary>
        public static Delegate CreateHandler(DependencyObject element, string methodName, Type handlerType)
        {
            MethodInfo invoke = typeof(EventAction).GetMethod(nameof(Invoke), BindingFlags.NonPublic | BindingFlags.Instance);
            return Delegate.CreateDelegate(handlerType, new EventAction(element, methodName), invoke);
        }

        private void Invoke(object sender, EventArgs e)
        {
            object target = View.GetActionTarget(element);
            if (target == null)
            {
                return;
            }
            MethodInfo method = target.GetType().GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length <= 2);
            if (method == null)
            {
                throw new MissingMethodException(target.GetType().FullName, methodName);
            }
            int count = method.GetParameters().Length;
            object[] arguments = count == 0 ? new object[0] : count == 1 ? new object[] { e } : new[] { sender, e };
            Invoker.Run(() => method.Invoke(target, arguments));
        }
    }
}
