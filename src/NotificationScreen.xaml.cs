using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Newtonsoft.Json;
using BridaRo.ViewModel;
using BridaRoBL;
using GarlanixUIUtilities;

namespace BridaRo
{
    /// <summary>
    /// Interaction logic for NotificationScreen.xaml
    /// </summary>
    public partial class NotificationScreen : Window
    {
        #region Properties and Attributes

        private readonly NotificationViewModel _vmModel = new NotificationViewModel();
        private readonly BackgroundScreen _backgroundScreen;
        private bool _isBackgroundBlurEnabled = false;

        #endregion

        /// <summary>
        /// Transparent background, topmost, no resize
        /// This control is placed above all other WPF controls as Window.Topmost is used
        /// </summary>
        public NotificationScreen()
        {
            this.InitializeComponent();

       

            Loaded += this.NotificationScreen_Loaded;

            // Created in the constructor so every later PositionOverlay call can size and place
            // it; it is never null after this point.
            _backgroundScreen = new BackgroundScreen();

            this.DataContext = _vmModel;
            // Showing here triggers Loaded, which positions the overlay with a zero size and so
            // hides both windows until the view model supplies a real size.
            this.Show();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Set window as transparent for input - do not listen to HitTest in XAML to define if transparent or not - the dynamic approach works better when Unity/Chrome use rouded corners
            WindowsServices.SetWindowExTransparent((new WindowInteropHelper(this)).Handle);

            // Register to event changes for positioning
            _vmModel.SetWindowSize += this.VmModel_SetWindowSize;
            // Subscribed here rather than in the constructor because the handlers act on a window
            // whose handle now exists.
            _vmModel.SetBackgroundBlur += this.VmModel_SetBackgroundBlur;

        }

        private void VmModel_SetBackgroundBlur(object sender, BaseViewModel.SetBackgroundBlurEventArgs e)
        {
            // Only an actual change reaches WindowsServices, so repeated events with the same flag
            // cost nothing.
            if (_isBackgroundBlurEnabled != e.IsBlurEnabled)
            {
                GarlanixTracer.TraceInformation("NotificationScreen.VmModel_SetBackgroundBlur() - Changing the blur window visibility");
                _isBackgroundBlurEnabled = e.IsBlurEnabled;
                WindowsServices.SetBackgroundBlur(this, e.IsBlurEnabled);
            }
        }

