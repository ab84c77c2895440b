/*
 * Sends notification events to NotificationViewModel and checks the single element it shows. The
 * checks cover the element's text, additional text, image path under the program's images
 * directory, and the window size it requests. Each test builds a fresh view model and records
 * every SetWindowSize request in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using BridaRo.ViewModel;
using BridaRoBL;
using GarlanixUIUtilities;
using Xunit;

namespace BridaRo.Tests
{
    /// <summary>
    /// NotificationViewModel called as NotificationScreen calls it, with the program's own strings
    /// and images.
    /// </summary>
    public class NotificationViewModelTests : IDisposable
    {
        private readonly NotificationViewModel _viewModel = new NotificationViewModel();
        private readonly List<Size> _windowSizes = new List<Size>();

        public NotificationViewModelTests()
        {
            _viewModel.SetWindowSize += (sender, e) => _windowSizes.Add(e.DesiredSize);
        }

        public void Dispose()
        {
            // Also stops a running fade-out
            _viewModel.ClearOverlayState(true);
        }

        /// <summary>
        /// Every event is expected to yield exactly one element; Assert.Single fails otherwise and
        /// hands that element back for inspection.
        /// </summary>
        private NotificationOverlayUI Notify(NotificationEventTypes eventType, int value = 0, bool fosterMini = false)
        {
            _viewModel.NotificationEventHandle(new NotificationEventMessage { Event = eventType, Value = value, FosterMini = fosterMini });
            return Assert.Single(_viewModel.OverlayUIElements);
        }

        private static void AssertImage(string imageFile, NotificationOverlayUI element)
        {
            // The expected path is the images directory joined to the relative file with no
            // separator added, and the file must exist on disk, so a renamed or missing image
            // fails here.
            Assert.Equal(DirectoryHelper.GetImagesDirectory() + imageFile, element.OverlayImageName);
            Assert.True(File.Exists(element.OverlayImageName), element.OverlayImageName);
        }

        /// <summary>
        /// Level 3 is expected to use its own image and 0 the disabled image, while a level of 9 is
        /// expected to show 7's image.
        /// </summary>
        [Theory]
        [InlineData(3, "backlighting\\3.png")]
        [InlineData(0, "backlighting\\disabled.png")]
        [InlineData(9, "backlighting\\7.png")]
        public void ABacklightLevelShowsItsTextAndImage(int level, string imageFile)
        {
            NotificationOverlayUI element = Notify(NotificationEventTypes.NOTIFICATION_EVENT_BACKLIGHT, level);

            Assert.Equal("Backlighting", element.Text);
            AssertImage(imageFile, element);
            Assert.Equal(OverlayVisualState.Shown, element.OverlayVisualState);
            // The requested window size equals the element's own width and height.
            Assert.Equal(new Size(element.OptionWidth, element.OptionHeight), _windowSizes.Last());
        }

        [Fact]
        public void FnLockBatteryAndLightEventsGetTheirTextsAndImages()
        {
            // Per the expected texts, a FLOCK value of 0 means lock on and 1 means lock off.
            NotificationOverlayUI element = Notify(NotificationEventTypes.NOTIFICATION_EVENT_FLOCK, 0);
            Assert.Equal("Fn lock on", element.Text);
            AssertImage("fn_lock.png", element);

            element = Notify(NotificationEventTypes.NOTIFICATION_EVENT_FLOCK, 1);
            Assert.Equal("Fn lock off", element.Text);
            AssertImage("fn_unlock.png", element);

            element = Notify(NotificationEventTypes.NOTIFICATION_EVENT_BACKLIGHT_LOW_BATTERY);
            Assert.Equal("Backlighting", element.Text);
            Assert.Equal("Battery too low for backlighting", element.AdditionalText);
            AssertImage("backlighting\\disabled.png", element);

            element = Notify(NotificationEventTypes.NOTIFICATION_EVENT_BACKLIGHT_LOW_LIGHT);
            Assert.Equal("Room is bright enough, backlighting off", element.AdditionalText);
            AssertImage("backlighting\\disabled.png", element);

            // The Mini text is checked against whatever the plain device text is, as that text
            // followed by " Mini".
            string keyboard = Notify(NotificationEventTypes.NOTIFICATION_EVENT_DEVICE_LOW_BATTERY).Text;
            element = Notify(NotificationEventTypes.NOTIFICATION_EVENT_DEVICE_LOW_BATTERY, fosterMini: true);
            Assert.Equal(keyboard + " Mini", element.Text);
            AssertImage("battery_low_overlay.png", element);
        }

        [Fact]
        public void ASecondEventWhileShownRedrawsInPlace()
        {
            Notify(NotificationEventTypes.NOTIFICATION_EVENT_BACKLIGHT, 2);

            NotificationOverlayUI element = Notify(NotificationEventTypes.NOTIFICATION_EVENT_FLOCK, 0);

            Assert.Equal("Fn lock on", element.Text);
            // Across both events only one request has a positive width, so the second event
            // redraws the shown window without asking for a new size.
            Assert.Single(_windowSizes, size => size.Width > 0);
        }
    }
}
