/*
 * Shows short-lived notification overlays for device events such as backlight level, low battery
 * and function-lock changes. NotificationEventHandle is the entry point: it registers the
 * translation plugin when needed, then fades the overlay in if it is hidden, or refreshes it if it
 * is visible. Both paths rebuild the single item through RenderOverlay and use its size to decide
 * whether anything can be shown. A fade-out is then requested with the message's duration or a
 * 3000 default. ClearOverlayState hides the window and sets the state back to hidden, which is the
 * field that switches the next event between fade-in and update.
 */
using System;
using System.Windows;
using System.Collections.ObjectModel;
using System.Windows.Controls;

using BridaRoBL;
using GarlanixUIUtilities;


namespace BridaRo.ViewModel
{
    public class NotificationViewModel : BaseViewModel
    {
        /// <summary>
        /// Fallback fade-out duration, used whenever a message carries no positive duration.
        /// </summary>
        protected const int FADEOUT_TIMER_INTERVAL = 3000;

        /// <summary>
        /// RenderOverlay clears this list and adds one item, so after each render it holds exactly
        /// one element.
        /// </summary>
        public ObservableCollection<NotificationOverlayUI> OverlayUIElements { get; set; }

        public NotificationViewModel()
        {
            OverlayUIElements = new ObservableCollection<NotificationOverlayUI>();
        }

        public override void ClearOverlayState(bool force = false)
        {
            GarlanixTracer.TraceInformation(String.Format("NotificationViewModel.ClearOverlayState() - Start force:{0}", force));

            // Unless force is true, a requested timer stop turns this call into a no-op and leaves
            // the overlay as it is.
            if (IsFadeoutTimerStopRequested() && !force)
            {
                GarlanixTracer.TraceInformation("NotificationwModel.ClearOverlayState() - Timer stop was requested so ignoring the timer ellapsed");
                return;
            }

            // Stopping the timer and hiding the window before resetting the state means the next
            // event sees OVERLAY_HIDDEN and takes the fade-in path.
            StopFadeoutTimer();
            HideOverlayWindow();

            // clean up everything else
            _overlayUIState = OverlayStates.OVERLAY_HIDDEN;
            // Items stay in the list but are marked NO_UPDATE; the next RenderOverlay clears them
            // anyway.
            foreach (NotificationOverlayUI overlayUIElement in OverlayUIElements)
            {
                overlayUIElement.OverlayVisualState = OverlayVisualState.NO_UPDATE;
            }
        }

        private string GetTranslationString(string str)
        {
            // Looks the key up under the same plugin id that NotificationEventHandle registers, so
            // that registration has to run before any lookup.
            return _translationHelper.GetTranslationString("9ce6ef53-2501-4ecc-93fe-06a076b1695e", str, false);
        }

        /// <summary>
        /// Builds the one item for an event and returns its OptionWidth and OptionHeight as a Size.
        /// An unmatched event type gets no text or image, and callers treat a non-positive size as
        /// nothing to show.
        /// </summary>
        private Size RenderOverlay(NotificationEventTypes eventType, int param, bool fosterMini = false)
        {
            GarlanixTracer.TraceInformation(String.Format("NotificationViewModel.RenderOverlay() - Start - NotificationEvent:{0}, Param{1}", eventType, param));

            OverlayUIElements.Clear();

            NotificationOverlayUI element = new NotificationOverlayUI();
            element.OverlayVisualState = OverlayVisualState.UNIT_PARAM1;

            switch (eventType)
            {
                case NotificationEventTypes.NOTIFICATION_EVENT_BACKLIGHT:
                    element.Text = GetTranslationString("backlighting");
                    // The image follows the level: param 3 gives backlighting\3.png, 0 switches to
                    // disabled.png, and anything above 7, such as 9, is capped to 7.png.
                    element.OverlayImageName = DirectoryHelper.GetImagesDirectory() + String.Format("backlighting\\{0}.png", param);

                    if (param == 0)
                    {
                        element.OverlayImageName = DirectoryHelper.GetImagesDirectory() + "backlighting\\disabled.png";
                    }

                    if (param > 7)
                    {
                        element.OverlayImageName = DirectoryHelper.GetImagesDirectory() + "backlighting\\7.png";
                    }
                    break;

                case NotificationEventTypes.NOTIFICATION_EVENT_BACKLIGHT_LOW_BATTERY:
                    element.Text = GetTranslationString("backlighting");
                    element.AdditionalText = GetTranslationString("lowbattery");
                    element.OverlayImageName = DirectoryHelper.GetImagesDirectory() + "backlighting\\disabled.png";
                    break;

                case NotificationEventTypes.NOTIFICATION_EVENT_BACKLIGHT_LOW_LIGHT:
                    element.Text = GetTranslationString("backlighting");
                    element.AdditionalText = GetTranslationString("brightenvironment");
                    element.OverlayImageName = DirectoryHelper.GetImagesDirectory() + "backlighting\\disabled.png";
                    break;

                case NotificationEventTypes.NOTIFICATION_EVENT_DEVICE_LOW_BATTERY:
                    // The flag from the message picks between two fixed device names; unlike the
                    // other texts, these are not passed through translation.
                    element.Text = fosterMini ? "MX Keys Mini" : "MX Keys";
                    element.OverlayImageName = DirectoryHelper.GetImagesDirectory() + "battery_low_overlay.png";
                    break;

                case NotificationEventTypes.NOTIFICATION_EVENT_FLOCK:
                    // A param of 0 selects the lock text and fn_lock.png; any other value selects
                    // the unlock text and fn_unlock.png.
                    element.Text = (param == 0) ? GetTranslationString("flock") : GetTranslationString("funlock");
                    element.OverlayImageName = DirectoryHelper.GetImagesDirectory() + ((param == 0) ? "fn_lock.png" : "fn_unlock.png");
                    break;


                default:
                    break;
            }

            OverlayUIElements.Add(element);

            return new Size(element.OptionWidth, element.OptionHeight);
        }