        private void VmModel_SetWindowSize(object sender, BaseViewModel.SetWindowSizeEventArgs e)
        {
            GarlanixTracer.TraceInformation("NotificationScreen.VmModel_SetWindowSize() - Start");

            // Make sure UI thread is dealing this event
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                this.PositionOverlay(e.DesiredSize, e.ProcessId, e.HideDuringRender);
            }));
        }

        private void NotificationScreen_Loaded(object sender, RoutedEventArgs e)
        {
            GarlanixTracer.TraceInformation("NotificationScreen.NotificationScreen_Loaded() - Start");

            // Hide the notification screen until we receive the screen in us...

            // Make sure UI thread is dealing this event
            System.Windows.Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                // A width of 0 is below the 100 px threshold, so this call always ends in
                // HideScreen and clears the overlay state.
                this.PositionOverlay(new Size(0, 0), 0);
            }));
        }

        /// <summary>
        /// Position overlay in desired position
        /// </summary>
        private void PositionOverlay(Size desiredSize, int processId, bool hideDuringCalculation = true)
        {
            GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - Start - desired width: {desiredSize}, process id: {processId}");

            // Kept as the fallback when no screen in the loop below contains the chosen middle
            // point.
            Screen desiredScreen = Screen.PrimaryScreen; // try to show on main screen, if we locate the game process, we alter this further down

            // Force a hide screen if the desiredSize is really low, this is not expected
            if (desiredSize.Width < 100)
            {
                this.HideScreen();
                GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - desired width: {desiredSize} is less than 100px so we are collapsing all windows");
                return;
            }

            // This is to ensure we can grab the right screen desired - but we do not want to show the control to the user since window is not resized/positioned yet - if we skip this step, first display may happend with NaN or wrong values in the constructor
            // Also, some dependency generated by a setting changed from parent control may turn the control visible. We don't want any glitches, so we force it to hide again
            if (hideDuringCalculation)
            {
                this.Visibility = Visibility.Hidden;
                // Opacity is dropped as well as visibility so that a visibility change raised
                // elsewhere during the calculation still shows nothing.
                this.Opacity = 0.01;
                _backgroundScreen.Visibility = Visibility.Hidden;
                _backgroundScreen.Opacity = 0.01;
            }

            // Determine top,left relationship with overlay and desktop
            System.Windows.Point windowMiddlePoint = WindowsServices.GetProcessWindowMiddlePoint(processId);


            // Try to get the overlay popup to be centered in the proper screen area
            if (windowMiddlePoint.X == 0 && windowMiddlePoint.Y == 0)
            {
                // Smooth calculation to make sure we show on right screen if needed - no window found by processId - simplistic approach - if several screens, this may be showing on mouse coordinates screen
                GarlanixTracer.TraceInformation("MainScreen.PositionOverlay() - Setting overlay position based on mouse coordinates");
                try
                {
                    // The window is made visible before capture and hidden again only after the
                    // position is read, so the capture holds for the read; the finally block hides
                    // it too when hideDuringCalculation is set.
                    this.Visibility = Visibility.Visible;
                    System.Windows.Input.Mouse.Capture(this);

                    // GetPosition returns coordinates relative to this window; PointToScreen below
                    // turns them into screen coordinates.
                    windowMiddlePoint = System.Windows.Input.Mouse.GetPosition(this);

                    if (hideDuringCalculation)
                    {
                        this.Visibility = Visibility.Hidden;
                    }
                }
                catch (Exception)
                {
                    windowMiddlePoint = new Point(0, 0);
                    GarlanixTracer.TraceWarning("NotificationScreen.PositionOverlay() - Setting overlay position based on mouse failed, setting to primary screen");
                }
                finally
                {
                    if (hideDuringCalculation)
                    {
                        this.Visibility = Visibility.Hidden;
                    }

                    // Capture is always released, even when reading the mouse position failed.
                    System.Windows.Input.Mouse.Capture(null);
                }

                // Ensuring we get the screen coordinates related to the mouse position for sub-screens management - no idea in which case this works as the TransformFromDevice.M11/22 change it for us normally
                windowMiddlePoint = this.PointToScreen(windowMiddlePoint);
            }

            GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - Detected window middle point X: {windowMiddlePoint.X}, Y: {windowMiddlePoint.Y}");

            // Possible scaling issue - https://msdn.microsoft.com/en-us/library/ms748873.aspx - you need access to window object for this
            // Scale the devices w.r.t. overlay window
            foreach (Screen screen in Screen.AllScreens)
            {
                GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - Checking screen left: {screen.Bounds.Left}, top: {screen.Bounds.Top}, width: {screen.Bounds.Width}, height: {screen.Bounds.Height}");
                // Edges are inclusive, and the loop does not break, so a point on a shared border
                // picks the later screen in AllScreens.
                if (windowMiddlePoint.X >= screen.Bounds.Left && windowMiddlePoint.X <= screen.Bounds.Left + screen.Bounds.Width
                    && windowMiddlePoint.Y >= screen.Bounds.Top && windowMiddlePoint.Y <= screen.Bounds.Top + screen.Bounds.Height)
                {
                    desiredScreen = screen;
                    GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - Screen location left: {screen.Bounds.Left}, top: {screen.Bounds.Top}");
                }
            }

            PresentationSource source = PresentationSource.FromVisual(this);
            // When there is no presentation source yet, a scale of 1.0 is used so the arithmetic
            // below stays defined.
            double transformFromDeviceM11 = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice.M11 : 1.0;
            double transformFromDeviceM22 = source != null && source.CompositionTarget != null ? source.CompositionTarget.TransformFromDevice.M22 : 1.0;

            // Determine real estate to give to center both images (hint in ratio code)
            double extraWidth = (desiredScreen.Bounds.Width * transformFromDeviceM11) - desiredSize.Width;
            // The space left over once the overlay is placed on the screen, in device-independent
            // units. At 1920 wide, scale 1.0 and an 800-wide overlay, extraWidth is 1120.
            double extraHeight = (desiredScreen.Bounds.Height * transformFromDeviceM22) - desiredSize.Height;

            // Set top area relative to current screen metrics and relative metrics
            Top = (desiredScreen.Bounds.Top * transformFromDeviceM11) + extraHeight - (extraHeight / 10);

            // Hack to calculate  the horizontal center of overlay, not by image, but by area that we give to the overlay centering
            double ContentLeft = (desiredScreen.Bounds.Left * transformFromDeviceM22) + (extraWidth / 2);

            // Background control has larger size to follow the notification - this act as overlay for background and helps to avoid clicks behind the popup
            // During initial screen calculation, we hide the background so it's not even visible for a second at initial load or secondary screen detection
            _backgroundScreen.Top = Top - 50;
            // The backdrop is 100 units larger in each dimension and is offset by 50 on Top and
            // Left, so it extends 50 past each edge of the overlay.
            _backgroundScreen.Width = desiredSize.Width + 100;
            _backgroundScreen.Height = desiredSize.Height + 100;

            // Set overlay left
            // Avoid reduce the size of the overlay to below the left edge of current screen
            if (ContentLeft < 0 && ContentLeft > -400)
            {
                // Only left values between -400 and 0 are handled this way; anything at or below
                // -400 falls through to the plain Left assignment.
                bool ShouldSetDefaultLeft = true;
                GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - Negative left: {ContentLeft}");
                if (!desiredScreen.Primary)
                {
                    GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - Secondary screen: {desiredScreen.DeviceName}");

                    // WPF bug - for unknown reason, top and left ot the left monitor don't need to add -XXX to get to the left screen area - so this code cannot be reused for left monitors
                    if (desiredScreen.Bounds.Left < 0)
                    {
                        // We need to revert to primary screen left instead
                        // Test done on a horizontal estate with right monitor set to primary
                        if (desiredScreen.Bounds.Bottom <= Screen.PrimaryScreen.Bounds.Top // 768 <= 0 = false
                            || desiredScreen.Bounds.Top >= Screen.PrimaryScreen.Bounds.Bottom) // 0 >= 1440 = false
                        {
                            GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - Detected horizontal screen arrangement: current screen bottom: {desiredScreen.Bounds.Bottom} - primary screen top: {Screen.PrimaryScreen.Bounds.Top} - current screen top:{desiredScreen.Bounds.Top} - primary screen bottom:{Screen.PrimaryScreen.Bounds.Bottom}");

                            this.Margin = new Thickness(0, 0, 0, 0);
                            Left = ContentLeft;

                            ShouldSetDefaultLeft = false;
                        }
                    }
                }

                if (ShouldSetDefaultLeft)
                {
                    GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - Need to adjust overlay cutoff: {ContentLeft}");

                    // Otherwise the window is kept at Left 0, and the negative offset moves into
                    // the left margin.
                    this.Margin = new Thickness(ContentLeft, 0, 0, 0);
                    Left = 0;
                }

            }
            else
            {
                this.Margin = new Thickness(0, 0, 0, 0);
                Left = ContentLeft;
            }
            // Left is set only after the margin logic, so the backdrop follows whichever branch
            // set it.
            _backgroundScreen.Left = Left - 50;
            _backgroundScreen.Visibility = Visibility.Visible;
            _backgroundScreen.Opacity = 1;

            this.Visibility = Visibility.Visible;
            this.Opacity = 1;

            GarlanixTracer.TraceInformation($"NotificationScreen.PositionOverlay() - Width: {this.ActualWidth} - Height: {this.ActualHeight} - Top:{Top} - Left:{Left}");
        }

        private void ShowOverlayWindow(Size desiredSize)
        {
            GarlanixTracer.TraceInformation($"NotificationScreen.ShowOverlayWindow() - Start - desired width: {desiredSize}");

            // If the control is not shown, it means it's first refresh which wasn't hide
            // Here we only set the initial visibility to true, since the PositionOverlay method already did the work 
            if (!this.IsVisible)
            {
                _backgroundScreen.Width = desiredSize.Width + 100;
                _backgroundScreen.Height = desiredSize.Height + 100;
                _backgroundScreen.Visibility = Visibility.Visible;
                _backgroundScreen.Opacity = 1;

                this.Visibility = Visibility.Visible;
                this.Opacity = 1;

                GarlanixTracer.TraceInformation($"NotificationScreen.ShowOverlayWindow() - Width: {this.ActualWidth} - Height: {this.ActualHeight} - Top:{Top} - Left:{Left}");
            }
        }

        public void NotificationEventHandle(NotificationEventMessage notificationEventMessage)
        {
            GarlanixTracer.TraceInformation($"NotificationScreen.NotificationEventHandle() - Start - NotificationEvent:{notificationEventMessage.Event}, Value{notificationEventMessage.Value}");
            _vmModel.NotificationEventHandle(notificationEventMessage);
        }

        public void HideScreen()
        {
            this.Visibility = Visibility.Hidden;
            _backgroundScreen.Visibility = Visibility.Hidden;
            // The backdrop is hidden together with the overlay so it can never stay on screen and
            // block clicks on its own.
            _vmModel.ClearOverlayState(false);
        }
    }
}
