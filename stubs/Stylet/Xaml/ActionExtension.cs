// Stands in for the Stylet MVVM framework (not served by any registry here): the {s:Action}
// markup extension.
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Markup;

namespace Stylet.Xaml
{
    /// <summary>
    /// {s:Action Method}: as a Command, calls Method on the view model with no argument or the
    /// CommandParameter, enabled by a CanMethod property when there is one; as an event handler,
    /// calls Method with no argument, the event args, or the sender and the event args.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    public class ActionExtension : MarkupExtension
    {
        public ActionExtension()
        {
        }

        public ActionExtension(string method)
        {
            Method = method;
        }

        /// <summary>
        /// Name of the view model's method to call.
        /// </summary>
        [ConstructorArgument("method")]
        public string Method { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            IProvideValueTarget provideValueTarget = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            DependencyObject element = provideValueTarget?.TargetObject as DependencyObject;
            if (!(element is FrameworkElement) && !(element is FrameworkContentElement))
            {
                // Inside a template: WPF asks again for each element the template creates.
                return this;
            }
            object property = provideValueTarget.TargetProperty;
            if (property is DependencyProperty dependencyProperty && dependencyProperty.PropertyType == typeof(ICommand))
            {
                return new ActionCommand(element, Method);
            }
            if (property is EventInfo eventInfo)
            {
                return EventAction.CreateHandler(element, Method, eventInfo.EventHandlerType);
            }
            throw new InvalidOperationException("{s:Action " + Method + "} can only be used on a Command property or an event");
        }
    }
}
