// Stands in for the Stylet MVVM framework (not served by any registry here): the command made by
// {s:Action} on a Command property.
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Stylet.Xaml
{
    /// <summary>
    /// Calls a method of the element's action target; CanExecute reads the target's Can property
    /// and is re-read when that property changes or the DataContext changes.
    /// </summary>
    internal class ActionCommand : ICommand
    {
        private readonly DependencyObject element;
        private readonly string methodName;
        private readonly string guardName;
        private object watchedTarget;

        public ActionCommand(DependencyObject element, string methodName)
        {
            this.element = element;
            this.methodName = methodName;
            guardName = "Can" + methodName;
            if (element is FrameworkElement frameworkElement)
            {
                frameworkElement.DataContextChanged += OnDataContextChanged;
            }
            else if (element is FrameworkContentElement contentElement)
            {
                contentElement.DataContextChanged += OnDataContextChanged;
            }
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter)
        {
            object target = View.GetActionTarget(element);
            Watch(target);
            if (target == null || FindMethod(target) == null)
            {
                return false;
            }
            PropertyInfo guard = target.GetType().GetProperty(guardName);
            return guard == null || guard.PropertyType != typeof(bool) || (bool)guard.GetValue(target);
        }

        public void Execute(object parameter)
        {
            object target = View.GetActionTarget(element);
            if (target == null)
            {
                return;
            }
            MethodInfo method = FindMethod(target);
            if (method == null)
            {
                throw new MissingMethodException(target.GetType().FullName, methodName);
            }
            ParameterInfo[] parameters = method.GetParameters();
            object[] arguments = parameters.Length == 0 ? new object[0] : new[] { ConvertArgument(parameter, parameters[0].ParameterType) };
            Invoker.Run(() => method.Invoke(target, arguments));
        }

        private MethodInfo FindMethod(object target)
        {
            return target.GetType().GetMethods().FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length <= 1);
        }

        /// <summary>
        /// Turns a text CommandParameter (e.g. "3") into the parameter's type when it is not already.
        /// </summary>
        private static object ConvertArgument(object parameter, Type type)
        {
            if (parameter is string text && !type.IsInstanceOfType(text))
            {
                return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(text);
            }
            return parameter;
        }

        /// <summary>
        /// Listens, weakly, to the Can property of the current target.
        /// </summary>
        private void Watch(object target)
        {
            if (ReferenceEquals(target, watchedTarget))
            {
                return;
            }
            if (watchedTarget is INotifyPropertyChanged oldTarget)
            {
                PropertyChangedEventManager.RemoveHandler(oldTarget, OnGuardChanged, guardName);
            }
            watchedTarget = target;
            if (target is INotifyPropertyChanged newTarget)
            {
                PropertyChangedEventManager.AddHandler(newTarget, OnGuardChanged, guardName);
            }
        }

        private void OnGuardChanged(object sender, PropertyChangedEventArgs e)
        {
            // View models change their Can properties from worker threads too.
            if (element.Dispatcher.CheckAccess())
            {
                RaiseCanExecuteChanged();
            }
            else
            {
                element.Dispatcher.BeginInvoke(new Action(RaiseCanExecuteChanged));
            }
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            RaiseCanExecuteChanged();
        }

        private void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