        private bool ExecuteFadeInFunction(NotificationEventMessage notificationEventMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("NotificationViewModel.ExecuteFadeInFunction() - Start - NotificationEvent:{0}, Value{1}", notificationEventMessage.Event, notificationEventMessage.Value));

            // With a positive size the background blur is turned on and the window is sized to
            // fit. Otherwise blur is turned off, the window is hidden and false is returned.
            Size containerControlSize = RenderOverlay(notificationEventMessage.Event, notificationEventMessage.Value, notificationEventMessage.FosterMini);

            if (containerControlSize.Width > 0 && containerControlSize.Height > 0)
            {
                RaiseSetBackgroundBlur(true);
                RaiseSetWindowSize(containerControlSize, 0, true);
                return true;
            }
            else
            {
                RaiseSetBackgroundBlur(false);
                HideOverlayWindow();
            }

            return false;
        }

        private bool ExecuteUpdateFunction(NotificationEventMessage notificationEventMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("NotificationViewModel.ExecuteUpdateFunction() - Start - NotificationEvent:{0}, Value{1}", notificationEventMessage.Event, notificationEventMessage.Value));

            Size containerControlSize = RenderOverlay(notificationEventMessage.Event, notificationEventMessage.Value, notificationEventMessage.FosterMini);
            // Only the content is rebuilt here; blur and window size are left as the fade-in set
            // them.
            return (containerControlSize.Width > 0 && containerControlSize.Height > 0);
        }

        public void NotificationEventHandle(NotificationEventMessage notificationEventMessage)
        {
            GarlanixTracer.TraceInformation(String.Format("NotificationViewModel.NotificationEventHandle() - Start - NotificationEvent:{0}, Value{1}", notificationEventMessage.Event, notificationEventMessage.Value));

            // Registration happens on the first event; later events find the plugin registered and
            // skip it.
            if (!_translationHelper.IsPluginRegistered("9ce6ef53-2501-4ecc-93fe-06a076b1695e"))
            {
                _translationHelper.RegisterNewPlugin("9ce6ef53-2501-4ecc-93fe-06a076b1695e", _pluginInstallPath, CultureHelper.Instance.CultureObject);
            }

            // The state becomes visible only when fade-in succeeds, so a failed render leaves it
            // hidden and the next event tries fade-in again.
            if (_overlayUIState == OverlayStates.OVERLAY_HIDDEN)
            {
                bool visibilityDisplayed = ExecuteFadeInFunction(notificationEventMessage);
                if (visibilityDisplayed)
                {
                    _overlayUIState = OverlayStates.OVERLAY_VISIBLE;

                    // A message duration of 5000 is used as given, while 0 or a negative value
                    // falls back to FADEOUT_TIMER_INTERVAL, giving 3000.
                    int duration = (notificationEventMessage.duration > 0 ? notificationEventMessage.duration : NotificationViewModel.FADEOUT_TIMER_INTERVAL);
                    ExecuteFadeOut(duration);
                }

                return;
            }
            else if (ExecuteUpdateFunction(notificationEventMessage))
            {
                // A successful update on a visible overlay requests a fade-out again with this
                // message's duration. An update that yields no size makes no fade-out call.
                int duration = (notificationEventMessage.duration > 0 ? notificationEventMessage.duration : NotificationViewModel.FADEOUT_TIMER_INTERVAL);
                ExecuteFadeOut(duration);
            }
        }
    }
}
