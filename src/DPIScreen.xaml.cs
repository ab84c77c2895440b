/*
 * Shows the pointer-speed overlay with a separate backdrop window behind it. Both are driven by a
 * DPIViewModel, which is the data context. Device manager messages reach the view model through
 * the Activate and Update handles. The view model answers by raising SetWindowSize and
 * SetBackgroundBlur, which move the windows or switch blur. PositionOverlay is where both windows
 * are placed, shown and hidden.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using BridaRo.ViewModel;
using BridaRoBL;
using GarlanixUIUtilities;

namespace BridaRo
{
    /// <summary>
    /// Interaction logic for DPIScreen.xaml: the pointer-speed overlay.
    /// </summary>
    public partial class DPIScreen : Window
    {
        private readonly DPIViewModel _vmModel = new DPIViewModel();
        private readonly BackgroundScreen _backgroundScreen;
        /// <summary>
        /// The last blur state that was applied, starting off, so repeated events with the same
        /// state do nothing.
        /// </summary>
        private bool _isBackgroundBlurEnabled = false;

        public DPIScreen()
        {
            this.InitializeComponent();
            Loaded += this.DPIScreen_Loaded;
            _backgroundScreen = new BackgroundScreen();
            this.DataContext = _vmModel;
            // The window is shown at once so that it loads; its Loaded handler then hides it again
            // through PositionOverlay with a zero size.
            this.Show();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The native handle exists only after the source is initialized, so setting the window
            // style and subscribing to the view model both wait until here.
            WindowsServices.SetWindowExTransparent((new WindowInteropHelper(this)).Handle);

            _vmModel.SetWindowSize += this.VmModel_SetWindowSize;
            _vmModel.SetBackgroundBlur += this.VmModel_SetBackgroundBlur;
        }

        private void VmModel_SetBackgroundBlur(object sender, BaseViewModel.SetBackgroundBlurEventArgs e)
        {
            if (_isBackgroundBlurEnabled != e.IsBlurEnabled)
            {
                GarlanixTracer.TraceInformation("DPIScreen.VmModel_SetBackgroundBlur() - Changing the blur window visibility");
                _isBackgroundBlurEnabled = e.IsBlurEnabled;
                WindowsServices.SetBackgroundBlur(this, e.IsBlurEnabled);
            }
        }

        private void VmModel_SetWindowSize(object sender, BaseViewModel.SetWindowSizeEventArgs e)
        {
            GarlanixTracer.TraceInformation("DPIScreen.VmModel_SetWindowSize() - Start");

            // Invoke runs the placement on the UI thread and blocks the caller until it finishes,
            // so the event can be raised from a thread that does not own the windows.
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.PositionOverlay(e.DesiredSize, e.ProcessId, e.HideDuringRender);
            }));
        }

        private void DPIScreen_Loaded(object sender, RoutedEventArgs e)
        {
            GarlanixTracer.TraceInformation("DPIScreen.DPIScreen_Loaded() - Start");

            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // A zero size is below the 100 minimum, so the first load hides both windows and
                // clears the view model's overlay state.
                this.PositionOverlay(new Size(0, 0), 0);
            }));
        }

        /// <summary>
        /// Centres the overlay low on the screen of the process's window, or of the mouse when the
        /// process has none, with its backdrop 50 px around it. A width under 100 hides both.
        /// </summary>
        private void PositionOverlay(Size desiredSize, int processId, bool hideDuringCalculation = true)
        {
            GarlanixTracer.TraceInformation($"DPIScreen.PositionOverlay() - Start - desired width: {desiredSize}, process id: {processId}");

            if (desiredSize.Width < 100)
            {
                this.HideScreen();
                return;
            }

            if (hideDuringCalculation)
            {
                this.Opacity = 0.01;
                _backgroundScreen.Opacity = 0.01;
            }

            Point middlePoint = WindowsServices.GetProcessWindowMiddlePoint(processId);
            if (middlePoint.X == 0 && middlePoint.Y == 0)
            {
                // The mouse is read through a capture, which needs the window shown
                this.Visibility = Visibility.Visible;
                Mouse.Capture(this);
                middlePoint = this.PointToScreen(Mouse.GetPosition(this));
                Mouse.Capture(null);
            }

            Screen screen = Screen.FromPoint(new System.Drawing.Point((int)middlePoint.X, (int)middlePoint.Y));

            PresentationSource source = PresentationSource.FromVisual(this);
            // TransformFromDevice turns device pixels into device-independent units. At 150%
            // scaling M11 is about 0.667, and without a presentation source the scale stays 1.
            double scaleX = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice.M11 : 1.0;
            double scaleY = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice.M22 : 1.0;

            double extraWidth = (screen.Bounds.Width * scaleX) - desiredSize.Width;
            double extraHeight = (screen.Bounds.Height * scaleY) - desiredSize.Height;

            // Example at scale 1 on a 1920 by 1080 screen at the origin with a 360 by 188 overlay:
            // extraWidth is 1560 and extraHeight is 892, so Top is 892 - 89.2 = 802.8 and Left is
            // 780. That leaves a tenth of the spare height below the overlay.
            Top = (screen.Bounds.Top * scaleY) + extraHeight - (extraHeight / 10);
            Left = (screen.Bounds.Left * scaleX) + (extraWidth / 2);

            // The backdrop is 100 wider and 100 taller than the overlay and starts 50 above and 50
            // left of it. In the example it spans 730 to 1190 across and 752.8 to 1040.8 down.
            _backgroundScreen.Top = Top - 50;
            _backgroundScreen.Left = Left - 50;
            _backgroundScreen.Width = desiredSize.Width + 100;
            _backgroundScreen.Height = desiredSize.Height + 100;
            _backgroundScreen.Visibility = Visibility.Visible;
            _backgroundScreen.Opacity = 1;

            this.Visibility = Visibility.Visible;
            this.Opacity = 1;

            GarlanixTracer.TraceInformation($"DPIScreen.PositionOverlay() - Width: {this.ActualWidth} - Height: {this.ActualHeight} - Top:{Top} - Left:{Left}");
        }

        public void ReloadAppTable()
        {
            _vmModel.ReloadApplicationTable();
        }

        public void ActivateDPIOverlayHandle(DPIEventMessage activateDPIOverlayMessage)
        {
            GarlanixTracer.TraceInformation($"DPIScreen.ActivateDPIOverlayHandle() - Start - Mode:{activateDPIOverlayMessage.Mode}");
            _vmModel.ActivateDPIHandle(activateDPIOverlayMessage);
        }

        public void UpdateDPIOverlayHandle(DPIEventMessage updateDPIOverlayMessage)
        {
            GarlanixTracer.TraceInformation($"DPIScreen.UpdateDPIOverlayHandle() - Start - Mode:{updateDPIOverlayMessage.Mode}");
            _vmModel.UpdateDPIHandle(updateDPIOverlayMessage);
        }

        public void HideScreen()
        {
            this.Visibility = Visibility.Hidden;
            _backgroundScreen.Visibility = Visibility.Hidden;
            _vmModel.ClearOverlayState(false);
        }
    }
}
