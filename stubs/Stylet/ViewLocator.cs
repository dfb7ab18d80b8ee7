// Stands in for the Stylet MVVM framework (not served by any registry here): view location.
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;
using Stylet.Xaml;

namespace Stylet
{
    /// <summary>
    /// Finds and creates the view of a view model: N.FooView for N.FooViewModel, in the view
    /// model's assembly or the program's.
    /// </summary>
    internal static class ViewLocator
    {
        /// <summary>
        /// Creates the view (a Window when asWindow, else not a Window), loads its XAML, makes the
        /// view model its DataContext and action target, and attaches it to the screen.
        /// </summary>
        public static UIElement CreateView(object viewModel, bool asWindow)
        {
            Type modelType = viewModel.GetType();
            string modelName = modelType.FullName;
            if (!modelName.EndsWith("ViewModel", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Cannot locate a view for " + modelName + ": its name does not end with ViewModel");
            }
            string viewName = modelName.Substring(0, modelName.Length - "Model".Length);
            Type viewType = modelType.Assembly.GetType(viewName) ?? Assembly.GetEntryAssembly()?.GetType(viewName);
            if (viewType == null || !typeof(UIElement).IsAssignableFrom(viewType))
            {
                throw new InvalidOperationException("Cannot find the view " + viewName + " for " + modelName);
            }
            if (typeof(Window).IsAssignableFrom(viewType) != asWindow)
            {
                throw new InvalidOperationException("The view " + viewName + (asWindow ? " must be a Window to be shown in a window" : " is a Window and cannot be hosted by View.Model"));
            }
            UIElement view = (UIElement)Invoker.Run(() => Activator.CreateInstance(viewType));
            // The generated InitializeComponent loads the XAML once; a second call does nothing.
            (view as IComponentConnector)?.InitializeComponent();
            View.SetActionTarget(view, viewModel);
            if (view is FrameworkElement element)
            {
                element.DataContext = viewModel;
            }
            (viewModel as Screen)?.AttachView(view);
            return view;
        }
    }
}
