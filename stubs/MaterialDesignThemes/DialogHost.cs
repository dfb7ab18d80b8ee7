// Stand-in for MaterialDesignThemes.Wpf's DialogHost (MaterialDesignInXAML, not served by any
// registry here); only the commands and attached handlers the program uses.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// Shows its content and, when opened, a dialog over it. <see cref="OpenDialogCommand"/> and
    /// <see cref="CloseDialogCommand"/> are handled by the nearest host above the element that
    /// sends them. The dialog sits inside the host's visual tree, so its close buttons route back
    /// to the same host.
    /// </summary>
    [TemplatePart(Name = OverlayPartName, Type = typeof(UIElement))]
    [TemplatePart(Name = DialogPartName, Type = typeof(Border))]
    public class DialogHost : ContentControl
    {
        private const string OverlayPartName = "PART_Overlay";
        private const string DialogPartName = "PART_Dialog";

        /// <summary>
        /// Opens a dialog showing the command's parameter. The sender's
        /// <see cref="DialogOpenedAttachedProperty"/> handler is then called.
        /// </summary>
        public static readonly RoutedCommand OpenDialogCommand = new RoutedCommand(nameof(OpenDialogCommand), typeof(DialogHost));

        /// <summary>
        /// Closes the open dialog. The opener's <see cref="DialogClosingAttachedProperty"/>
        /// handler is first called with the command's parameter.
        /// </summary>
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand(nameof(CloseDialogCommand), typeof(DialogHost));

        /// <summary>
        /// Set on the element that sends <see cref="OpenDialogCommand"/>: called after its dialog is shown.
        /// </summary>
        public static readonly DependencyProperty DialogOpenedAttachedProperty = DependencyProperty.RegisterAttached(
            "DialogOpenedAttached", typeof(DialogOpenedEventHandler), typeof(DialogHost), new PropertyMetadata(null));

        /// <summary>
        /// Set on the element that sends <see cref="OpenDialogCommand"/>: called before its dialog is removed.
        /// </summary>
        public static readonly DependencyProperty DialogClosingAttachedProperty = DependencyProperty.RegisterAttached(
            "DialogClosingAttached", typeof(DialogClosingEventHandler), typeof(DialogHost), new PropertyMetadata(null));

        private UIElement _overlay;
        private Border _dialog;
        private DependencyObject _opener;
        private bool _isOpen;

        static DialogHost()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(DialogHost), new FrameworkPropertyMetadata(typeof(DialogHost)));
        }

        /// <summary>
        /// Creates a closed host.
        /// </summary>
        public DialogHost()
        {
            CommandBindings.Add(new CommandBinding(OpenDialogCommand, OnOpenExecuted, OnOpenCanExecute));
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, OnCloseExecuted, OnCloseCanExecute));
            // Buttons asked before they joined the tree found no host; let them ask again.
            Loaded += (sender, e) => CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Gets the opened handler set on an element.
        /// </summary>
        public static DialogOpenedEventHandler GetDialogOpenedAttached(DependencyObject element)
        {
            return (DialogOpenedEventHandler)element.GetValue(DialogOpenedAttachedProperty);
        }

        /// <summary>
        /// Sets the opened handler on an element.
        /// </summary>
        public static void SetDialogOpenedAttached(DependencyObject element, DialogOpenedEventHandler value)
        {
            element.SetValue(DialogOpenedAttachedProperty, value);
        }

        /// <summary>
        /// Gets the closing handler set on an element.
        /// </summary>
        public static DialogClosingEventHandler GetDialogClosingAttached(DependencyObject element)
        {
            return (DialogClosingEventHandler)element.GetValue(DialogClosingAttachedProperty);
        }

        /// <summary>
        /// Sets the closing handler on an element.
        /// </summary>
        public static void SetDialogClosingAttached(DependencyObject element, DialogClosingEventHandler value)
        {
            element.SetValue(DialogClosingAttachedProperty, value);
        }

        /// <summary>
        /// Finds the overlay and the dialog's border in the template.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            _overlay = GetTemplateChild(OverlayPartName) as UIElement;
            _dialog = GetTemplateChild(DialogPartName) as Border;
        }

        private void OnOpenCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = !_isOpen;
            e.Handled = true;
        }

        private void OnCloseCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = _isOpen;
            e.Handled = true;
        }

        /// <summary>
        /// Puts the parameter in the dialog's border, shows the overlay and calls the opener's handler.
        /// </summary>
        private void OnOpenExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            ApplyTemplate();
            if (_isOpen || _overlay == null || _dialog == null)
            {
                return;
            }

            _opener = e.OriginalSource as DependencyObject;
            _dialog.Child = e.Parameter as UIElement ?? new ContentPresenter { Content = e.Parameter };
            _overlay.Visibility = Visibility.Visible;
            _isOpen = true;
            CommandManager.InvalidateRequerySuggested();

            if (_opener != null)
            {
                GetDialogOpenedAttached(_opener)?.Invoke(this, new DialogOpenedEventArgs());
            }
        }

        /// <summary>
        /// Calls the opener's closing handler with the parameter, then removes the dialog.
        /// </summary>
        private void OnCloseExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            e.Handled = true;
            if (!_isOpen)
            {
                return;
            }

            if (_opener != null)
            {
                GetDialogClosingAttached(_opener)?.Invoke(this, new DialogClosingEventArgs(e.Parameter));
            }

            _dialog.Child = null;
            _overlay.Visibility = Visibility.Collapsed;
            _opener = null;
            _isOpen = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
