/*
 * Maps a notification overlay's OverlayVisualState onto named visual states of the control's
 * template. Setting the dependency property, from code or a binding, runs the static change
 * callback. The callback finds the control instance and calls VisualStateManager.GoToState with
 * transitions on, so the XAML can animate between states. The control also implements
 * INotifyPropertyChanged, with a helper that raises the event for any sender and property name.
 */
using BridaRoBL;
using GarlanixUIUtilities;
using System.Windows;
using System.Windows.Controls;

namespace BridaRo.Controls
{
    /// <summary>
    /// Interaction logic for NotificationOverlayItemControl.xaml
    /// </summary>
    public partial class NotificationOverlayItemControl : UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Registered under the name OverlayVisualState, which bindings and XAML use; the field
        /// name differs. The default is Hidden, and WPF does not run the callback for a default
        /// value, so no GoToState call happens until the value first changes.
        /// </summary>
        public static readonly DependencyProperty OverlayUIStateProperty =
            DependencyProperty.Register("OverlayVisualState", typeof(OverlayVisualState), typeof(NotificationOverlayItemControl),
                                        new PropertyMetadata(OverlayVisualState.Hidden, OverlayUIStatePropertyChangedCallback));

        public OverlayVisualState OverlayVisualState
        {
            get { return (OverlayVisualState)GetValue(OverlayUIStateProperty); }
            set { SetValue(OverlayUIStateProperty, value); }
        }

        private static void OverlayUIStatePropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            GarlanixTracer.TraceInformation("NotificationOverlayItemControl.OverlayUIStatePropertyChangedCallback() - Start");
            NotificationOverlayItemControl notificationOverlayItemControl = dependencyObject as NotificationOverlayItemControl;
            if (notificationOverlayItemControl != null)
            {
                GarlanixTracer.TraceInformation($"NotificationOverlayItemControl.OverlayUIStatePropertyChangedCallback() - Old UI state: {dependencyPropertyChangedEventArgs.OldValue} - New UI state: {dependencyPropertyChangedEventArgs.NewValue}");

                // Reads the property again rather than NewValue; inside the callback both hold the
                // same value. A value without a case here leaves the current visual state as it
                // was.
                switch (notificationOverlayItemControl.OverlayVisualState)
                {
                    case OverlayVisualState.Hidden:
                        VisualStateManager.GoToState(notificationOverlayItemControl, "HiddenState", true);
                        break;
                    case OverlayVisualState.Faded:
                        VisualStateManager.GoToState(notificationOverlayItemControl, "FadedState", true);
                        break;
                    case OverlayVisualState.Selected:
                        VisualStateManager.GoToState(notificationOverlayItemControl, "SelectedState", true);
                        break;
                    case OverlayVisualState.Shown:
                        VisualStateManager.GoToState(notificationOverlayItemControl, "ShownState", true);
                        break;
                }
            }
        }

        /// <summary>
        /// Raises PropertyChanged with the caller's sender, not necessarily this control; the null
        /// check skips raising when nobody has subscribed.
        /// </summary>
        protected void OnPropertyChanged(object sender, string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(sender, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public NotificationOverlayItemControl()
        {
            InitializeComponent();  
        }
    }
}
