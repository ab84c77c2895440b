/*
 * Drives an overlay item's look through two independent dependency properties. OverlayVisualState
 * picks among the hidden, faded, selected and shown visual states. OverlayDataState picks among
 * the value, icon, rotate-left icon, rotate-right icon and null-icon states. Each property's
 * static callback runs when its value changes and calls VisualStateManager.GoToState with
 * transitions on, so changing one property never resets the other. INotifyPropertyChanged is
 * supported through a helper that raises the event.
 */
using BridaRoBL;
using GarlanixUIUtilities;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace BridaRo.Controls
{
    /// <summary>
    /// Interaction logic for OverlayItemControl.xaml
    /// </summary>
    public partial class OverlayItemControl : UserControl, INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public name is OverlayVisualState. The default Hidden never triggers the callback,
        /// because WPF only calls it when the effective value changes.
        /// </summary>
        public static readonly DependencyProperty OverlayUIStateProperty =
            DependencyProperty.Register("OverlayVisualState", typeof(OverlayVisualState), typeof(OverlayItemControl),
                                        new PropertyMetadata(OverlayVisualState.Hidden, OverlayUIStatePropertyChangedCallback));

        public OverlayVisualState OverlayVisualState
        {
            get { return (OverlayVisualState)this.GetValue(OverlayUIStateProperty); }
            set { SetValue(OverlayUIStateProperty, value); }
        }

        private static void OverlayUIStatePropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            GarlanixTracer.TraceInformation("OverlayItemControl.OverlayUIStatePropertyChangedCallback() - Start");
            OverlayItemControl overlayItemControl = dependencyObject as OverlayItemControl;
            if (overlayItemControl != null)
            {
                GarlanixTracer.TraceInformation($"OverlayItemControl.OverlayUIStatePropertyChangedCallback() - Old UI state: {dependencyPropertyChangedEventArgs.OldValue} - New UI state: {dependencyPropertyChangedEventArgs.NewValue}");

                // Switches on the now-current value, which equals NewValue here; a value not
                // listed leaves the visual state unchanged.
                switch (overlayItemControl.OverlayVisualState)
                {
                    case OverlayVisualState.Hidden:
                        VisualStateManager.GoToState(overlayItemControl, "HiddenState", true);
                        break;
                    case OverlayVisualState.Faded:
                        VisualStateManager.GoToState(overlayItemControl, "FadedState", true);
                        break;
                    case OverlayVisualState.Selected:
                        VisualStateManager.GoToState(overlayItemControl, "SelectedState", true);
                        break;
                    case OverlayVisualState.Shown:
                        VisualStateManager.GoToState(overlayItemControl, "ShownState", true);
                        break;
                }
            }
        }

        /// <summary>
        /// Defaults to Icon. GoToState for IconOverlayState therefore runs only when the value
        /// changes to Icon from another value, not at construction.
        /// </summary>
        public static readonly DependencyProperty OverlayDataStateProperty =
            DependencyProperty.Register("OverlayDataState", typeof(OverlayDataStates), typeof(OverlayItemControl),
                                        new PropertyMetadata(OverlayDataStates.Icon, OverlayDataStatePropertyChangedCallback));

        public OverlayDataStates OverlayDataState
        {
            get { return (OverlayDataStates)this.GetValue(OverlayDataStateProperty); }
            set { SetValue(OverlayDataStateProperty, value); }
        }

        private static void OverlayDataStatePropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            // Casts directly where the other callback uses as plus a null check, so a
            // DependencyObject of another type would throw InvalidCastException rather than be
            // skipped.
            OverlayItemControl iconOverlayItemControl = (OverlayItemControl)dependencyObject;

            // Example: setting OverlayDataState to RotateLeft moves to RotateLeftIconState, and
            // Null goes to NullIconState. A value with no case keeps the current state.
            switch (iconOverlayItemControl.OverlayDataState)
            {
                case OverlayDataStates.Value:
                    VisualStateManager.GoToState(iconOverlayItemControl, "ValueOverlayState", true);
                    break;
                case OverlayDataStates.RotateLeft:
                    VisualStateManager.GoToState(iconOverlayItemControl, "RotateLeftIconState", true); 
                    break;
                case OverlayDataStates.RotateRight:
                    VisualStateManager.GoToState(iconOverlayItemControl, "RotateRightIconState", true);
                    break;
                case OverlayDataStates.Icon:
                    VisualStateManager.GoToState(iconOverlayItemControl, "IconOverlayState", true);
                    break;
                case OverlayDataStates.Null:
                    VisualStateManager.GoToState(iconOverlayItemControl, "NullIconState", true);
                    break;
            }
        }

        /// <summary>
        /// Raises PropertyChanged with whatever sender is passed; skipped when there are no
        /// subscribers.
        /// </summary>
        protected void OnPropertyChanged(object sender, string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }

        public OverlayItemControl()
        {
            InitializeComponent();
        }
    }
}
