/*
 * Holds the UI state for microphone task events and keeps a Windows tray icon in step with it.
 * TaskStatusEventHandle takes a TaskStatusEventMessage, turns its TaskState fields into booleans
 * on the notifying properties, then calls ShowMicIcon. ShowMicIcon creates or tears down the
 * NotifyIcon held in micIcon. Every property setter raises PropertyChanged, even when the value is
 * unchanged.
 */
using BridaRoBL;
using GarlanixUIUtilities;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BridaRo.ViewModel
{
    public class TaskStatusViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        private String imageSource;
        public String ImageSource
        {
            get
            {
                return imageSource;
            }
            set
            {
                imageSource = value;
                RaisePropertyChanged("ImageSource");
            }
        }
        private Boolean isMicMuted;
        public Boolean IsMicMuted
        {
            get
            {
                return isMicMuted;
            }
            set
            {
                isMicMuted = value;
                RaisePropertyChanged("IsMicMuted");
            }
        }

        private Boolean isNotificationVisible;
        public Boolean IsNotificationVisible
        {
            get
            {
                return isNotificationVisible;
            }
            set
            {
                isNotificationVisible = value;
                RaisePropertyChanged("IsNotificationVisible");
            }
        }

        private Boolean isIconVisible;
        public Boolean IsIconVisible
        {
            get
            {
                return isIconVisible;
            }
            set
            {
                isIconVisible = value;
                RaisePropertyChanged("IsIconVisible");
            }
        }

        private NotifyIcon micIcon;

        /// <summary>
        /// Sets the flags through their setters, so events fire before anyone can subscribe. The
        /// tray icon starts hidden and without an Icon.
        /// </summary>
        public TaskStatusViewModel()
        {
            IsNotificationVisible = false;
            IsIconVisible = false;
            ImageSource = null;
            micIcon = new NotifyIcon();
            micIcon.Visible = false;
        }

        internal void TaskStatusEventHandle(TaskStatusEventMessage taskStausEventMessage)
        {
            // Only MicrophoneInput events are handled; others change nothing. Each flag is true
            // only for TaskState.true_t, so any other state reads as false.
            if (taskStausEventMessage.Event == TaskStatusEventTypes.MicrophoneInput)
            {
                IsMicMuted = (taskStausEventMessage.State == TaskState.true_t);
                // Plain concatenation, so the images directory string must end with a path
                // separator.
                ImageSource = DirectoryHelper.GetImagesDirectory() + "MuteMicStatus.png";
                IsNotificationVisible = (taskStausEventMessage.notificationState == TaskState.true_t);
                IsIconVisible = (taskStausEventMessage.IconState == TaskState.true_t);
                ShowMicIcon(IsIconVisible);
            }
        }

        internal void ShowMicIcon(Boolean showMuteIcon)
        {
            // Acts only on a change, so repeated calls with the same flag do nothing. Showing
            // loads mic.ico afresh each time. Hiding disposes the icon and the NotifyIcon and
            // swaps in a new hidden one, so a later show starts from a fresh instance.
            if (showMuteIcon && !micIcon.Visible)
            {
                micIcon.Icon = new Icon(DirectoryHelper.GetImagesDirectory() + "mic.ico");
                micIcon.Visible = true;
            } else  if(!showMuteIcon && micIcon.Visible)
            {
                micIcon.Icon.Dispose();
                micIcon.Dispose();
                micIcon = new NotifyIcon();

                micIcon.Visible = false;
            }
        }
    }
}
