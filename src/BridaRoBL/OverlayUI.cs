/*
 * Holds the bindable state of overlay elements. OverlayUI carries what every element shows: its
 * visual and data states, the option name, value and image, its size, and the texts and images for
 * turning left and right. NotificationOverlayUI adds the pop-up's two texts and its own size.
 * Every property writes its private field through SetProperty, which is the one place that raises
 * PropertyChanged.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace BridaRoBL
{
    /// <summary>
    /// One element of the tool and task overlay, bound by OverlayItemControl. An option is 160 by
    /// 112 unless its manifest gives its own size.
    /// </summary>
    public class OverlayUI : INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until a binding or another listener subscribes; SetProperty checks for that
        /// before raising it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private OverlayVisualState _overlayVisualState;
        private OverlayDataStates _overlayDataState;
        private bool _isActive;
        private string _optionName;
        private string _optionTranslationString;
        private string _optionValue;
        private string _overlayImageName;
        /// <summary>
        /// Default size of an option; DPIOverlayUI and NotificationOverlayUI overwrite it in their
        /// constructors.
        /// </summary>
        private double _optionWidth = 160;
        private double _optionHeight = 112;
        private bool _updateOverlayOnValueChange;
        private string _rotateLeftText;
        private string _rotateLeftTranslation;
        private string _rotateLeftImageName;
        private string _rotateRightText;
        private string _rotateRightTranslation;
        private string _rotateRightImageName;

        public OverlayVisualState OverlayVisualState { get => _overlayVisualState; set => SetProperty(ref _overlayVisualState, value); }
        public OverlayDataStates OverlayDataState { get => _overlayDataState; set => SetProperty(ref _overlayDataState, value); }
        public bool IsActive { get => _isActive; set => SetProperty(ref _isActive, value); }
        public string OptionName { get => _optionName; set => SetProperty(ref _optionName, value); }
        public string OptionTranslationString { get => _optionTranslationString; set => SetProperty(ref _optionTranslationString, value); }
        public string OptionValue { get => _optionValue; set => SetProperty(ref _optionValue, value); }
        public string OverlayImageName { get => _overlayImageName; set => SetProperty(ref _overlayImageName, value); }
        public double OptionWidth { get => _optionWidth; set => SetProperty(ref _optionWidth, value); }
        public double OptionHeight { get => _optionHeight; set => SetProperty(ref _optionHeight, value); }
        public bool UpdateOverlayOnValueChange { get => _updateOverlayOnValueChange; set => SetProperty(ref _updateOverlayOnValueChange, value); }
        public string RotateLeftText { get => _rotateLeftText; set => SetProperty(ref _rotateLeftText, value); }
        public string RotateLeftTranslation { get => _rotateLeftTranslation; set => SetProperty(ref _rotateLeftTranslation, value); }
        public string RotateLeftImageName { get => _rotateLeftImageName; set => SetProperty(ref _rotateLeftImageName, value); }
        public string RotateRightText { get => _rotateRightText; set => SetProperty(ref _rotateRightText, value); }
        public string RotateRightTranslation { get => _rotateRightTranslation; set => SetProperty(ref _rotateRightTranslation, value); }
        public string RotateRightImageName { get => _rotateRightImageName; set => SetProperty(ref _rotateRightImageName, value); }

        /// <summary>
        /// CallerMemberName fills propertyName with the name of the calling property, so each
        /// setter passes only the field and the value. For example, setting OptionValue from "5" to
        /// "5" returns early and raises nothing, while setting it from "5" to "6" stores the value
        /// and raises PropertyChanged for "OptionValue".
        /// </summary>
        protected void SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // The default comparer compares strings by content and enums and numbers by value, so
            // assigning the current value again does nothing.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            // The field is written before the event is raised, so a handler that reads the
            // property sees the new value.
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// The single element of a notification pop-up, bound by NotificationOverlayItemControl.
    /// </summary>
    public class NotificationOverlayUI : OverlayUI
    {
        private string _text;
        private string _additionalText;

        public NotificationOverlayUI()
        {
            // Wider than the 160 base width; the height is the same 112 that the base already
            // uses.
            OptionWidth = 320;
            OptionHeight = 112;
        }

        public string Text { get => _text; set => SetProperty(ref _text, value); }
        public string AdditionalText { get => _additionalText; set => SetProperty(ref _additionalText, value); }
    }
}
