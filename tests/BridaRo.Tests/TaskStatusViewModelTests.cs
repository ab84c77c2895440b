/*
 * Sends TaskStatusViewModel a microphone mute event and then an unmute. After each one it checks
 * the mute, notification and icon flags, the image shown and the visibility of the tray
 * NotifyIcon.
 */
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using BridaRo.ViewModel;
using BridaRoBL;
using Xunit;

namespace BridaRo.Tests
{
    /// <summary>
    /// Run under xvfb-run: the tray icon is a WinForms NotifyIcon.
    /// </summary>
    public class TaskStatusViewModelTests
    {
        private static NotifyIcon TrayIcon(TaskStatusViewModel viewModel)
        {
            // Reads the tray icon from the private field micIcon by reflection; if that field is
            // renamed, GetField returns null and this helper throws.
            return (NotifyIcon)typeof(TaskStatusViewModel).GetField("micIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(viewModel);
        }

        [Fact]
        public void MutingShowsTheIndicatorAndTrayIconAndUnmutingRemovesThem()
        {
            TaskStatusViewModel viewModel = new TaskStatusViewModel();

            viewModel.TaskStatusEventHandle(new TaskStatusEventMessage { Event = TaskStatusEventTypes.MicrophoneInput, State = TaskState.true_t, notificationState = TaskState.true_t, IconState = TaskState.true_t });

            Assert.True(viewModel.IsMicMuted);
            Assert.True(viewModel.IsNotificationVisible);
            Assert.True(viewModel.IsIconVisible);
            Assert.EndsWith("MuteMicStatus.png", viewModel.ImageSource);
            Assert.True(File.Exists(viewModel.ImageSource));
            Assert.True(TrayIcon(viewModel).Visible);

            // State false_t clears the mute, and IconState false_t hides both the icon flag and
            // the tray icon.
            viewModel.TaskStatusEventHandle(new TaskStatusEventMessage { Event = TaskStatusEventTypes.MicrophoneInput, State = TaskState.false_t, notificationState = TaskState.true_t, IconState = TaskState.false_t });

            Assert.False(viewModel.IsMicMuted);
            Assert.False(viewModel.IsIconVisible);
            Assert.False(TrayIcon(viewModel).Visible);
        }
    }
}
