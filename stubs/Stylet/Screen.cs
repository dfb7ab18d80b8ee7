// Stands in for the Stylet MVVM framework (not served by any registry here): Screen.
using System;
using System.Threading.Tasks;
using System.Windows;

namespace Stylet
{
    /// <summary>
    /// View model with a view and a life cycle: activated when its window is shown, deactivated and
    /// closed when the window has closed.
    /// </summary>
    public class Screen : PropertyChangedBase
    {
        private string displayName;
        private bool isActive;

        public Screen()
        {
            displayName = GetType().Name;
        }

        /// <summary>
        /// The view attached to this screen (its window, or the control hosted by View.Model).
        /// </summary>
        public UIElement View { get; private set; }

        /// <summary>
        /// Name of the screen; the type name by default.
        /// </summary>
        public string DisplayName
        {
            get
            {
                return displayName;
            }
            set
            {
                displayName = value;
                NotifyOfPropertyChange();
            }
        }

        /// <summary>
        /// Set by the window manager: closes the window that shows this screen.
        /// </summary>
        internal Action<bool?> CloseAction { get; set; }

        /// <summary>
        /// Called each time the view raises Loaded.
        /// </summary>
        protected virtual void OnViewLoaded()
        {
        }

        /// <summary>
        /// Called when the screen's window is shown.
        /// </summary>
        protected virtual void OnActivate()
        {
        }

        /// <summary>
        /// Called when the screen's window has closed, before OnClose.
        /// </summary>
        protected virtual void OnDeactivate()
        {
        }

        /// <summary>
        /// Called last, when the screen's window has closed.
        /// </summary>
        protected virtual void OnClose()
        {
        }

        /// <summary>
        /// Asked when the screen's window is closing; false keeps it open.
        /// </summary>
        public virtual Task<bool> CanCloseAsync()
        {
            return Task.FromResult(true);
        }

        /// <summary>
        /// Closes the window that shows this screen; a dialog gets the given DialogResult.
        /// </summary>
        public void RequestClose(bool? dialogResult = null)
        {
            Execute.OnUIThread(() => CloseAction?.Invoke(dialogResult));
        }

        internal void AttachView(UIElement view)
        {
            if (ReferenceEquals(View, view))
            {
                return;
            }
            if (View is FrameworkElement oldView)
            {
                oldView.Loaded -= OnViewLoadedEvent;
            }
            View = view;
            if (view is FrameworkElement newView)
            {
                newView.Loaded += OnViewLoadedEvent;
            }
        }

        internal void ActivateScreen()
        {
            if (!isActive)
            {
                isActive = true;
                OnActivate();
            }
        }

        internal void DeactivateScreen()
        {
            if (isActive)
            {
                isActive = false;
                OnDeactivate();
            }
        }

        internal void CloseScreen()
        {
            OnClose();
        }

        private void OnViewLoadedEvent(object sender, RoutedEventArgs e)
        {
            OnViewLoaded();
        }
    }
}
