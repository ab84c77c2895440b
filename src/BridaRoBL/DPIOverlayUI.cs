/*
 * Holds the bindable state of the pointer-speed overlay: the hint and edit texts, the range values
 * and labels, and the name and icon of the application it is shown for. It builds on OverlayUI, so
 * each setter raises PropertyChanged only when the value differs. It adds one event that passes a
 * laid-out size on to whoever places the window.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace BridaRoBL
{
    /// <summary>
    /// The pointer-speed element, bound by DPIOverlayItemControl. The control reports the size it
    /// was laid out at through RaiseSetWindowSize, and DPIViewModel places the window from it.
    /// </summary>
    public class DPIOverlayUI : OverlayUI
    {
        /// <summary>
        /// Raised on the caller's thread by RaiseSetWindowSize; when no handler is attached,
        /// nothing is raised.
        /// </summary>
        public event EventHandler<SetWindowSizeEventArgs> SetWindowSize;

        private string _overlayHintText;
        private string _overlayHintTextEditMode;
        /// <summary>
        /// Hint mode starts on and edit mode starts off, so a new element shows the hint text until
        /// a view model changes them.
        /// </summary>
        private bool _isHintMode = true;
        private bool _isEditMode;
        private double _optionMinValue;
        private double _optionMaxValue;
        private string _optionMinTranslation;
        private string _optionMaxTranslation;
        private string _applicationForTranslation;
        private string _applicationName;
        private ImageSource _applicationIconBitmap;

        public DPIOverlayUI()
        {
            // Replaces the 160 by 112 option size that OverlayUI starts with.
            OptionWidth = 360;
            OptionHeight = 188;
        }

        public string OverlayHintText { get => _overlayHintText; set => SetProperty(ref _overlayHintText, value); }
        public string OverlayHintTextEditMode { get => _overlayHintTextEditMode; set => SetProperty(ref _overlayHintTextEditMode, value); }
        public bool IsHintMode { get => _isHintMode; set => SetProperty(ref _isHintMode, value); }
        public bool IsEditMode { get => _isEditMode; set => SetProperty(ref _isEditMode, value); }
        public double OptionMinValue { get => _optionMinValue; set => SetProperty(ref _optionMinValue, value); }
        public double OptionMaxValue { get => _optionMaxValue; set => SetProperty(ref _optionMaxValue, value); }
        public string OptionMinTranslation { get => _optionMinTranslation; set => SetProperty(ref _optionMinTranslation, value); }
        public string OptionMaxTranslation { get => _optionMaxTranslation; set => SetProperty(ref _optionMaxTranslation, value); }
        public string ApplicationForTranslation { get => _applicationForTranslation; set => SetProperty(ref _applicationForTranslation, value); }
        public string ApplicationName { get => _applicationName; set => SetProperty(ref _applicationName, value); }
        public ImageSource ApplicationIconBitmap { get => _applicationIconBitmap; set => SetProperty(ref _applicationIconBitmap, value); }

        public void RaiseSetWindowSize(Size size)
        {
            // The size is passed on as given, with process id 0 and no hiding during render, so
            // this sender never names a process or asks for the window to be faded first.
            SetWindowSize?.Invoke(this, new SetWindowSizeEventArgs(size, 0, false));
        }

        public class SetWindowSizeEventArgs : EventArgs
        {
            public Size DesiredSize { get; }
            public int ProcessId { get; }
            public bool HideDuringRender { get; }

            public SetWindowSizeEventArgs(Size size, int processId, bool hideDuringRender)
            {
                DesiredSize = size;
                ProcessId = processId;
                HideDuringRender = hideDuringRender;
            }
        }
    }
}
