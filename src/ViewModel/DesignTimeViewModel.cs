/*
 * Supplies sample view models and overlay items so the overlay views have data to show without
 * live device settings. Each design-time view model derives from its runtime view model. In its
 * constructor it assigns a fresh OverlayUIElements collection and fills it with hand-set items.
 * The DPI view model takes a single item from a test subclass whose constructor sets every field
 * itself. Image paths are WPF pack URIs into the application's test icon resources.
 */
using BridaRoBL;
using System;
using System.Collections.ObjectModel;

namespace BridaRo.ViewModel
{
    public class DesignTimeMainViewModel : MainViewModel
    {
        public DesignTimeMainViewModel()
        {
            // Assigning a new collection means the list holds exactly the two sample items added
            // below, whatever the base constructor put there.
            OverlayUIElements = new ObservableCollection<OverlayUI>();

            // The first item uses the vertical/horizontal visual state and the second uses the
            // progress bar state, so both layouts appear at once.
            OverlayUI overlayUI = new OverlayUI()
            {
                OverlayDataState = OverlayDataStates.SHOW_OPTION_VALUE,
                OverlayVisualState = OverlayVisualState.VERTICAL_HORIZONTAL,
                IsActive = true,
                OptionName = "volume",
                OptionTranslationString = "Volume",
                OverlayImageName = new Uri(@"pack://application:,,,/Resources/TestIcons/zoom@2x.png").ToString()
            };

            OverlayUIElements.Add(overlayUI);

            overlayUI = new OverlayUI()
            {
                OverlayDataState = OverlayDataStates.SHOW_OPTION_VALUE,
                OverlayVisualState = OverlayVisualState.PROGRESS_BAR,
                IsActive = true,
                OptionName = "brightness",
                OptionTranslationString = "Brightness",
                OverlayImageName = new Uri(@"pack://application:,,,/Resources/TestIcons/brightness@2x.png").ToString()
            };

            OverlayUIElements.Add(overlayUI);
        }
    }

    public class DesignTimeDPIViewModel : DPIViewModel
    {
        public DesignTimeDPIViewModel()
        {
            OverlayUIElements = new ObservableCollection<DPIOverlayUI>();

            // The test subclass sets all DPI fields in its own constructor, so this view model
            // only has to add it.
            DPIOverlayUI overlayUI = new DPIOverlayUITestClass();

            OverlayUIElements.Add(overlayUI);
        }
    }

    public class DesignTimeNotificationViewModel : NotificationViewModel
    {
        public DesignTimeNotificationViewModel()
        {
            OverlayUIElements = new ObservableCollection<NotificationOverlayUI>();

            NotificationOverlayUI overlayUI = new NotificationOverlayUI()
            {
                OverlayVisualState = OverlayVisualState.VERTICAL_HORIZONTAL,
                OptionName = "volume",
                OptionTranslationString = "Volume",
                OverlayImageName = new Uri(@"pack://application:,,,/Resources/TestIcons/zoom@2x.png").ToString()
            };

            OverlayUIElements.Add(overlayUI);

            overlayUI = new NotificationOverlayUI()
            {
                OverlayVisualState = OverlayVisualState.PROGRESS_BAR,
                OptionName = "brightness",
                OptionTranslationString = "Brightness",
                OverlayImageName = new Uri(@"pack://application:,,,/Resources/TestIcons/brightness@2x.png").ToString()
            };

            OverlayUIElements.Add(overlayUI);
        }
    }

    /// <summary>
    /// Sample item in the UNIT_PARAM1 state that also fills the rotate-left and rotate-right labels
    /// and icons, which the other samples leave unset.
    /// </summary>
    public class OverlayUITestClass: OverlayUI
    {
        public OverlayUITestClass() 
        {
            OverlayVisualState = OverlayVisualState.UNIT_PARAM1;
            IsActive = true;
            OptionValue = "100";
            OptionName = "desktopSwitch";
            OptionTranslationString = "Desktop switch";
            OverlayImageName = new Uri(@"pack://application:,,,/Resources/TestIcons/desktopSwitchLeftCopy@2x.png").ToString();
            RotateLeftTranslation = "Desktop switch left";
            RotateLeftImageName = @"pack://application:,,,/Resources/TestIcons/desktopSwitchLeft@2x.png";
            RotateRightTranslation = "Desktop switch right";
            RotateRightImageName = @"pack://application:,,,/Resources/TestIcons/desktopSwitchRight@2x.png";
        }
    }

    /// <summary>
    /// Sample DPI item whose value "100" sits halfway between its minimum of 0 and maximum of 200,
    /// with hint mode switched on.
    /// </summary>
    public class DPIOverlayUITestClass : DPIOverlayUI
    {
        public DPIOverlayUITestClass()
        {
            OverlayVisualState = OverlayVisualState.UNIT_PARAM1;
            OptionMaxTranslation = "Fast";
            OptionMaxValue = 200;
            OptionMinTranslation = "Slow";
            OptionMinValue = 0;
            OptionValue = "100";
            OptionName = "master_dpi";
            OptionTranslationString = "Pointer Speed 1 because we have 2";
            // The embedded \r\n pairs split the hint into three lines wherever the bound control
            // honours line breaks.
            OverlayHintText = "Click button to toggle pointer speeds\r\nHold the button to change pointer speed preset\r\nMove your hand while holding the mouse to move the mouse";
            OverlayHintTextEditMode = "";
            IsHintMode = true;
            ApplicationForTranslation= "For";
            ApplicationName = "Calbelia Options for all you mice needs";
            // The icon comes from a helper given a fixed local folder and index 0. What it yields
            // when that folder is absent is decided by the helper.
            ApplicationIconBitmap = GarlanixUIUtilities.Helpers.ApplicationIconHelper.GetExeLargeIcon(@"c:\ProgramData\Logishrd\GarlanixOptions\Software\Current\", 0);
        }
    }
}
