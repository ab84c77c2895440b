/*
 * Runs a WPF overlay window that its view model drives through events. The window sizes and places
 * itself, together with a separate blur background window, centred horizontally near the bottom of
 * the monitor that holds a target process's window or, failing that, the mouse. The constructor
 * creates the background window, binds the view model and shows the window, and
 * OnSourceInitialized then subscribes to the view model's events. Size and show requests are
 * marshalled onto the UI dispatcher. PositionOverlay hides both windows, picks a monitor, converts
 * its device pixels with the DPI transform and shows both windows again. The public handlers log
 * each plugin, crown or tool message and pass it on to the view model.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using BridaRo.ViewModel;
using BridaRoBL;
using GarlanixUIUtilities;

namespace BridaRo
{
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for MainScreen.xaml
    /// </summary>
    public partial class MainScreen : Window
    {
        /// <summary>
        /// Companion window kept in step with this one: it is 100 larger in width and height and
        /// offset by 50 to the top and left, so it extends 50 past each edge.
        /// </summary>
        private readonly BackgroundScreen _backgroundScreen;
        /// <summary>
        /// Serves as both the DataContext and the source of the sizing, blur and show events.
        /// </summary>
        private readonly MainViewModel _vmModel = new MainViewModel();
        /// <summary>
        /// Last blur state sent to WindowsServices. It starts false, so a first request to disable
        /// blur does nothing.
        /// </summary>
        private bool _isBackgroundBlurEnabled;

        public MainScreen()
        {
            InitializeComponent();
            Loaded += MainScreen_Loaded;
            // Assigned before Show(), because showing leads to OnSourceInitialized and later
            // Loaded, and the Loaded handler positions this window.
            _backgroundScreen = new BackgroundScreen();
            DataContext = _vmModel;
            Show();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // The native handle exists only once the source is initialized, which is why this runs
            // here and not in the constructor.
            GarlanixUIUtilities.WindowsServices.SetWindowExTransparent(new WindowInteropHelper(this).Handle);

            // Events the view model raises before this point reach no handler here.
            _vmModel.SetWindowSize += VmModel_SetWindowSize;
            _vmModel.SetBackgroundBlur += VmModel_SetBackgroundBlur;
            _vmModel.ShowMainWindow += _vmModel_ShowMainWindow;
        }

        private void _vmModel_ShowMainWindow(object sender, ViewModel.BaseViewModel.ShowMainWindowEventArgs e)
        {
            GarlanixTracer.TraceInformation("MainScreen.VmModel_SetWindowSize() - Start");

            // Invoke blocks the raising thread until the window is shown on the UI thread.
            Application.Current.Dispatcher.Invoke(() => { ShowOverlayWindow(e.DesiredSize); });
        }

        private void VmModel_SetBackgroundBlur(object sender, ViewModel.BaseViewModel.SetBackgroundBlurEventArgs e)
        {
            // Repeated requests for the state already applied are ignored.
            if (_isBackgroundBlurEnabled != e.IsBlurEnabled)
            {
                GarlanixTracer.TraceInformation("MainScreen.VmModel_SetBackgroundBlur() - Changing the blur window visibility");

                _isBackgroundBlurEnabled = e.IsBlurEnabled;
                WindowsServices.SetBackgroundBlur(this, e.IsBlurEnabled);
            }
        }

        private void VmModel_SetWindowSize(object sender, ViewModel.BaseViewModel.SetWindowSizeEventArgs e)
        {
            GarlanixTracer.TraceInformation("MainScreen.VmModel_SetWindowSize() - Start");

            Application.Current.Dispatcher.Invoke(() => { PositionOverlay(e.DesiredSize, e.ProcessId, e.HideDuringRender); });
        }

        private void MainScreen_Loaded(object sender, RoutedEventArgs e)
        {
            GarlanixTracer.TraceInformation("MainScreen.MainScreen_Loaded() - Start");

            // A zero size fails the width check in PositionOverlay, so on load both windows are
            // simply collapsed.
            Application.Current.Dispatcher.Invoke(() => { PositionOverlay(new Size(0, 0), 0); });
        }

        /// <summary>
        /// With hideDuringCalculation true, both windows stay collapsed and almost transparent
        /// until the final position is set. Every path that passes the width check ends with both
        /// windows visible at opacity 1.
        /// </summary>
        private void PositionOverlay(Size desiredSize, int processId, bool hideDuringCalculation = true)
        {
            GarlanixTracer.TraceInformation($"MainScreen.PositionOverlay() - Start - desired width: {desiredSize}, process id: {processId}");

            // Used as the fallback when no monitor's bounds contain the detected point.
            var screen = System.Windows.Forms.Screen.PrimaryScreen;

            // Only the width is checked, so a width of 0 hides both windows even when a height is
            // given.
            if (desiredSize.Width < 100.0)
            {
                HideScreen();
                GarlanixTracer.TraceInformation($"MainScreen.PositionOverlay() - desired width: {desiredSize} is less than 100px so we are collapsing all windows");
                return;
            }

            if (hideDuringCalculation)
            {
                //Hide the screens to prevent flicker
                Visibility = Visibility.Collapsed;
                Opacity = 0.01;

                _backgroundScreen.Visibility = Visibility.Collapsed;
                _backgroundScreen.Opacity = 0.01;
            }


            // A result of exactly (0,0) is treated as no window found, and the mouse position is
            // used instead.
            var screenPoint = WindowsServices.GetProcessWindowMiddlePoint(processId);

            if ((screenPoint.X == 0) && (screenPoint.Y == 0))
            {
                GarlanixTracer.TraceInformation("MainScreen.PositionOverlay() - Setting overlay position based on mouse coordinates");

                try
                {
                    // The window is made visible before capturing the mouse, and collapsed again
                    // once the position is read when hiding is requested, so the caller's hidden
                    // state is kept without dropping the capture before the read.
                    Visibility = Visibility.Visible;
                    // Capturing the mouse lets GetPosition report the pointer relative to this
                    // window even when it is outside it.
                    Mouse.Capture(this);

                    screenPoint = Mouse.GetPosition(this);

                    if (hideDuringCalculation)
                    {
                        Visibility = Visibility.Collapsed;
                    }
                }
                catch (Exception ex)
                {
                    // After a failure, (0,0) in window coordinates becomes the window's own
                    // top-left corner once PointToScreen is applied below.
                    screenPoint = new Point(0, 0);

                    GarlanixTracer.TraceWarning("MainScreen.PositionOverlay() - Setting overlay position based on mouse failed, setting to primary screen");
                }
                finally
                {
                    if (hideDuringCalculation)
                    {
                        Visibility = Visibility.Collapsed;
                    }

                    // The capture is released on every path, including after an exception.
                    Mouse.Capture(null);
                }

                // Only the mouse point is converted to screen coordinates; the process point is
                // used as returned.
                screenPoint = PointToScreen(screenPoint);
            }

            GarlanixTracer.TraceInformation(
                $"MainScreen.PositionOverlay() - Detected window middle point X: {screenPoint.X}, Y: {screenPoint.Y}");

            // Bounds are inclusive on every edge and the loop does not break. A point on an edge
            // shared by two monitors therefore picks whichever comes later in AllScreens.
            foreach (var screenCorrect in System.Windows.Forms.Screen.AllScreens)
            {
                GarlanixTracer.TraceInformation(
                    $"MainScreen.PositionOverlay() - Checking screen left: {screenCorrect.Bounds.Left}, top: {screenCorrect.Bounds.Top}, width: {screenCorrect.Bounds.Width}, height: {screenCorrect.Bounds.Height}");

                if (screenPoint.X >= screenCorrect.Bounds.Left)
                {
                    if (screenPoint.X <= (screenCorrect.Bounds.Left + screenCorrect.Bounds.Width))
                    {
                        if (screenPoint.Y >= screenCorrect.Bounds.Top)
                        {
                            if (screenPoint.Y <= (screenCorrect.Bounds.Top + screenCorrect.Bounds.Height))
                            {
                                screen = screenCorrect;
                                GarlanixTracer.TraceInformation(
                                    $"MainScreen.PositionOverlay() - Screen location left: {screenCorrect.Bounds.Left}, top: {screenCorrect.Bounds.Top}");
                            }
                        }
                    }
                }
            }

            //NOTE: Figure out screen resolution and current DPI
            //Workaround to: https://stackoverflow.com/questions/10931655/system-windows-controls-controlheight-returns-wrong-values-with-screen-scaling/10934166#10934166
            var source = PresentationSource.FromVisual(this);
            // TransformFromDevice converts device pixels to device-independent units, about 0.667
            // at 150% scaling. When the window has no composition target the scale falls back to
            // 1.0.
            double dpiScaleX = (source?.CompositionTarget != null) ? source.CompositionTarget.TransformFromDevice.M11 : 1.0;
            double dpiScaleY = (source?.CompositionTarget != null) ? source.CompositionTarget.TransformFromDevice.M22 : 1.0;

            //NOTE: Figure out calculations to position everything in the correct spot
            var xDif = (screen.Bounds.Width * dpiScaleX) - desiredSize.Width;
            // Example with a 1920x1080 screen at scale 1 and a desired size of 800x200: xDif is
            // 1120 and yDif is 880. Top is then 880 - 88 = 792, leaving the overlay's bottom 88
            // above the screen's bottom, and left is 560, which centres it.
            var yDif = (screen.Bounds.Height * dpiScaleY) - desiredSize.Height;

            Top = (screen.Bounds.Top * dpiScaleX) + (yDif) - (yDif / 10);
            var left = (screen.Bounds.Left * dpiScaleY) + (xDif / 2);

            //NOTE: Position the blur background as well
            _backgroundScreen.Top = Top - 50;
            _backgroundScreen.Width = desiredSize.Width + 100.0;
            _backgroundScreen.Height = desiredSize.Height + 100.0;

            // This branch handles only slightly negative positions, where left is between -400 and
            // 0, both bounds exclusive.
            if ((left < 0) && (left > -400))
            {
                var needsToCheckForCutoff = true;

                GarlanixTracer.TraceInformation($"MainScreen.PositionOverlay() - Negative left: {left}");

                if (!screen.Primary)
                {
                    GarlanixTracer.TraceInformation($"MainScreen.PositionOverlay() - Secondary screen: {screen.DeviceName}");

                    // This applies to a secondary monitor left of the origin that shares no
                    // vertical range with the primary. Here the negative left is used directly as
                    // the window position.
                    if (screen.Bounds.Left < 0)
                    {
                        if ((screen.Bounds.Bottom <= System.Windows.Forms.Screen.PrimaryScreen.Bounds.Top) || (screen.Bounds.Top >= System.Windows.Forms.Screen.PrimaryScreen.Bounds.Bottom))
                        {
                            GarlanixTracer.TraceInformation($"MainScreen.PositionOverlay() - Detected horizontal screen arrangement: current screen bottom: {screen.Bounds.Bottom} - primary screen top: {System.Windows.Forms.Screen.PrimaryScreen.Bounds.Top} - current screen top:{screen.Bounds.Top} - primary screen bottom:{System.Windows.Forms.Screen.PrimaryScreen.Bounds.Bottom}");

                            //NOTE: This configuration is known to jump across screens, no need to check the cut off
                            Margin = new Thickness(0, 0, 0, 0);
                            Left = left;
                            needsToCheckForCutoff = false;
                        }
                    }
                }

                if (needsToCheckForCutoff)
                {
                    GarlanixTracer.TraceInformation($"MainScreen.PositionOverlay() - Need to adjust overlay cutoff: {left}");

                    // The window is pinned at Left 0 and the negative offset becomes a left margin
                    // instead. For example, left = -120 gives Left 0 and Margin.Left -120.
                    Margin = new Thickness(left, 0, 0, 0);
                    Left = 0;
                }
            }
            else
            {
                // Reached for any left of 0 or more, or of -400 or less, which is used as is.
                Margin = new Thickness(0, 0, 0, 0);
                Left = left;
            }

            //NOTE: Position the background image as well, and adjust for a wider Increase
            _backgroundScreen.Left = Left - 50;

            //NOTE: Show the background screen
            _backgroundScreen.Visibility = Visibility.Visible;
            _backgroundScreen.Opacity = 1;

            //NOTE: Show the primary screen
            Visibility = Visibility.Visible;
            Opacity = 1;


            GarlanixTracer.TraceInformation($"MainScreen.PositionOverlay() - Width: {ActualWidth} - Height: {ActualHeight} - Top:{Top} - Left:{Left}");
        }

        private void ShowOverlayWindow(Size desiredSize)
        {
            GarlanixTracer.TraceInformation($"MainScreen.ShowOverlayWindow() - Start - desired width: {desiredSize}");

            // Only shows an already-positioned window that is hidden. Top and Left are not
            // recalculated, so the window reuses its last position.
            if (IsVisible == false)
            {
                _backgroundScreen.Width = desiredSize.Width + 100.0;
                _backgroundScreen.Height = desiredSize.Height + 100.0;

                //NOTE: Show the background screen
                _backgroundScreen.Visibility = Visibility.Visible;
                _backgroundScreen.Opacity = 1;

                //NOTE: Show the primary screen
                Visibility = Visibility.Visible;
                Opacity = 1;


                GarlanixTracer.TraceInformation($"MainScreen.ShowOverlayWindow() - Width: {ActualWidth} - Height: {ActualHeight} - Top:{Top} - Left:{Left}");
            }
        }

        #region -------- PUBLIC METHODS --------
        /// <summary>
        /// Each handler below only logs the message's plugin GUID and delegates to the view model.
        /// </summary>
        public void PluginRegistrationHandle(PluginRegisterMessage pluginRegisterMessage)
        {
            GarlanixTracer.TraceInformation($"MainScreen.PluginRegistrationHandle() - Start - GUID:{pluginRegisterMessage.PluginGuid}");

            _vmModel.PluginRegistrationHandle(pluginRegisterMessage);
        }

        public void PluginUnRegistrationHandle(PluginUnregisterMessage pluginUnRegisterMessage)
        {
            GarlanixTracer.TraceInformation($"MainScreen.PluginUnRegistrationHandle() - Start - GUID:{pluginUnRegisterMessage.PluginGuid}");

            _vmModel.PluginUnRegistrationHandle(pluginUnRegisterMessage);
        }

        public void PluginDeactivationHandle(PluginDeactivateMessage pluginDeactivateMessage)
        {
            GarlanixTracer.TraceInformation($"MainScreen.PluginDeactivationHandle() - Start - GUID:{pluginDeactivateMessage.PluginGuid}");

            _vmModel.PluginDeactivationHandle(pluginDeactivateMessage);
        }

        public void CrownEventHandle(CrownEventMessage crownEventMessage)
        {
            GarlanixTracer.TraceInformation($"MainScreen.CrownEventHandle() - Start - GUID:{crownEventMessage.PluginGuid}, CrownEvent:{crownEventMessage.CrownEvent}");

            _vmModel.CrownEventHandle(crownEventMessage);
        }

        public void ToolChangeHandle(ToolChangeMessage toolChangeMessage)
        {
            GarlanixTracer.TraceInformation($"MainScreen.ToolChangeHandle() - Start - GUID:{toolChangeMessage.PluginGuid}");

            _vmModel.ToolChangeHandle(toolChangeMessage);
        }

        /// <summary>
        /// Collapses both windows but leaves Opacity unchanged. PositionOverlay sets opacity back
        /// to 1 when it shows them again.
        /// </summary>
        public void HideScreen()
        {
            Visibility = Visibility.Collapsed;
            _backgroundScreen.Visibility = Visibility.Collapsed;
        }
        #endregion
    }
}
