/*
 * Code-behind for an overlay item that maps its OverlayVisualState dependency property onto named
 * visual states and reports its rendered size to a DPIOverlayUI data context. Setting the property
 * runs a static callback that calls VisualStateManager.GoToState with transitions on. Each
 * SizeChanged event, except one exact size, is forwarded through RaiseSetWindowSize.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using BridaRoBL;
using GarlanixUIUtilities;

namespace BridaRo.Controls
{
    /// <summary>
    /// Interaction logic for DPIOverlayItemControl.xaml
    /// </summary>
    public partial class DPIOverlayItemControl : UserControl, INotifyPropertyChanged
    {
        #region OverlayState Property
        /// <summary>
        /// The dependency property is registered under this wrapper's name, not the field's name,
        /// so bindings and styles refer to OverlayVisualState.
        /// </summary>
        public OverlayVisualState OverlayVisualState
        {
            get { return (OverlayVisualState)GetValue(OverlayUIStateProperty); }
            set { SetValue(OverlayUIStateProperty, value); }
        }

        /// <summary>
        /// Defaults to Hidden, and the callback runs only on a change, so a control left at the
        /// default never calls GoToState from here.
        /// </summary>
        public static readonly DependencyProperty OverlayUIStateProperty =
            DependencyProperty.Register(nameof(OverlayVisualState), typeof(OverlayVisualState), typeof(DPIOverlayItemControl), new PropertyMetadata(OverlayVisualState.Hidden, new PropertyChangedCallback(OverlayUIStatePropertyChangedCallback)));

        private static void OverlayUIStatePropertyChangedCallback(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs)
        {
            GarlanixTracer.TraceInformation("DPIOverlayItemControl.OverlayUIStatePropertyChangedCallback() - Start");

            if (dependencyObject is DPIOverlayItemControl dpiOverlayItemControl)
            {
                GarlanixTracer.TraceInformation($"DPIOverlayItemControl.OverlayUIStatePropertyChangedCallback() - Old UI state: {dependencyPropertyChangedEventArgs.OldValue} - New UI state: {dependencyPropertyChangedEventArgs.NewValue}");

                // Reads the new value through the wrapper; any enum value outside these four cases
                // leaves the current visual state as it is.
                switch (dpiOverlayItemControl.OverlayVisualState)
                {
                    case OverlayVisualState.Hidden:
                        VisualStateManager.GoToState(dpiOverlayItemControl, "HiddenState", true);
                        break;
                    case OverlayVisualState.Faded:
                        VisualStateManager.GoToState(dpiOverlayItemControl, "FadedState", true);
                        break;
                    case OverlayVisualState.Selected:
                        VisualStateManager.GoToState(dpiOverlayItemControl, "SelectedState", true);
                        break;
                    case OverlayVisualState.Shown:
                        VisualStateManager.GoToState(dpiOverlayItemControl, "ShownState", true);
                        break;
                }
            }
        }
        #endregion

        public DPIOverlayItemControl()
        {
            InitializeComponent();

            SizeChanged += DPIOverlayItemControl_SizeChanged;
        }

        private void DPIOverlayItemControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            GarlanixTracer.TraceInformation($"DPIOverlayItemControl.DPIOverlayItemControl_SizeChanged() - Start - desired size: {e.NewSize}");

            // A new size of exactly 160 by 188 is dropped, while any other size, even one a
            // fraction away, is forwarded.
            if (e.NewSize.Width == 160 && e.NewSize.Height == 188)
            {
                GarlanixTracer.TraceInformation("DPIOverlayItemControl.DPIOverlayItemControl_SizeChanged() - Getting this weird rendering size initially so we ignore it");
                return;
            }

            // With a null or non-DPIOverlayUI DataContext the size change is only traced.
            if (this.DataContext is DPIOverlayUI dpiOverlayUI)
            {
                GarlanixTracer.TraceInformation("DPIOverlayItemControl.DPIOverlayItemControl_SizeChanged() - DataContext is correct");
                dpiOverlayUI.RaiseSetWindowSize(e.NewSize);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the caller's sender rather than this, and does nothing when
        /// no handler is attached.
        /// </summary>
        protected void OnPropertyChanged(object sender, string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(sender, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
