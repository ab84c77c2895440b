namespace BridaRoBL
{
    /// <summary>
    /// The view models name the same states in several ways; names that mean one state share its
    /// value so that what a view model sets is what the item controls switch on.
    /// </summary>
    public enum OverlayStates
    {
        ClosedOverlay = 0,
        Hidden = ClosedOverlay,
        Norender = ClosedOverlay,
        OVERLAY_HIDDEN = ClosedOverlay,

        VisibleClearClick = 1,
        Draw = VisibleClearClick,
        OVERLAY_VISIBLE = VisibleClearClick,

        VisibleSelected = 2,
        Select = VisibleSelected
    }

    public enum OverlayVisualState
    {
        Hidden = 0,
        Invisible = Hidden,
        NO_UPDATE = Hidden,

        Shown = 1,
        ShowNormal = Shown,
        Visible = Shown,
        UNIT_PARAM1 = Shown,

        Selected = 2,
        ShowHighlight = Selected,

        Faded = 3,
        ShowDisabled = Faded,

        // Design-time layouts only
        VERTICAL_HORIZONTAL = 4,
        PROGRESS_BAR = 5
    }

    public enum OverlayDataStates
    {
        Icon = 0,
        ShowIcon = Icon,

        Value = 1,
        ShowIconAndValue = Value,
        SHOW_OPTION_VALUE = Value,

        RotateLeft = 2,
        ShowRotatingLeft = RotateLeft,

        RotateRight = 3,
        ShowRotatingRight = RotateRight,

        Null = 4,
        ShowToolIcon = Null
    }

    public enum CrownEventTypes
    {
        ACTIVATE,
        TAP,
        TAP_HOLD,
        VALUE_CHANGED,
        ADJUSTMENT_START,
        HIDE,

        // Set by DPIViewModel itself for the pointer-speed overlay
        Rotated,
        Touched,
        Tap
    }

    public enum NotificationEventTypes
    {
        NOTIFICATION_EVENT_BACKLIGHT,
        NOTIFICATION_EVENT_BACKLIGHT_LOW_BATTERY,
        NOTIFICATION_EVENT_BACKLIGHT_LOW_LIGHT,
        NOTIFICATION_EVENT_DEVICE_LOW_BATTERY,
        NOTIFICATION_EVENT_FLOCK
    }

    public enum TaskStatusEventTypes
    {
        MicrophoneInput
    }

    public enum TaskState
    {
        false_t,
        true_t
    }
}
