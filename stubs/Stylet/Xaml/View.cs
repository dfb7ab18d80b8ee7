// Stands in for the Stylet MVVM framework (not served by any registry here): the View attached
// properties.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Stylet.Xaml
{
    /// <summary>
    /// Attached properties for views: View.Model hosts a view model's view in a ContentControl.
    /// </summary>
    public static class View
    {
        /// <summary>
        /// On a ContentControl: the view model whose located view (not a Window) becomes the content.
        /// </summary>
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.RegisterAttached("Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        /// <summary>
        /// The object {s:Action} calls, inherited down the view from its root; set by the view
        /// locator. Where it is not set, the element's DataContext is used.
        /// </summary>
        internal static readonly DependencyProperty ActionTargetProperty =
            DependencyProperty.RegisterAttached("ActionTarget", typeof(object), typeof(View), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static object GetModel(DependencyObject obj)
        {
            return obj.GetValue(ModelProperty);
        }

        public static void SetModel(DependencyObject obj, object value)
        {
            obj.SetValue(ModelProperty, value);
        }

        internal static void SetActionTarget(DependencyObject obj, object value)
        {
            obj.SetValue(ActionTargetProperty, value);
        }

        /// <summary>
        /// The object an action on this element calls: the action target, else the DataContext.
        /// </summary>
        internal static object GetActionTarget(DependencyObject obj)
        {
            return obj.GetValue(ActionTargetProperty) ?? obj.GetValue(FrameworkElement.DataContextProperty);
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ContentControl host = d as ContentControl;
            if (host == null)
            {
                throw new InvalidOperationException("View.Model can only be set on a ContentControl");
            }
            host.Content = e.NewValue == null ? null : ViewLocator.CreateView(e.NewValue, false);
        }
    }
}
